/*
 * Guards for stock quantities, unit costs and reasons, each throwing an ArgumentException with a
 * fixed code. Precision is checked through FixedPoint.EncodeExact.
 */
using System;
using Almefen.Domain.ValueObjects;

namespace Almefen.Domain.Validation;

public static class StockRules
{
    public static void Quantity(decimal quantity, int decimals, bool allowZero = false)
    {
        // && binds tighter than ||, so zero fails only when allowZero is false, while a size above
        // one billion always fails. Negative quantities pass.
        if (!allowZero && quantity == 0m || Math.Abs(quantity) > 1000000000m) throw new ArgumentException("StockQuantityInvalid");
        try { FixedPoint.EncodeExact(quantity, decimals); }
        catch (Exception error) when (error is ArgumentException || error is OverflowException) { throw new ArgumentException("StockQuantityInvalid"); }
    }

    public static void Cost(decimal cost)
    {
        if (cost < 0m || cost > 1000000000m) throw new ArgumentException("StockCostInvalid");
        // Only ArgumentException is caught, because a cost of at most one billion times 10^6 stays
        // within long range.
        try { FixedPoint.EncodeExact(cost, FixedPoint.PriceDecimals); }
        catch (ArgumentException) { throw new ArgumentException("StockCostInvalid"); }
    }

    public static void Reason(string reason)
    {
        // The 2000 limit applies to the trimmed text.
        if (String.IsNullOrWhiteSpace(reason) || reason.Trim().Length > 2000) throw new ArgumentException("StockReasonRequired");
    }
}
