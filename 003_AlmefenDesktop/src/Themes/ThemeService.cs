/*
 * Swaps the merged resource dictionary that holds the live Light or Dark theme. The constructor
 * applies the stored theme, Apply changes only the live resources and Mode, and Save writes Mode
 * back to the store.
 */
using Almefen.Application.Contracts;
using Almefen.Application.DTO;
using System;
using System.Linq;
using System.Windows;

namespace Almefen.Desktop.Themes;

/// <summary>Applies the complete resource dictionary of one fixed Light or Dark theme.</summary>
public sealed class ThemeService
{
    private readonly ResourceDictionary resources;
    private readonly IInterfacePreferencesStore store;
    public ThemeMode Mode { get; private set; }

    public ThemeService(ResourceDictionary resources, IInterfacePreferencesStore store)
    {
        this.resources = resources ?? throw new ArgumentNullException(nameof(resources));
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        Apply(store.Load().Theme);
    }

    public void Apply(ThemeMode mode)
    {
        // Only named members get through, so Dark, for example, becomes
        // /Almefen.Desktop;component/Themes/Dark.xaml.
        if (!Enum.IsDefined(typeof(ThemeMode), mode))
            throw new ArgumentOutOfRangeException(nameof(mode));
        var next = new ResourceDictionary { Source = new Uri("/Almefen.Desktop;component/Themes/" + mode + ".xaml", UriKind.Relative) };
        // The theme dictionary is found by its ThemeMarker key and replaced at the same index. If
        // none is found, the new one is inserted first, so later merged dictionaries can override
        // its entries.
        var previous = resources.MergedDictionaries.FirstOrDefault(dictionary => dictionary.Contains("ThemeMarker"));
        if (previous == null)
            resources.MergedDictionaries.Insert(0, next);
        else
            resources.MergedDictionaries[resources.MergedDictionaries.IndexOf(previous)] = next;
        Mode = mode;
    }

    public void Save()
    {
        // Reloads the stored preferences and changes only Theme, so other saved settings are kept.
        var preferences = store.Load();
        preferences.Theme = Mode;
        store.Save(preferences);
    }
}
