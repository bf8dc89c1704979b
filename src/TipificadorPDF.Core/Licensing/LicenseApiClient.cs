/*
 * Sends JSON POSTs to the licensing API's activate and validate endpoints over one shared
 * HttpClient and maps the reply envelope to ActivateResult or ValidateResult. The base URL comes
 * from the constructor or the built-in default, with trailing slashes removed so the endpoint path
 * joins with a single slash. License keys are trimmed and upper-cased before sending, so " abc-1 "
 * goes out as "ABC-1". Each call reads the body as JSON whatever the status code.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace TipificadorPDF.Core.Licensing;

/// <summary>Cliente HTTPS hacia la API de licencias en producción.</summary>
public sealed class LicenseApiClient
{
    public LicenseApiClient(string? apiBaseUrl = null)
    {
        ApiBaseUrl = (apiBaseUrl ?? LicenseConstants.DefaultApiBaseUrl).TrimEnd('/');
    }

    public string ApiBaseUrl { get; }

    public async Task<ActivateResult> ActivateAsync(
        string licenseKey,
        string email,
        string machineFingerprint,
        string machineLabel,
        CancellationToken cancellationToken = default)
    {
        // The snake-case member names of the anonymous object become the JSON field names,
        // matching the names the envelope reads back.
        var payload = new
        {
            license_key = licenseKey.Trim().ToUpperInvariant(),
            email = email.Trim(),
            machine_fingerprint = machineFingerprint,
            machine_label = machineLabel
        };
        using var response = await Http.PostAsJsonAsync(ApiBaseUrl + "/activate", payload, cancellationToken);
        var body = await response.Content.ReadFromJsonAsync<ApiEnvelope>(cancellationToken);
        // Ok needs both a success status and "ok": true, so a 200 reply with ok false counts as
        // failure. OfflineGraceDays falls back to 14 only when there is no body; a body without
        // the field gives 0. When the server returns no license_key, the normalized key typed by
        // the user is kept.
        return new ActivateResult
        {
            Ok = body?.Ok == true && response.IsSuccessStatusCode,
            Message = body?.Message ?? "No se pudo activar la licencia.",
            ExpiresAt = ParseDate(body?.ExpiresAt),
            OfflineGraceDays = body?.OfflineGraceDays ?? 14,
            LicenseKey = body?.LicenseKey ?? licenseKey.Trim().ToUpperInvariant()
        };
    }

    public async Task<ValidateResult> ValidateAsync(
        string licenseKey,
        string machineFingerprint,
        CancellationToken cancellationToken = default)
    {
        var payload = new
        {
            license_key = licenseKey.Trim().ToUpperInvariant(),
            machine_fingerprint = machineFingerprint
        };
        using var response = await Http.PostAsJsonAsync(ApiBaseUrl + "/validate", payload, cancellationToken);
        var body = await response.Content.ReadFromJsonAsync<ApiEnvelope>(cancellationToken);
        // Same mapping as activation, without a license key.
        return new ValidateResult
        {
            Ok = body?.Ok == true && response.IsSuccessStatusCode,
            Message = body?.Message ?? "No se pudo validar la licencia.",
            ExpiresAt = ParseDate(body?.ExpiresAt),
            OfflineGraceDays = body?.OfflineGraceDays ?? 14
        };
    }

    /// <summary>
    /// Blank and unparseable dates both become null, so a malformed expires_at never throws here.
    /// </summary>
    private static DateTimeOffset? ParseDate(string? iso) =>
        string.IsNullOrWhiteSpace(iso) ? null : DateTimeOffset.TryParse(iso, out var d) ? d : null;

    private sealed class ApiEnvelope
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("expires_at")]
        public string? ExpiresAt { get; set; }

        [JsonPropertyName("license_key")]
        public string? LicenseKey { get; set; }

        [JsonPropertyName("offline_grace_days")]
        public int OfflineGraceDays { get; set; }

        [JsonPropertyName("days_remaining")]
        public int DaysRemaining { get; set; }
    }

    /// <summary>
    /// One static client serves every instance and call, and a request running past 25 seconds is
    /// cancelled with an exception.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(25)
    };
}

public sealed class ActivateResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = string.Empty;
    public DateTimeOffset? ExpiresAt { get; init; }
    public int OfflineGraceDays { get; init; }
    public string LicenseKey { get; init; } = string.Empty;
}

public sealed class ValidateResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = string.Empty;
    public DateTimeOffset? ExpiresAt { get; init; }
    public int OfflineGraceDays { get; init; }
}
