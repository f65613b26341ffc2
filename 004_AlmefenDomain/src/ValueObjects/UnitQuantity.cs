/*
 * Converts a quantity between units by a positive whole-number ratio, and only when the result is
 * exact and fits both unit precisions.
 */
using System;
using System.Numerics;

namespace Almefen.Domain.ValueObjects;

public static class UnitQuantity
{
    public static decimal ConvertExact(decimal quantity, long numerator, long denominator, int sourceDecimals, int targetDecimals)
    {
        if (numerator <= 0 || denominator <= 0 || sourceDecimals < 0 || sourceDecimals > 6 || targetDecimals < 0 || targetDecimals > 6) throw new ArgumentException("InvalidConversion");
        // The encoded value is discarded; the call only rejects a quantity finer than the source
        // unit allows.
        FixedPoint.EncodeExact(quantity, sourceDecimals);
        var encoded = FixedPoint.EncodeExact(quantity, FixedPoint.QuantityDecimals);
        // BigInteger keeps the product from overflowing long before the division.
        BigInteger scaled = BigInteger.Multiply(new BigInteger(encoded), new BigInteger(numerator));
        BigInteger normalized = BigInteger.DivRem(scaled, new BigInteger(denominator), out BigInteger remainder);
        // With 1.5, numerator 1 and denominator 4: 1500000 / 4 = 375000 with no remainder, so the
        // result is 0.375. With denominator 7, the remainder is not zero, so it throws.
        if (remainder != BigInteger.Zero) throw new ArgumentException("ConversionNotExact");
        decimal result = FixedPoint.Decode((long)normalized, FixedPoint.QuantityDecimals);
        // The check against the target precision comes last: 0.375 fails when targetDecimals is 2.
        FixedPoint.EncodeExact(result, targetDecimals);
        return result;
    }
}
