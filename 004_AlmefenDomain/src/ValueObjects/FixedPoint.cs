/*
 * Converts decimals to and from long integers scaled by a power of ten, with 0 to 6 decimals
 * allowed. Encoding refuses any value with more fractional digits than asked.
 */
using System;

namespace Almefen.Domain.ValueObjects;

public static class FixedPoint
{
    public const int QuantityDecimals = 6;
    public const int PriceDecimals = 6;
    public const int RateDecimals = 6;

    public static long EncodeExact(decimal value, int decimals)
    {
        decimal scaled = value * Factor(decimals);
        // 1.25 with 2 decimals gives 125, but 1.255 gives 125.5, which is not whole, so it throws.
        if (decimal.Truncate(scaled) != scaled) throw new ArgumentException("The value exceeds the configured precision.", nameof(value));
        // A whole value beyond long range throws OverflowException here.
        return (long)scaled;
    }

    public static decimal Decode(long value, int decimals)
    {
        return (decimal)value / Factor(decimals);
    }

    private static decimal Factor(int decimals)
    {
        // This bound is why every precision argument in these classes must be from 0 to 6.
        if (decimals < 0 || decimals > 6) throw new ArgumentOutOfRangeException(nameof(decimals));
        decimal result = 1m;
        for (int index = 0; index < decimals; index++) result *= 10m;
        return result;
    }
}
