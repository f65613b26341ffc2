/*
 * Prices a sale in place: the caller fills each line's quantity, price and rates, and Calculate
 * writes Subtotal, Discount, Tax and Total. Line amounts are rounded away from zero to `decimals`,
 * then a global discount is split across lines by their discounted amounts so the split adds up
 * exactly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Almefen.Domain.ValueObjects;

namespace Almefen.Domain.BusinessRules
{
    public sealed class SalesCalculationLine
    {
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountRate { get; set; }
        public decimal TaxRate { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Discount { get; set; }
        public decimal Tax { get; set; }
        public decimal Total { get; set; }
    }

    public static class SalesCalculator
    {
        public const string Policy = "LineAwayFromZero-ProportionalGlobal-v1";

        /// <summary>
        /// Midpoints go away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35 at two
        /// decimals.
        /// </summary>
        public static decimal Round(decimal value, int decimals) => decimal.Round(value, decimals, MidpointRounding.AwayFromZero);

        public static void Rate(decimal value)
        {
            if (value < 0 || value > 100) throw new ArgumentException("SalesRateInvalid");
            FixedPoint.EncodeExact(value, FixedPoint.RateDecimals);
        }

        public static void Calculate(IList<SalesCalculationLine> lines, decimal globalRate, int decimals)
        {
            Rate(globalRate);
            // Encoding zero tests `decimals` alone, so a precision FixedPoint rejects fails before
            // any line changes.
            FixedPoint.EncodeExact(0, decimals);
            if (lines == null || lines.Count < 1 || lines.Count > 1000) throw new ArgumentException("SalesLinesRequired");
            foreach (SalesCalculationLine line in lines)
            {
                // Lines before an invalid one already hold new Subtotal and Discount when this
                // throws.
                if (line == null || line.Quantity <= 0 || line.Quantity > 1000000000m || line.UnitPrice < 0 || line.UnitPrice > 1000000000m)
                    throw new ArgumentException("SalesLineInvalid");
                FixedPoint.EncodeExact(line.Quantity, FixedPoint.QuantityDecimals);
                FixedPoint.EncodeExact(line.UnitPrice, FixedPoint.PriceDecimals);
                Rate(line.DiscountRate);
                Rate(line.TaxRate);
                // For 3 × 1.255 at two decimals, 3.765 rounds to 3.77; a 10% discount gives 0.377,
                // rounded to 0.38.
                line.Subtotal = Round(line.Quantity * line.UnitPrice, decimals);
                if (line.Subtotal > 1000000000000m) throw new ArgumentException("SalesTotalLimit");
                line.Discount = Round(line.Subtotal * line.DiscountRate / 100m, decimals);
            }
            decimal totalAfterDiscount = lines.Sum(l => l.Subtotal - l.Discount);
            decimal global = Round(totalAfterDiscount * globalRate / 100m, decimals);
            // Each line gets the rounded cumulative share minus what earlier lines got, so the
            // parts sum to global: 10.00 over three equal lines yields 3.33, 3.34, 3.33.
            decimal runningAfterDiscount = 0, allocated = 0;
            foreach (SalesCalculationLine line in lines)
            {
                runningAfterDiscount += line.Subtotal - line.Discount;
                // A zero total means global is zero too, and the check avoids dividing by zero.
                decimal exactAllocated = totalAfterDiscount == 0 ? 0 : Round(global * runningAfterDiscount / totalAfterDiscount, decimals);
                line.Discount += exactAllocated - allocated;
                allocated = exactAllocated;
                line.Tax = Round((line.Subtotal - line.Discount) * line.TaxRate / 100m, decimals);
                line.Total = (line.Subtotal - line.Discount) + line.Tax;
                FixedPoint.EncodeExact(line.Subtotal, decimals);
                FixedPoint.EncodeExact(line.Total, decimals);
            }
            if (lines.Sum(l => l.Subtotal) > 1000000000000m || lines.Sum(l => l.Total) > 1000000000000m) throw new ArgumentException("SalesTotalLimit");
        }
    }
}
