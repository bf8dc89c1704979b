/*
 * Fetches the latest release description from the licensing server's /app/release endpoint and
 * maps it to AppReleaseInfo. It also compares version strings so callers can tell whether that
 * release is newer than the running one. GetLatestAsync returns null instead of throwing when the
 * HTTP status is not a success or the payload has no setup URL; network errors and the timeout
 * still propagate. CurrentAppVersion formats the running assembly's version in a form
 * IsRemoteNewer can parse, and both sides of that comparison pass through NormalizeVersion.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Serialization;

namespace TipificadorPDF.Core.Licensing;

/// <summary>
/// Consulta el release «latest» en el servidor de licencias.
/// </summary>
public sealed class AppReleaseClient
{
    /// <summary>
    /// A single client is shared by every instance, and its 15-second timeout applies to every
    /// request.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    public string ApiBaseUrl { get; }

    public AppReleaseClient(string? apiBaseUrl = null)
    {
        // Trailing slashes are stripped so that appending "/app/release" never produces a double
        // slash.
        ApiBaseUrl = (apiBaseUrl ?? LicenseConstants.ResolveApiBaseUrl()).TrimEnd('/');
    }

    public async Task<AppReleaseInfo?> GetLatestAsync(CancellationToken cancellationToken = default)
    {
        using var response = await Http.GetAsync($"{ApiBaseUrl}/app/release", cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var payload = await response.Content.ReadFromJsonAsync<ReleaseEnvelope>(cancellationToken);
        // A release without a setup URL is treated the same as having no release.
        if (payload is null || string.IsNullOrWhiteSpace(payload.SetupUrl))
        {
            return null;
        }

        // Version falls back to Tag and then to an empty string, and IsRemoteNewer returns false
        // for an empty string; PublishedAt is null when the date is missing or unparseable.
        return new AppReleaseInfo
        {
            Version = payload.Version ?? payload.Tag ?? string.Empty,
            Tag = payload.Tag,
            SetupUrl = payload.SetupUrl,
            PortableUrl = payload.PortableUrl,
            PublishedAt = ParseDate(payload.PublishedAt),
            PortalUrl = payload.PortalUrl
        };
    }

    public static string CurrentAppVersion()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        if (version is null)
        {
            return "1.0.0";
        }

        return version.Revision > 0
            ? $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}"
            : version.Build > 0
                ? $"{version.Major}.{version.Minor}.{version.Build}"
                : $"{version.Major}.{version.Minor}.0";
    }

    /// <summary>
    /// Returns false when the remote value is blank or either side fails to parse, so an unreadable
    /// version is never reported as newer.
    /// </summary>
    public static bool IsRemoteNewer(string? remoteVersion, string currentVersion)
    {
        if (string.IsNullOrWhiteSpace(remoteVersion))
        {
            return false;
        }

        var remote = NormalizeVersion(remoteVersion);
        var current = NormalizeVersion(currentVersion);
        if (remote is null || current is null)
        {
            return false;
        }

        // System.Version treats missing components as lower than zero, so "1.2.0" counts as newer
        // than "1.2".
        return remote > current;
    }

    private static Version? NormalizeVersion(string raw)
    {
        // The leading v or V is removed and anything after the first space is cut, so "v2.1.0
        // beta" becomes "2.1.0"; a suffix such as "2.1.0-rc" still fails to parse and yields null.
        var trimmed = raw.Trim().TrimStart('v', 'V');
        var spaceIndex = trimmed.IndexOf(' ');
        if (spaceIndex > 0)
        {
            trimmed = trimmed[..spaceIndex];
        }

        return Version.TryParse(trimmed, out var parsed)
            ? parsed
            : null;
    }

    private static DateTimeOffset? ParseDate(string? iso)
    {
        return !string.IsNullOrWhiteSpace(iso) && DateTimeOffset.TryParse(iso, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Wire shape of the JSON response, with snake_case names mapped through JsonPropertyName;
    /// every field may be absent.
    /// </summary>
    private sealed class ReleaseEnvelope
    {
        [JsonPropertyName("version")]
        public string? Version { get; set; }

        [JsonPropertyName("tag")]
        public string? Tag { get; set; }

        [JsonPropertyName("setup_url")]
        public string? SetupUrl { get; set; }

        [JsonPropertyName("portable_url")]
        public string? PortableUrl { get; set; }

        [JsonPropertyName("published_at")]
        public string? PublishedAt { get; set; }

        [JsonPropertyName("portal_url")]
        public string? PortalUrl { get; set; }
    }
}

/// <summary>
/// When GetLatestAsync produces this object, SetupUrl is never blank.
/// </summary>
public sealed class AppReleaseInfo
{
    public string Version { get; init; } = string.Empty;
    public string? Tag { get; init; }
    public string SetupUrl { get; init; } = string.Empty;
    public string? PortableUrl { get; init; }
    public DateTimeOffset? PublishedAt { get; init; }
    public string? PortalUrl { get; init; }
}
