/*
 * Walks a customer invoice through a cash payment. Stock is added, the invoice is validated and a
 * cash session is opened. A part payment is allocated, and an overpayment is refused without
 * changing the paid amount. A second session on the same register is blocked by the Free licence.
 */
using System;
using System.Linq;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Infrastructure.Repositories;
using Xunit;

namespace Almefen.Tests;

public class FinanceTests
{
    /// <summary>
    /// Gives a fresh operation key for each call, so no request reuses the key of an earlier one.
    /// </summary>
    static string Key() => Guid.NewGuid().ToString("N");

    [Fact]
    public void CashPaymentIsAllocatedToAValidatedInvoiceAndOverpaymentIsRefused()
    {
        using var s = new StockTests.Stocked();
        var w = s.Workspace;
        s.Stock.Adjust(s.Request(s.Main, 5m));
        long user = w.Security.Current.Id;
        var draft = s.Sales.Save(Key(), s.Draft(SalesKind.Invoice, "C-001", "Client", (1m, 100m, 19m)));
        s.Sales.Validate(Key(), SalesKind.Invoice, draft.Id, draft.Revision, user);

        var finance = w.Secured<IFinanceRepository>(new FinanceRepository(w.Sqlite, w.Paths) { Features = w.Features });
        var options = finance.Options();
        long session = finance.OpenSession(Key(), options.Registers.First().Id, user, 0m, "Fonds initial");
        Assert.Equal("LicenseProRequired", Assert.Throws<UnauthorizedAccessException>(() => finance.OpenSession(Key(), options.Registers.First().Id, user, 0m, "")).Message);
        var cash = finance.Options().Methods.Single(m => m.Code == "CASH").Id;
        // Each payment gets a new key and allocates its whole amount to the one invoice.
        PaymentRequest Payment(decimal amount) => new()
        {
            OperationKey = Key(), Side = FinanceSide.Customer, PartyId = draft.CustomerId, UserId = user, PaymentMethodId = cash,
            CashSessionId = session, Date = options.Today, Amount = amount, Reference = "PAY",
            Allocations = { new PaymentPart { InvoiceId = draft.Id, Amount = amount } }
        };
        finance.Pay(Payment(10m));
        var invoice = finance.Invoice(FinanceSide.Customer, draft.Id);
        Assert.Equal(10m, invoice.Paid);
        // One piece at 100 with 19 percent tax totals 119, so after paying 10 the remaining is
        // 109.
        Assert.Equal(109m, invoice.Remaining);
        // 200 exceeds the 109 still owed, so the payment fails, and the next assertion shows the
        // paid amount is still 10.
        Assert.ThrowsAny<Exception>(() => finance.Pay(Payment(200m)));
        Assert.Equal(10m, finance.Invoice(FinanceSide.Customer, draft.Id).Paid);
    }
}
