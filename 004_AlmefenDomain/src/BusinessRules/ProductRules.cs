/*
 * Checks a Product's id, links, text lengths, prices, rates and stock limits, throwing on the
 * first failure. ValidateNew is Validate with isNew set, which demands Id 0.
 */
using System;
using Almefen.Domain.Entities;
using Almefen.Domain.ValueObjects;

namespace Almefen.Domain.BusinessRules
{
    public static class ProductRules
    {
        public static void ValidateNew(Product product)
        {
            Validate(product, true);
        }

        public static void Validate(Product product, bool isNew)
        {
            if (product == null) throw new ArgumentNullException("product");
            // New products need Id 0, existing ones Id 1 or more; Reference and Designation are
            // measured after trimming.
            if ((isNew ? product.Id != 0 : product.Id < 1) || product.Revision < 0 || product.UnitId < 1 || string.IsNullOrWhiteSpace(product.Reference) || product.Reference.Trim().Length > 64 || string.IsNullOrWhiteSpace(product.Designation) || product.Designation.Trim().Length > 256)
                throw new ArgumentException("A new product requires a valid reference, designation and unit.", "product");
            // Category, brand and main supplier ids must be positive; null optional texts pass the
            // length checks.
            if (product.CategoryId < 1 || product.BrandId < 1 || product.MainSupplierId < 1 || product.Description?.Length > 4000 || product.Notes?.Length > 4000 || product.Location?.Length > 256)
                throw new ArgumentException("ProductDetailsInvalid");
            // A null MaximumStock makes the lifted comparison false, so it sets no upper limit;
            // expiration tracking requires lot tracking.
            if (product.PurchasePrice < 0 || product.SalePrice < 0 || product.TaxRate < 0 || product.TaxRate > 100 || product.MinimumStock < 0 || product.MaximumStock < product.MinimumStock || (product.TracksExpiration && !product.TracksLots))
                throw new ArgumentException("Product prices, tax, stock limits or tracking options are invalid.", "product");
            // Failures from EncodeExact escape unchanged rather than as the product-level messages
            // above.
            FixedPoint.EncodeExact(product.PurchasePrice, FixedPoint.PriceDecimals);
            FixedPoint.EncodeExact(product.SalePrice, FixedPoint.PriceDecimals);
            FixedPoint.EncodeExact(product.TaxRate, FixedPoint.RateDecimals);
            FixedPoint.EncodeExact(product.MinimumStock, FixedPoint.QuantityDecimals);
            if (product.MaximumStock != null) FixedPoint.EncodeExact(product.MaximumStock.Value, FixedPoint.QuantityDecimals);
        }
    }
}
