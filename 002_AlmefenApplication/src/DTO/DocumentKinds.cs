namespace Almefen.Application.DTO
{
    public static class DocumentKinds
    {
        /// <summary>
        /// Purchase kinds are the contiguous enum range from PurchaseOrder to PurchaseReturn, so
        /// values added inside that range count as purchases.
        /// </summary>
        public static bool IsPurchase(SalesKind kind) =>
            kind >= SalesKind.PurchaseOrder && kind <= SalesKind.PurchaseReturn;
    }
}
