/*
 * Provides a decimal parser for stock input, a random key generator and a tracking selection
 * holder.
 */
using System;
using System.Globalization;

namespace Almefen.Desktop.ViewModels;

internal static class StockInputText
{
    public static decimal Decimal(string value, string error)
    {
        decimal number;
        // A comma becomes the decimal point, so " -1,5 " parses as -1.5. Grouping separators and
        // null input fail.
        if (!decimal.TryParse((value ?? "").Trim().Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number))
            throw new ArgumentException(error);
        return number;
    }

    public static string Key() => Guid.NewGuid().ToString("N");
}

public sealed class TrackingChoice
{
    public long? Id { get; set; }
    public string Name { get; set; }
    public long? LotId { get; set; }
}
