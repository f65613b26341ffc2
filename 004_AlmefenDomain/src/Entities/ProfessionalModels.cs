/*
 * Defines the stored records for a business: company settings, roles and permissions, a catalogue
 * of products and variants with attributes, units, barcodes and prices, warehouses with lots and
 * serial numbers, inventory counts, and sales and purchase documents. Every type derives from
 * Entity and holds only auto-properties; the one initializer is FiscalRegime's, and no member
 * checks a value. Records point at each other through long id properties, not object references,
 * and a nullable id marks a link that can be absent. Precision counts such as CurrencyDecimals and
 * QuantityDecimals are plain ints here, but FixedPoint and UnitQuantity reject any count outside 0
 * to 6.
 */
using System;
using Almefen.Domain.Enums;

namespace Almefen.Domain.Entities;

public sealed class Company : Entity
{
    /// <summary>
    /// Every string here starts out null, because no property but FiscalRegime has an initializer.
    /// </summary>
    public string LegalName { get; set; }
    public string TradeName { get; set; }
    public string Address { get; set; }
    public string Wilaya { get; set; }
    public string Commune { get; set; }
    public string Phone { get; set; }
    public string Email { get; set; }
    public string Website { get; set; }
    public string RC { get; set; }
    public string NIF { get; set; }
    public string NIN { get; set; }
    public string NIS { get; set; }
    public string AI { get; set; }
    public string LogoPath { get; set; }
    public string ActivityProfile { get; set; }
    /// <summary>
    /// "Real" is the only default in this file, so a Company built without setting FiscalRegime
    /// still has a regime, while every other text stays null.
    /// </summary>
    public string FiscalRegime { get; set; } = "Real";
    public string Currency { get; set; }
    /// <summary>
    /// To fit FixedPoint, this must stay between 0 and 6. With 2, an amount such as 10.125 fails
    /// FixedPoint.EncodeExact, because 1012.5 is not a whole number.
    /// </summary>
    public int CurrencyDecimals { get; set; }
    public string TimeZoneId { get; set; }
    public decimal DefaultTaxRate { get; set; }
    /// <summary>
    /// TaxEnabled and DefaultTaxRate are separate fields, and nothing here ties them, so a rate can
    /// be kept while tax is switched off.
    /// </summary>
    public bool TaxEnabled { get; set; }
}

public sealed class Role : Entity { public string Name { get; set; } }
public sealed class Permission : Entity { public string Code { get; set; } public string Description { get; set; } }
/// <summary>
/// UserRole and RolePermission each hold only a pair of ids. Nothing in these classes prevents a
/// duplicate pair.
/// </summary>
public sealed class UserRole : Entity { public long UserId { get; set; } public long RoleId { get; set; } }
public sealed class RolePermission : Entity { public long RoleId { get; set; } public long PermissionId { get; set; } }

/// <summary>
/// ParentId is nullable, so a category can be stored without a parent.
/// </summary>
public sealed class Category : Entity { public string Name { get; set; } public long? ParentId { get; set; } public bool IsArchived { get; set; } }
public sealed class Brand : Entity { public string Name { get; set; } public bool IsArchived { get; set; } }
/// <summary>
/// QuantityDecimals matches the sourceDecimals and targetDecimals arguments of
/// UnitQuantity.ConvertExact, which throws for any value outside 0 to 6.
/// </summary>
public sealed class Unit : Entity { public string Code { get; set; } public string Name { get; set; } public int QuantityDecimals { get; set; } public bool IsArchived { get; set; } }

/// <summary>
/// UnitId is required and CategoryId, BrandId and MainSupplierId are optional. Prices, rate and
/// stock limits are raw decimals; no scale is applied in this class.
/// </summary>
public sealed class Product : Entity
{
    public string Reference { get; set; }
    public string Designation { get; set; }
    public string Description { get; set; }
    public long? CategoryId { get; set; }
    public long? BrandId { get; set; }
    public long? MainSupplierId { get; set; }
    public long UnitId { get; set; }
    public decimal PurchasePrice { get; set; }
    public decimal SalePrice { get; set; }
    public decimal TaxRate { get; set; }
    /// <summary>
    /// MinimumStock is required while MaximumStock is nullable, so a product can have a floor and
    /// no ceiling.
    /// </summary>
    public decimal MinimumStock { get; set; }
    public decimal? MaximumStock { get; set; }
    public string Location { get; set; }
    public string Notes { get; set; }
    /// <summary>
    /// These three tracking flags are independent booleans, so any combination can be stored.
    /// </summary>
    public bool TracksLots { get; set; }
    public bool TracksSerialNumbers { get; set; }
    public bool TracksExpiration { get; set; }
    public bool IsArchived { get; set; }
}

/// <summary>
/// A variant points at its product through ProductId. IsBase is a flag on each row; nothing here
/// limits how many variants of one product carry it.
/// </summary>
public sealed class ProductVariant : Entity { public long ProductId { get; set; } public string Reference { get; set; } public string Designation { get; set; } public bool IsBase { get; set; } public bool IsArchived { get; set; } }
public sealed class AttributeDefinition : Entity { public string Code { get; set; } public string Name { get; set; } public AttributeDataType DataType { get; set; } public string Configuration { get; set; } public bool IsArchived { get; set; } }
/// <summary>
/// The value has one nullable field per kind of data, and AttributeDefinitionId links to the
/// definition whose DataType names the kind.
/// </summary>
public sealed class AttributeValue : Entity { public long AttributeDefinitionId { get; set; } public string TextValue { get; set; } public decimal? NumberValue { get; set; } public DateTime? DateValue { get; set; } public bool? BooleanValue { get; set; } }
public sealed class ProductAttribute : Entity { public long ProductId { get; set; } public long AttributeDefinitionId { get; set; } public long AttributeValueId { get; set; } }
public sealed class VariantAttribute : Entity { public long ProductVariantId { get; set; } public long AttributeDefinitionId { get; set; } public long AttributeValueId { get; set; } }
/// <summary>
/// Numerator and Denominator describe the ratio that UnitQuantity.ConvertExact applies. Both must
/// be positive, and the result must divide exactly: with 1 over 4, a quantity of 1.5 becomes 0.375.
/// </summary>
public sealed class UnitConversion : Entity { public long ProductId { get; set; } public long FromUnitId { get; set; } public long ToUnitId { get; set; } public long Numerator { get; set; } public long Denominator { get; set; } }
/// <summary>
/// A barcode is bound to both a variant and a unit, so one variant can carry different codes for
/// different units.
/// </summary>
public sealed class Barcode : Entity { public long ProductVariantId { get; set; } public long UnitId { get; set; } public string Value { get; set; } }
/// <summary>
/// ValidFrom is required and ValidUntil is nullable, so a price row can have a start and no end.
/// PriceLevel is free text.
/// </summary>
public sealed class ProductPrice : Entity { public long ProductVariantId { get; set; } public long UnitId { get; set; } public string PriceLevel { get; set; } public decimal Price { get; set; } public DateTime ValidFrom { get; set; } public DateTime? ValidUntil { get; set; } }
public sealed class ProductImage : Entity { public long ProductId { get; set; } public string RelativePath { get; set; } public bool IsMain { get; set; } }
public sealed class Warehouse : Entity { public string Code { get; set; } public string Name { get; set; } public string Address { get; set; } public bool IsDefault { get; set; } public bool IsArchived { get; set; } }
public sealed class Lot : Entity { public long ProductVariantId { get; set; } public string Number { get; set; } public DateTime? ManufacturedOn { get; set; } public DateTime? ExpiresOn { get; set; } public string Notes { get; set; } }
public sealed class SerialNumber : Entity { public long ProductVariantId { get; set; } public string Number { get; set; } public long? LotId { get; set; } public DateTime? WarrantyUntil { get; set; } public string Notes { get; set; } }

/// <summary>
/// ReferenceAt and ReferenceMovementId store the point the count is taken against, and ValidatedAt
/// and CancelledAt stay null until set.
/// </summary>
public sealed class InventorySession : Entity { public long WarehouseId { get; set; } public long UserId { get; set; } public string Number { get; set; } public DocumentState State { get; set; } public DateTime ReferenceAt { get; set; } public long ReferenceMovementId { get; set; } public DateTime? ValidatedAt { get; set; } public DateTime? CancelledAt { get; set; } public string Notes { get; set; } }
/// <summary>
/// CountedQuantity is nullable, unlike SystemQuantity, so a line not yet counted can be told apart
/// from one counted as zero.
/// </summary>
public sealed class InventoryLine : Entity { public long InventorySessionId { get; set; } public long ProductVariantId { get; set; } public long? SerialNumberId { get; set; } public long? LotId { get; set; } public decimal SystemQuantity { get; set; } public decimal? CountedQuantity { get; set; } public decimal UnitCost { get; set; } }

/// <summary>
/// Quote, SalesOrder, DeliveryNote, Invoice, CreditNote and SalesReturn share one shape with a
/// nullable CustomerId. Each keeps its own currency, decimals and rounding text, a PartySnapshot
/// string, and stored totals that nothing here recomputes.
/// </summary>
public sealed class Quote : Entity { public string Number { get; set; } public long? CustomerId { get; set; } public long UserId { get; set; } public DateTime DocumentDate { get; set; } public DateTime? DueDate { get; set; } public DocumentState State { get; set; } public string Currency { get; set; } public int CurrencyDecimals { get; set; } public string RoundingPolicy { get; set; } public string PartySnapshot { get; set; } public decimal Subtotal { get; set; } public decimal Discount { get; set; } public decimal Tax { get; set; } public decimal Total { get; set; } public DateTime? ValidatedAt { get; set; } public DateTime? CancelledAt { get; set; } public string Notes { get; set; } }

public sealed class SalesOrder : Entity { public string Number { get; set; } public long? CustomerId { get; set; } public long UserId { get; set; } public DateTime DocumentDate { get; set; } public DateTime? DueDate { get; set; } public DocumentState State { get; set; } public string Currency { get; set; } public int CurrencyDecimals { get; set; } public string RoundingPolicy { get; set; } public string PartySnapshot { get; set; } public decimal Subtotal { get; set; } public decimal Discount { get; set; } public decimal Tax { get; set; } public decimal Total { get; set; } public DateTime? ValidatedAt { get; set; } public DateTime? CancelledAt { get; set; } public string Notes { get; set; } }

public sealed class DeliveryNote : Entity { public string Number { get; set; } public long? CustomerId { get; set; } public long UserId { get; set; } public DateTime DocumentDate { get; set; } public DateTime? DueDate { get; set; } public DocumentState State { get; set; } public string Currency { get; set; } public int CurrencyDecimals { get; set; } public string RoundingPolicy { get; set; } public string PartySnapshot { get; set; } public decimal Subtotal { get; set; } public decimal Discount { get; set; } public decimal Tax { get; set; } public decimal Total { get; set; } public DateTime? ValidatedAt { get; set; } public DateTime? CancelledAt { get; set; } public string Notes { get; set; } }

public sealed class Invoice : Entity { public string Number { get; set; } public long? CustomerId { get; set; } public long UserId { get; set; } public DateTime DocumentDate { get; set; } public DateTime? DueDate { get; set; } public DocumentState State { get; set; } public string Currency { get; set; } public int CurrencyDecimals { get; set; } public string RoundingPolicy { get; set; } public string PartySnapshot { get; set; } public decimal Subtotal { get; set; } public decimal Discount { get; set; } public decimal Tax { get; set; } public decimal Total { get; set; } public DateTime? ValidatedAt { get; set; } public DateTime? CancelledAt { get; set; } public string Notes { get; set; } }
public sealed class CreditNote : Entity { public string Number { get; set; } public long? CustomerId { get; set; } public long UserId { get; set; } public DateTime DocumentDate { get; set; } public DateTime? DueDate { get; set; } public DocumentState State { get; set; } public string Currency { get; set; } public int CurrencyDecimals { get; set; } public string RoundingPolicy { get; set; } public string PartySnapshot { get; set; } public decimal Subtotal { get; set; } public decimal Discount { get; set; } public decimal Tax { get; set; } public decimal Total { get; set; } public DateTime? ValidatedAt { get; set; } public DateTime? CancelledAt { get; set; } public string Notes { get; set; } }
public sealed class SalesReturn : Entity { public string Number { get; set; } public long? CustomerId { get; set; } public long UserId { get; set; } public DateTime DocumentDate { get; set; } public DateTime? DueDate { get; set; } public DocumentState State { get; set; } public string Currency { get; set; } public int CurrencyDecimals { get; set; } public string RoundingPolicy { get; set; } public string PartySnapshot { get; set; } public decimal Subtotal { get; set; } public decimal Discount { get; set; } public decimal Tax { get; set; } public decimal Total { get; set; } public DateTime? ValidatedAt { get; set; } public DateTime? CancelledAt { get; set; } public string Notes { get; set; } }
/// <summary>
/// PurchaseOrder and GoodsReceipt have the same shape as the sales documents, but SupplierId is a
/// required long, not a nullable customer link.
/// </summary>
public sealed class PurchaseOrder : Entity { public string Number { get; set; } public long SupplierId { get; set; } public long UserId { get; set; } public DateTime DocumentDate { get; set; } public DateTime? DueDate { get; set; } public DocumentState State { get; set; } public string Currency { get; set; } public int CurrencyDecimals { get; set; } public string RoundingPolicy { get; set; } public string PartySnapshot { get; set; } public decimal Subtotal { get; set; } public decimal Discount { get; set; } public decimal Tax { get; set; } public decimal Total { get; set; } public DateTime? ValidatedAt { get; set; } public DateTime? CancelledAt { get; set; } public string Notes { get; set; } }
public sealed class GoodsReceipt : Entity { public string Number { get; set; } public long SupplierId { get; set; } public long UserId { get; set; } public DateTime DocumentDate { get; set; } public DateTime? DueDate { get; set; } public DocumentState State { get; set; } public string Currency { get; set; } public int CurrencyDecimals { get; set; } public string RoundingPolicy { get; set; } public string PartySnapshot { get; set; } public decimal Subtotal { get; set; } public decimal Discount { get; set; } public decimal Tax { get; set; } public decimal Total { get; set; } public DateTime? ValidatedAt { get; set; } public DateTime? CancelledAt { get; set; } public string Notes { get; set; } }
