/*
 * Decides whether this machine may run. A stored licence record with a non-blank key must match
 * the current machine fingerprint, and the server then revalidates it. On success the refreshed
 * expiry, grace days and validation time are saved back; when the server cannot be reached, the
 * stored data decides on its own. EnsureLicensed blocks on that check and, if it fails, falls back
 * to the modal activation form, which calls ActivateAsync to store a new record.
 */
using TipificadorPDF.Core.Licensing;
using TipificadorPDF.Ui;

namespace TipificadorPDF;

/// <summary>
/// Solo deja pasar una licencia que el servidor confirmó para este equipo. Sin conexión con el servidor, la última
/// validación vale durante OfflineGraceDays y nunca después de ExpiresAt.
/// </summary>
internal sealed class LicenseGate
{
    private readonly LicenseStore _store = new();
    private readonly LicenseApiClient _client = new(LicenseConstants.ResolveApiBaseUrl());

    public bool EnsureLicensed()
    {
        // Runs on the thread pool so the awaits inside do not need to resume on this blocked
        // thread.
        if (Task.Run(() => HasValidLicenseAsync()).GetAwaiter().GetResult())
        {
            return true;
        }

        using var dialog = new LicenseActivationForm(this);
        return dialog.ShowDialog() == DialogResult.OK;
    }

    public async Task<bool> HasValidLicenseAsync()
    {
        var record = _store.Load();
        var fingerprint = MachineFingerprint.Compute();
        // A record copied from another machine fails here on the fingerprint, before any network
        // call.
        if (record is null || string.IsNullOrWhiteSpace(record.LicenseKey) || record.MachineFingerprint != fingerprint)
        {
            return false;
        }

        var now = DateTimeOffset.UtcNow;
        ValidateResult result;
        try
        {
            result = await _client.ValidateAsync(record.LicenseKey, fingerprint);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // On a network failure or timeout the licence is accepted while it has not expired and
            // until exactly OfflineGraceDays after the last validation, e.g. up to 7 days later
            // with 7 grace days.
            return (record.ExpiresAt is null || now < record.ExpiresAt)
                   && now <= record.LastValidatedAt.AddDays(record.OfflineGraceDays);
        }
        catch
        {
            // Any other exception denies the licence instead of using the grace window.
            return false;
        }

        if (!result.Ok || result.ExpiresAt <= now)
        {
            return false;
        }

        // The server's expiry and grace days and the current time replace the stored values, which
        // restarts the offline window.
        record.ExpiresAt = result.ExpiresAt;
        record.OfflineGraceDays = result.OfflineGraceDays;
        record.LastValidatedAt = now;
        _store.Save(record);
        return true;
    }

    /// <summary>Activa la licencia en este equipo; devuelve null si el servidor la confirmó, si no su mensaje.</summary>
    public async Task<string?> ActivateAsync(string licenseKey, string email)
    {
        var fingerprint = MachineFingerprint.Compute();
        var result = await _client.ActivateAsync(licenseKey, email, fingerprint, Environment.MachineName);
        if (!result.Ok)
        {
            return result.Message;
        }

        // Stores the key the server returned, not the typed one; exceptions from the client
        // propagate to the caller.
        _store.Save(new LicenseRecord
        {
            LicenseKey = result.LicenseKey,
            Email = email.Trim(),
            MachineFingerprint = fingerprint,
            ExpiresAt = result.ExpiresAt,
            LastValidatedAt = DateTimeOffset.UtcNow,
            OfflineGraceDays = result.OfflineGraceDays
        });
        return null;
    }
}
