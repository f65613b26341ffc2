/*
 * Tells customers from suppliers, stored as fixed values 0 and 1.
 */
namespace Almefen.Domain.Entities
{
    public enum PartnerKind { Customer = 0, Supplier = 1 }
}
