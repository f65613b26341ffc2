/*
 * A single record type that holds both kinds of trading party, told apart by Kind. It carries
 * contact and address fields, optional registration identifiers, archiving, and commercial terms.
 */
namespace Almefen.Domain.Entities;

public sealed class TradingPartner : Entity
{
    public PartnerKind Kind { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
    public bool IsCompany { get; set; }
    public string? Phone { get; set; }
    public string? SecondaryPhone { get; set; }
    public string? Address { get; set; }
    public string? Wilaya { get; set; }
    public string? Commune { get; set; }
    public string? Email { get; set; }
    public string? RC { get; set; }
    public string? NIF { get; set; }
    public string? NIS { get; set; }
    public string? AI { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Both terms are non-nullable, so they default to zero. Nothing here states what a zero limit
    /// or zero days means.
    /// </summary>
    public decimal CreditLimit { get; set; }
    public int PaymentTermDays { get; set; }
    public bool IsArchived { get; set; }
}
