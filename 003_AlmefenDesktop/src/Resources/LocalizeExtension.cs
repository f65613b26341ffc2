/*
 * Resolves localized strings from the assembly's Strings resources, both for XAML through a markup
 * extension and for code through Text.Get, using the current UI culture by default.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Windows.Markup;

namespace Almefen.Desktop.Resources;

public sealed class LocalizeExtension : MarkupExtension
{
    public string Key { get; set; }

    public LocalizeExtension(string key)
    {
        Key = key;
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return Text.Get(Key);
    }
}

internal static class Text
{
    private static readonly ResourceManager Manager =
        new("Almefen.Desktop.Resources.Strings", typeof(Text).Assembly);

    public static string Get(string key)
    {
        return Get(key, CultureInfo.CurrentUICulture);
    }

    /// <summary>
    /// If the requested culture has no value, the French resources are tried next. If those also
    /// have none, the key itself is returned, so a missing string shows its key instead of null.
    /// </summary>
    public static string Get(string key, CultureInfo language)
    {
        return Manager.GetString(key, language)
               ?? Manager.GetString(key, CultureInfo.GetCultureInfo("fr"))
               ?? key;
    }
}
