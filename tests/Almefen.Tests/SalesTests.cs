/*
 * Checks sales pricing and document chains with the repository from the Stocked setup. Quote saves
 * a one-line quote at 20.125 with 19 percent tax. Convert reads the source first to pass its
 * current revision, then turns the source's first line into a target kind for the given quantity.
 * The tests follow quote to order to delivery to invoice and check where stock moves.
 */
using System;
using System.Linq;
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using Almefen.Domain.Enums;
using Xunit;

namespace Almefen.Tests;

public class SalesTests
{
    static string Key() => Guid.NewGuid().ToString("N");

    static SalesDocument Quote(StockTests.Stocked s, ISalesRepository sales, decimal quantity) =>
        sales.Save(Key(), s.Draft(SalesKind.Quote, "C-001", "Client", (quantity, 20.125m, 19m)));

    static long Convert(ISalesRepository sales, long user, SalesKind kind, long id, SalesKind target, decimal quantity)
    {
        var source = sales.Get(kind, id);
        return sales.Convert(new SalesConversion { OperationKey = Key(), SourceKind = kind, SourceId = id, SourceRevision = source.Revision,
            TargetKind = target, UserId = user, WarehouseId = source.WarehouseId,
            Lines = { new SalesConversionLine { SourceLineId = source.Lines[0].Id, Quantity = quantity } } });
    }

    [Fact]
    public void QuoteIsPricedValidatedAndFrozen()
    {
        using var s = new StockTests.Stocked();
        var sales = s.Sales;
        var quote = Quote(s, sales, 3m);
        // 3 × 20.125 = 60.375 rounds to 60.38; 19 percent of 60.38 is 11.47, which gives 71.85.
        Assert.Equal(60.38m, quote.Subtotal);
        Assert.Equal(71.85m, quote.Total);
        sales.Validate(Key(), SalesKind.Quote, quote.Id, quote.Revision, s.Workspace.Security.Current.Id);
        var validated = sales.Get(SalesKind.Quote, quote.Id);
        Assert.Equal(DocumentState.Validated, validated.State);
        Assert.False(string.IsNullOrEmpty(validated.Number));
        Assert.ThrowsAny<Exception>(() => sales.Save(Key(), validated));
    }

    [Fact]
    public void DeliveryTakesStockOnceAndInvoiceDoesNotTakeItAgain()
    {
        using var s = new StockTests.Stocked();
        s.Stock.Adjust(s.Request(s.Main, 10m));
        var sales = s.Sales;
        long user = s.Workspace.Security.Current.Id;
        var quote = Quote(s, sales, 3m);
        sales.Validate(Key(), SalesKind.Quote, quote.Id, quote.Revision, user);
        long order = Convert(sales, user, SalesKind.Quote, quote.Id, SalesKind.SalesOrder, 3m);
        long delivery = Convert(sales, user, SalesKind.SalesOrder, order, SalesKind.DeliveryNote, 1m);
        // Delivering one of the three ordered pieces takes stock from 10 to 9.
        Assert.Equal(9m, s.OnHand(s.Main));
        long invoice = Convert(sales, user, SalesKind.DeliveryNote, delivery, SalesKind.Invoice, 1m);
        // The invoice is made from the delivery, so stock stays at 9.
        Assert.Equal(9m, s.OnHand(s.Main));
        var total = sales.Get(SalesKind.Invoice, invoice).Total;
        Assert.True(total > 0m && total < quote.Total);
        // Three ordered, less one delivered, leaves 2 still to deliver.
        Assert.Equal(2m, sales.Remaining(SalesKind.SalesOrder, order, SalesKind.DeliveryNote).Values.Single());
    }
}
