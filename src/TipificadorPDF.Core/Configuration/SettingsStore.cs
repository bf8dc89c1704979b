/*
 * Loads and saves the application's settings as camel-case JSON in the folder chosen by AppPaths,
 * and returns fresh AppSettings when the file cannot be read. Load first copies an older
 * settings.json into place if the current one is missing. It then reads the file, refills an empty
 * document-type list from the defaults and sorts that list. Save and RestoreTemplate write the
 * whole object back, creating the folder first.
 */
using System.Text.Json;
using TipificadorPDF.Core.Models;

namespace TipificadorPDF.Core.Configuration;

public sealed class SettingsStore
{
    /// <summary>
    /// Null properties are left out when writing, so on reading such a key keeps whatever value a
    /// new AppSettings gives it.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public static string SettingsDirectory => AppPaths.SettingsDirectory;

    public static string SettingsFilePath => AppPaths.SettingsFilePath;

    /// <summary>True si los datos se guardan junto al ejecutable (portable.txt).</summary>
    public static bool IsPortable => AppPaths.IsPortable;

    public AppSettings Load()
    {
        try
        {
            // Migration runs before the existence check so that a copied legacy file is read
            // instead of being replaced by defaults.
            EnsureSettingsMigrated();

            if (!File.Exists(SettingsFilePath))
            {
                // A first run writes the defaults to disk, so later loads read a real file.
                var defaults = new AppSettings();
                Save(defaults);
                return defaults;
            }

            var json = File.ReadAllText(SettingsFilePath);
            var settings = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions);
            // A file holding the JSON literal null yields defaults here, and nothing is written
            // back.
            if (settings == null)
                return new AppSettings();
            if (settings.DocumentTypes.Count == 0)
                settings.DocumentTypes = DefaultDocumentTypes.Create();
            // Ordering is by SortOrder, with ties broken by name ignoring case. For example, two
            // types with SortOrder 1 named "factura" and "Albarán" come out as "Albarán",
            // "factura".
            settings.DocumentTypes = settings.DocumentTypes
                .OrderBy(t => t.SortOrder)
                .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return settings;
        }
        catch (JsonException)
        {
            // Se conserva el archivo ilegible: el próximo guardado lo reemplaza con los valores por defecto.
            File.Copy(SettingsFilePath, SettingsFilePath + ".bak", overwrite: true);
            return new AppSettings();
        }
        catch
        {
            // Any other failure is swallowed and returns unsaved defaults, including an I/O error
            // in Save on the first run.
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(SettingsDirectory);
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        File.WriteAllText(SettingsFilePath, json);
    }

    /// <summary>
    /// Only the document types are replaced with the default template; the other values in the
    /// passed object are saved as they are.
    /// </summary>
    public void RestoreTemplate(AppSettings settings)
    {
        settings.DocumentTypes = DefaultDocumentTypes.Create();
        Save(settings);
    }

    /// <summary>
    /// The first existing candidate, in the order listed, is copied only when the target file is
    /// missing. In installed mode the first candidate is the target itself, so only the older
    /// folder can supply a file. Portable mode can also pull in the shared installed file.
    /// </summary>
    private static void EnsureSettingsMigrated()
    {
        var targetFile = SettingsFilePath;
        if (File.Exists(targetFile))
            return;

        foreach (var legacyFile in new[]
                 {
                     Path.Combine(AppPaths.InstalledSettingsDirectory, "settings.json"),
                     Path.Combine(AppPaths.LegacySettingsDirectory, "settings.json")
                 })
        {
            if (!File.Exists(legacyFile))
                continue;

            Directory.CreateDirectory(SettingsDirectory);
            File.Copy(legacyFile, targetFile, overwrite: false);
            return;
        }
    }
}
