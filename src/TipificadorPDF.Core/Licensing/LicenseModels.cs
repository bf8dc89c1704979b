/*
 * Resolves the licensing API and portal addresses, and stores the activated license as
 * license.json next to the settings. Each resolver tries an environment variable first, then a
 * one-line text file in the application folder, then the built-in default, and trims trailing
 * slashes. LicenseStore reads and writes a LicenseRecord through AppPaths, so portable mode keeps
 * the license in the data folder too.
 */
using System.Text.Json;
using TipificadorPDF.Core.Configuration;

namespace TipificadorPDF.Core.Licensing;

/// <summary>URLs de producción (no cambiar entre versiones).</summary>
public static class LicenseConstants
{
    public const string DefaultApiBaseUrl = "https://tipidv.example/api";
    public const string DefaultPortalUrl = "https://tipidv.example";

    public static string ResolveApiBaseUrl()
    {
        var env = Environment.GetEnvironmentVariable("TIPIDV_API_BASE");
        if (!string.IsNullOrWhiteSpace(env))
            return env.TrimEnd('/');
        // The marker file is read whole and trimmed, so a trailing newline is ignored; an empty
        // file falls through to the default.
        var marker = Path.Combine(AppPaths.ApplicationDirectory, "tipidv-api.txt");
        if (File.Exists(marker))
        {
            var custom = File.ReadAllText(marker).Trim();
            if (!string.IsNullOrWhiteSpace(custom))
                return custom.TrimEnd('/');
        }
        return DefaultApiBaseUrl;
    }

    public static string ResolvePortalUrl()
    {
        var env = Environment.GetEnvironmentVariable("TIPIDV_PORTAL_URL");
        if (!string.IsNullOrWhiteSpace(env))
            return env.TrimEnd('/');
        var marker = Path.Combine(AppPaths.ApplicationDirectory, "tipidv-portal.txt");
        if (File.Exists(marker))
        {
            var custom = File.ReadAllText(marker).Trim();
            if (!string.IsNullOrWhiteSpace(custom))
                return custom.TrimEnd('/');
        }
        return DefaultPortalUrl;
    }
}

public sealed class LicenseRecord
{
    public string LicenseKey { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string MachineFingerprint { get; set; } = string.Empty;
    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset LastValidatedAt { get; set; }
    /// <summary>
    /// A record built without a value, or read from JSON that lacks the field, keeps 14 grace days.
    /// </summary>
    public int OfflineGraceDays { get; set; } = 14;
}

public sealed class LicenseStore
{
    /// <summary>
    /// Unlike settings, null values are written, so an unset ExpiresAt appears as null in the file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Returns null both when no license file exists and when it cannot be read or parsed, so
    /// callers cannot tell the two cases apart.
    /// </summary>
    public LicenseRecord? Load()
    {
        var path = AppPaths.LicenseFilePath;
        if (!File.Exists(path))
            return null;
        try
        {
            return JsonSerializer.Deserialize<LicenseRecord>(File.ReadAllText(path), JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    public void Save(LicenseRecord record)
    {
        Directory.CreateDirectory(AppPaths.SettingsDirectory);
        var json = JsonSerializer.Serialize(record, JsonOptions);
        File.WriteAllText(AppPaths.LicenseFilePath, json);
    }

    public void Clear()
    {
        var path = AppPaths.LicenseFilePath;
        if (File.Exists(path))
            File.Delete(path);
    }
}
