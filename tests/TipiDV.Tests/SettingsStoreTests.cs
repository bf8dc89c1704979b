/*
 * Exercises the settings store against the real settings file: defaults on first load, save and
 * reload with types sorted, recovery from a file that isn't JSON, template restore, and a copy
 * from the legacy folder. Each test begins with the file deleted.
 */
using TipificadorPDF.Core.Configuration;
using TipificadorPDF.Core.Models;
using Xunit;

namespace TipiDV.Tests;

public class SettingsStoreTests
{
    public SettingsStoreTests()
    {
        // Portable mode must be on, so SettingsFilePath is the file the tests delete and inspect.
        Assert.True(SettingsStore.IsPortable);
        File.Delete(SettingsStore.SettingsFilePath);
    }

    [Fact]
    public void Load_WritesTheDefaultsOnFirstUse()
    {
        var settings = new SettingsStore().Load();

        Assert.True(File.Exists(SettingsStore.SettingsFilePath));
        Assert.Equal(DefaultDocumentTypes.TemplateItemCount, settings.DocumentTypes.Count);
        Assert.Equal("FEV", settings.DocumentTypes[0].Name);
    }

    [Fact]
    public void Save_IsReadBack_WithTheTypesInSortOrder()
    {
        var store = new SettingsStore();
        var settings = store.Load();
        settings.LastInvoicePrefix = "FE-77";
        // A SortOrder of 99 sends FEV to the end on reload, and the second default, HEV, moves
        // first. That is why read[0] is HEV and inactive.
        settings.DocumentTypes[0].SortOrder = 99;
        settings.DocumentTypes[1].Active = false;

        store.Save(settings);
        var read = store.Load();

        Assert.Equal("FE-77", read.LastInvoicePrefix);
        Assert.Equal("HEV", read.DocumentTypes[0].Name);
        Assert.False(read.DocumentTypes[0].Active);
        Assert.Equal("FEV", read.DocumentTypes[^1].Name);
    }

    [Fact]
    public void Load_KeepsAFileThatIsNotJson_BesideTheDefaults()
    {
        // The old backup is removed first, so the later read can only see the copy this Load
        // makes.
        File.Delete(SettingsStore.SettingsFilePath + ".bak");
        Directory.CreateDirectory(SettingsStore.SettingsDirectory);
        // The JSON is cut off after a property name, so parsing fails and Load must fall back to
        // the defaults.
        File.WriteAllText(SettingsStore.SettingsFilePath, "{ \"lastInvoicePrefix\": ");

        var settings = new SettingsStore().Load();

        Assert.Equal(DefaultDocumentTypes.TemplateItemCount, settings.DocumentTypes.Count);
        Assert.Equal("{ \"lastInvoicePrefix\": ", File.ReadAllText(SettingsStore.SettingsFilePath + ".bak"));
    }

    [Fact]
    public void RestoreTemplate_PutsBackTheFifteenTypes_AndSavesThem()
    {
        var store = new SettingsStore();
        var settings = store.Load();
        settings.DocumentTypes = [new DocumentType { Name = "SOLO" }];
        store.Save(settings);

        // The store is passed the settings object holding only "SOLO", and the test reads the
        // result back from disk.
        store.RestoreTemplate(settings);

        Assert.Equal(15, store.Load().DocumentTypes.Count(t => t.Active));
    }

    [Fact]
    public void Load_CopiesTheSettingsFromTheLegacyFolder()
    {
        // Without a settings.json in the installed folder, the legacy folder is the only source
        // Load can copy from.
        Assert.False(File.Exists(Path.Combine(AppPaths.InstalledSettingsDirectory, "settings.json")));
        var legacyFile = Path.Combine(AppPaths.LegacySettingsDirectory, "settings.json");
        var createdFolder = !Directory.Exists(AppPaths.LegacySettingsDirectory);
        Directory.CreateDirectory(AppPaths.LegacySettingsDirectory);
        File.WriteAllText(legacyFile, "{ \"lastInvoicePrefix\": \"VIEJO-1\", \"documentTypes\": [ { \"name\": \"ANT\" } ] }");
        try
        {
            var settings = new SettingsStore().Load();

            Assert.Equal("VIEJO-1", settings.LastInvoicePrefix);
            Assert.Equal(["ANT"], settings.DocumentTypes.Select(t => t.Name));
            Assert.True(File.Exists(SettingsStore.SettingsFilePath));
        }
        finally
        {
            File.Delete(legacyFile);
            // The finally block removes the legacy folder only if this test created it.
            if (createdFolder)
            {
                Directory.Delete(AppPaths.LegacySettingsDirectory);
            }
        }
    }
}
