/*
 * Entities for money handling. PaymentMethod and CashRegister are archivable reference records. A
 * CashSession covers one register over one open period, with opening and closing balances.
 * Customer and supplier payments, their allocations to invoices, expenses and cash movements each
 * carry an OperationKey and an optional ReversalOfId. Payments, expenses and cash movements also
 * store string snapshots of the method or category next to the foreign id, so a record keeps that
 * text after the referenced record changes.
 */
using System;

namespace Almefen.Domain.Entities;
public sealed class PaymentMethod : Entity
{
    public string Code { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// A per-method flag marking which payment methods are linked to a cash register. How it is
    /// applied is left to callers.
    /// </summary>
    public bool AffectsCashRegister { get; set; }
    public bool IsArchived { get; set; }
}
public sealed class CashRegister : Entity
{
    public string Code { get; set; }
    public string Name { get; set; }
    public bool IsArchived { get; set; }
}
public sealed class CashSession : Entity
{
    public long CashRegisterId { get; set; }
    public long UserId { get; set; }
    public DateTime OpenedAt { get; set; }
    public DateTime? ClosedAt { get; set; }
    public decimal OpeningBalance { get; set; }
    /// <summary>
    /// CountedClosingBalance and ExpectedClosingBalance are both optional and are stored
    /// independently. Their difference is not stored. For example, an expected 1500.00 against a
    /// counted 1480.00 gives a gap of 20.00 that must be computed.
    /// </summary>
    public decimal? CountedClosingBalance { get; set; }
    public string Currency { get; set; }
    public int CurrencyDecimals { get; set; }
    public string? Notes { get; set; }
    public string RegisterSnapshot { get; set; }
    public string? ClosingNotes { get; set; }
    public decimal? ExpectedClosingBalance { get; set; }
}
public sealed class CustomerPayment : Entity
{
    /// <summary>
    /// CustomerId is nullable here, while SupplierPayment.SupplierId is required.
    /// </summary>
    public long? CustomerId { get; set; }
    public long UserId { get; set; }
    public long PaymentMethodId { get; set; }
    public DateTime PaidAt { get; set; }
    public DateTime DocumentDate { get; set; }
    public decimal Amount { get; set; }
    public string Currency { get; set; }
    public int CurrencyDecimals { get; set; }
    public string PartySnapshot { get; set; }
    public string PaymentMethodSnapshot { get; set; }
    public string? Reference { get; set; }
    /// <summary>
    /// OperationKey is a required string on every payment, allocation, expense and cash movement in
    /// this file.
    /// </summary>
    public string OperationKey { get; set; }
    public long? ReversalOfId { get; set; }
    public string? Notes { get; set; }
}
public sealed class SupplierPayment : Entity
{
    public long SupplierId { get; set; }
    public long UserId { get; set; }
    public long PaymentMethodId { get; set; }
    public DateTime PaidAt { get; set; }
    public DateTime DocumentDate { get; set; }
    public decimal Amount { get; set; }
    public string Currency { get; set; }
    public int CurrencyDecimals { get; set; }
    public string PartySnapshot { get; set; }
    public string PaymentMethodSnapshot { get; set; }
    public string? Reference { get; set; }
    public string OperationKey { get; set; }
    public long? ReversalOfId { get; set; }
    public string? Notes { get; set; }
}
public sealed class PaymentAllocation : Entity
{
    /// <summary>
    /// One row per payment and invoice pair. For example, a payment of 1000 split as 600 and 400
    /// across two invoices produces two rows. Nothing in this type ties the sum of the rows to the
    /// payment's Amount.
    /// </summary>
    public long CustomerPaymentId { get; set; }
    public long InvoiceId { get; set; }
    public decimal Amount { get; set; }
    public long? ReversalOfId { get; set; }
    public string OperationKey { get; set; }
}
public sealed class SupplierPaymentAllocation : Entity
{
    public long SupplierPaymentId { get; set; }
    public long SupplierInvoiceId { get; set; }
    public decimal Amount { get; set; }
    public long? ReversalOfId { get; set; }
    public string OperationKey { get; set; }
}
public sealed class ExpenseCategory : Entity { public string Name { get; set; } public bool IsArchived { get; set; } }
public sealed class Expense : Entity
{
    public long ExpenseCategoryId { get; set; }
    public long UserId { get; set; }
    public long PaymentMethodId { get; set; }
    public DateTime DocumentDate { get; set; }
    public decimal Amount { get; set; }
    public string Currency { get; set; }
    public int CurrencyDecimals { get; set; }
    public string CategorySnapshot { get; set; }
    public string PaymentMethodSnapshot { get; set; }
    public string? Description { get; set; }
    public string? Reference { get; set; }
    public string OperationKey { get; set; }
    public long? ReversalOfId { get; set; }
}
/// <summary>
/// A movement can point to a customer payment, a supplier payment or an expense, or to none of them
/// and carry a Reason. These ids are not made mutually exclusive here.
/// </summary>
public sealed class CashMovement : Entity
{
    public long CashSessionId { get; set; }
    public long UserId { get; set; }
    public long PaymentMethodId { get; set; }
    public DateTime OccurredAt { get; set; }
    public decimal Amount { get; set; }
    public string PaymentMethodSnapshot { get; set; }
    public long? CustomerPaymentId { get; set; }
    public long? SupplierPaymentId { get; set; }
    public long? ExpenseId { get; set; }
    public long? ReversalOfId { get; set; }
    public string OperationKey { get; set; }
    public string? Reason { get; set; }
}
