/*
 * Storage-shaped entities for numbering, attachments, templates, settings, backups and licences.
 * DocumentSequence holds the numbering state for one document type and one period. Attachment
 * holds the stored file's path, original name, hash and size. Each of the link types pairs the id
 * of a document or master record with an AttachmentId, so a single Attachment row can be shared.
 * Settings are plain string key/value pairs at two scopes: the whole application and a single
 * company.
 */
using System;

namespace Almefen.Domain.Entities;
/// <summary>
/// Only holds state: prefix, padding and the next value for a given DocumentType and Period.
/// Nothing here increments NextValue or formats a number.
/// </summary>
public sealed class DocumentSequence : Entity { public string DocumentType { get; set; } public string Period { get; set; } public string Prefix { get; set; } public long NextValue { get; set; } public int Padding { get; set; } }
/// <summary>
/// Each attachment link is just a pair of ids. A record can have many attachments, and one
/// attachment can be linked from many records. This type enforces no uniqueness.
/// </summary>
public sealed class QuoteAttachment : Entity { public long QuoteId { get; set; } public long AttachmentId { get; set; } }
public sealed class SalesOrderAttachment : Entity { public long SalesOrderId { get; set; } public long AttachmentId { get; set; } }
public sealed class DeliveryNoteAttachment : Entity { public long DeliveryNoteId { get; set; } public long AttachmentId { get; set; } }
public sealed class InvoiceAttachment : Entity { public long InvoiceId { get; set; } public long AttachmentId { get; set; } }
public sealed class CreditNoteAttachment : Entity { public long CreditNoteId { get; set; } public long AttachmentId { get; set; } }
public sealed class SalesReturnAttachment : Entity { public long SalesReturnId { get; set; } public long AttachmentId { get; set; } }
public sealed class PurchaseOrderAttachment : Entity { public long PurchaseOrderId { get; set; } public long AttachmentId { get; set; } }
public sealed class GoodsReceiptAttachment : Entity { public long GoodsReceiptId { get; set; } public long AttachmentId { get; set; } }
public sealed class SupplierInvoiceAttachment : Entity { public long SupplierInvoiceId { get; set; } public long AttachmentId { get; set; } }
public sealed class SupplierCreditNoteAttachment : Entity { public long SupplierCreditNoteId { get; set; } public long AttachmentId { get; set; } }
public sealed class PurchaseReturnAttachment : Entity { public long PurchaseReturnId { get; set; } public long AttachmentId { get; set; } }
/// <summary>
/// RelativePath is the stored location and OriginalName keeps the uploaded file name. Sha256 is a
/// plain string whose format is not checked here.
/// </summary>
public sealed class Attachment : Entity { public string RelativePath { get; set; } public string OriginalName { get; set; } public string Sha256 { get; set; } public long Size { get; set; } }
public sealed class ExpenseAttachment : Entity { public long ExpenseId { get; set; } public long AttachmentId { get; set; } }
public sealed class ProductAttachment : Entity { public long ProductId { get; set; } public long AttachmentId { get; set; } }
public sealed class CustomerAttachment : Entity { public long CustomerId { get; set; } public long AttachmentId { get; set; } }
public sealed class SupplierAttachment : Entity { public long SupplierId { get; set; } public long AttachmentId { get; set; } }
/// <summary>
/// Templates are found by Code and point to a file through RelativePath. Format is free text.
/// </summary>
public sealed class DocumentTemplate : Entity { public string Code { get; set; } public string Name { get; set; } public string RelativePath { get; set; } public string Format { get; set; } }
/// <summary>
/// Values are stored as strings whatever their meaning, so callers convert them on read and write.
/// </summary>
public sealed class ApplicationSetting : Entity { public string Key { get; set; } public string Value { get; set; } }
/// <summary>
/// Has the same key/value shape as ApplicationSetting, scoped by CompanyId.
/// </summary>
public sealed class CompanySetting : Entity { public long CompanyId { get; set; } public string Key { get; set; } public string Value { get; set; } }
/// <summary>
/// Checksum and Error are optional, and Status is free text. SchemaVersion and ApplicationVersion
/// record what the backup was taken with.
/// </summary>
public sealed class BackupHistory : Entity { public string BackupId { get; set; } public string Path { get; set; } public DateTime OccurredAt { get; set; } public int SchemaVersion { get; set; } public string ApplicationVersion { get; set; } public string? Checksum { get; set; } public string Status { get; set; } public string? Error { get; set; } }
/// <summary>
/// Edition and ExpiresOn may be absent, and Status is free text.
/// </summary>
public sealed class LicenseInfo : Entity { public string LicenseId { get; set; } public string? Edition { get; set; } public DateTime? ExpiresOn { get; set; } public string Status { get; set; } }
