/*
 * Round-trips the interface language and theme through the preferences store and refuses an
 * unsupported language. A file with a newer format version loads as defaults. Saving over that
 * file throws and leaves it as it was.
 */
using System;
using System.IO;
using Almefen.Application.DTO;
using Almefen.Infrastructure.Settings;
using Xunit;

namespace Almefen.Tests;

public class InterfacePreferencesTests
{
    [Fact]
    public void PreferencesRoundTripAndANewerFormatIsReadAsDefaultsButNeverOverwritten()
    {
        using var w = new Workspace(login: false);
        var store = new InterfacePreferencesStore(w.Paths, w.Logger);
        store.Save(new InterfacePreferences { Language = "ar", Theme = ThemeMode.Dark });
        var loaded = new InterfacePreferencesStore(w.Paths, w.Logger).Load();
        Assert.Equal("ar", loaded.Language);
        Assert.Equal(ThemeMode.Dark, loaded.Theme);
        Assert.Throws<ArgumentException>(() => store.Save(new InterfacePreferences { Language = "de" }));

        string file = Path.Combine(w.Paths.SettingsDirectory, "interface.json");
        // FormatVersion 2 marks the file as newer than the store handles, so Load falls back to
        // the French default instead of the ar value in the file.
        File.WriteAllText(file, "{\"FormatVersion\":2,\"Language\":\"ar\",\"Theme\":1}");
        var newer = new InterfacePreferencesStore(w.Paths, w.Logger);
        Assert.Equal("fr", newer.Load().Language);
        Assert.Throws<InvalidOperationException>(() => newer.Save(new InterfacePreferences()));
        Assert.Contains("\"FormatVersion\":2", File.ReadAllText(file));
    }
}
