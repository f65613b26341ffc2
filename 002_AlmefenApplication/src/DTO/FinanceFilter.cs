/*
 * Finance DTOs for invoice balances, payments and their allocations to invoices, reversals, cash
 * sessions, cash movements and expenses. Every request type carries an OperationKey and a UserId.
 * Several record types carry Currency and CurrencyDecimals next to their amounts. Remaining,
 * Unallocated, Difference and DisplayName are computed each time they are read, so they follow any
 * later change to the properties they use.
 */
using System.Collections.Generic;

namespace Almefen.Application.DTO
{
    /// <summary>
    /// Every criterion is optional: the dates and PartyId are nullable, Query starts empty, and
    /// OnlyOpen and OnlyOverdue are separate flags that are both false by default.
    /// </summary>
    public sealed class FinanceFilter
    {
        public string Query { get; set; } = "";
        public System.DateTime? From { get; set; }
        public System.DateTime? Until { get; set; }
        public long? PartyId { get; set; }
        public bool OnlyOpen { get; set; }
        public bool OnlyOverdue { get; set; }
    }

    public sealed class InvoiceBalance
    {
        public FinanceSide Side { get; set; }
        public long Id { get; set; }
        public long? PartyId { get; set; }
        public string Number { get; set; }
        public string Party { get; set; }
        public bool IsPartyArchived { get; set; }
        public System.DateTime Date { get; set; }
        public System.DateTime? DueDate { get; set; }
        public string Currency { get; set; }
        public int CurrencyDecimals { get; set; }
        public decimal Total { get; set; }
        public decimal Credits { get; set; }
        public decimal Paid { get; set; }
        /// <summary>
        /// Computed on read and not clamped. For example, Total 1000 with Credits 200 and Paid 300
        /// gives 500, and a paid amount above Total - Credits gives a negative value.
        /// </summary>
        public decimal Remaining => Total - Credits - Paid;
        public bool IsOverdue { get; set; }
    }

    public sealed class PaymentPart
    {
        public long InvoiceId { get; set; }
        public decimal Amount { get; set; }
    }

    public sealed class PaymentRequest
    {
        public string OperationKey { get; set; }
        public FinanceSide Side { get; set; }
        public long? PartyId { get; set; }
        public long UserId { get; set; }
        public long PaymentMethodId { get; set; }
        public long? CashSessionId { get; set; }
        public System.DateTime Date { get; set; }
        public decimal Amount { get; set; }
        public string Reference { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new request never has a null Allocations. Each PaymentPart
        /// pairs an invoice id with the amount applied to it.
        /// </summary>
        public List<PaymentPart> Allocations { get; set; } = new();
    }

    public sealed class PaymentAllocationRequest
    {
        public string OperationKey { get; set; }
        public FinanceSide Side { get; set; }
        public long PaymentId { get; set; }
        public long UserId { get; set; }
        public List<PaymentPart> Allocations { get; set; } = new();
    }

    public sealed class FinanceReversal
    {
        public string OperationKey { get; set; }
        public long Id { get; set; }
        public long UserId { get; set; }
        public long? CashSessionId { get; set; }
        public System.DateTime Date { get; set; }
        public string Reason { get; set; }
    }

    public sealed class PaymentRecord
    {
        public FinanceSide Side { get; set; }
        public long Id { get; set; }
        public long? PartyId { get; set; }
        public string Party { get; set; }
        public long UserId { get; set; }
        public long MethodId { get; set; }
        public string Method { get; set; }
        public System.DateTime Date { get; set; }
        public string Reference { get; set; }
        public string Notes { get; set; }
        public string Currency { get; set; }
        public int CurrencyDecimals { get; set; }
        public decimal Amount { get; set; }
        public decimal Allocated { get; set; }
        /// <summary>
        /// A reversal entry (ReversalOfId set) or a reversed payment always reports zero. Otherwise
        /// Amount 500 with Allocated 350 gives 150.
        /// </summary>
        public decimal Unallocated => ReversalOfId.HasValue || IsReversed ? System.Decimal.Zero : Amount - Allocated;
        public long? ReversalOfId { get; set; }
        public bool IsReversed { get; set; }
        public bool AffectsCashRegister { get; set; }
    }

    public sealed class CashSessionRecord
    {
        /// <summary>
        /// Declared non-null with a null! initializer, so it must be assigned before DisplayName or
        /// Difference is read, or those getters throw.
        /// </summary>
        public Almefen.Domain.Entities.CashSession Session { get; set; } = null!;
        public string Register { get; set; }
        /// <summary>
        /// Builds text such as "Main · #12 · 2024-05-03 08:15 UTC". OpenedAt is formatted as
        /// stored, with no time-zone conversion before the literal " UTC" suffix.
        /// </summary>
        public string DisplayName =>
            Register + " · #" + Session.Id + " · " + Session.OpenedAt.ToString("yyyy-MM-dd HH:mm") + " UTC";
        public decimal Theoretical { get; set; }
        /// <summary>
        /// Null unless both the counted and the expected closing balance are set. For example,
        /// counted 980 against expected 1000 gives -20.
        /// </summary>
        public decimal? Difference => Session.CountedClosingBalance is { } counted && Session.ExpectedClosingBalance is { } expected ? counted - expected : null;
    }

    public sealed class CashRequest
    {
        public string OperationKey { get; set; }
        public long CashSessionId { get; set; }
        public long UserId { get; set; }
        public long PaymentMethodId { get; set; }
        public decimal Amount { get; set; }
        public string Reason { get; set; }
    }

    public sealed class CashRecord
    {
        /// <summary>
        /// Movement must be assigned before use, because its null! initializer only silences the
        /// nullability check.
        /// </summary>
        public Almefen.Domain.Entities.CashMovement Movement { get; set; } = null!;
        public string Method { get; set; }
        public string Currency { get; set; }
        public int CurrencyDecimals { get; set; }
        public bool IsReversed { get; set; }
        public bool AffectsCashRegister { get; set; }
    }

    public sealed class ExpenseRecord
    {
        /// <summary>
        /// Expense follows the same rule as Movement in CashRecord: it is non-null only once
        /// assigned.
        /// </summary>
        public Almefen.Domain.Entities.Expense Expense { get; set; } = null!;
        public string Category { get; set; }
        public string Method { get; set; }
        public bool IsReversed { get; set; }
        public bool AffectsCashRegister { get; set; }
        /// <summary>
        /// The attachment fields are optional, so both are null when the expense has no linked
        /// file.
        /// </summary>
        public long? AttachmentId { get; set; }
        public string AttachmentName { get; set; }
    }

    public sealed class ExpenseRequest
    {
        public string OperationKey { get; set; }
        public long UserId { get; set; }
        public long CategoryId { get; set; }
        public long MethodId { get; set; }
        public long? CashSessionId { get; set; }
        public System.DateTime Date { get; set; }
        public decimal Amount { get; set; }
        public string Reference { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// An optional file copied under the workspace assets and linked to the expense.
        /// </summary>
        public string AttachmentPath { get; set; }
    }
}
