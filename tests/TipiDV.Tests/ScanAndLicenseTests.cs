using TipificadorPDF;
using TipificadorPDF.Core.Configuration;
using TipificadorPDF.Core.Licensing;
using TipificadorPDF.Core.Models;
using TipificadorPDF.Core.Services;
using TipificadorPDF.Ui;
using TipificadorPDF.Updates;
using Xunit;

namespace TipiDV.Tests;

public class ScanAndLicenseTests
{
    private const string Closed = "http://127.0.0.1:9/api";

    public ScanAndLicenseTests()
    {
        File.Delete(SettingsStore.SettingsFilePath);
        new LicenseStore().Clear();
        Environment.SetEnvironmentVariable("TIPIDV_API_BASE", Closed);
    }

    [Fact]
    public void Scan_ListsTheStandInDevices_ScansGlassAndFeeder_AndSaysWhenNoPageCame() => UiThread.Run(async () =>
    {
        var root = TestFiles.NewFolder();
        foreach (var device in new[] { "Alfa", "Beta" })
        {
            Directory.CreateDirectory(Path.Combine(root, device));
            for (var sheet = 1; sheet <= 3; sheet++)
            {
                // Sheets are 85, 170 and 255 pixels wide by 110 high, so each sheet can be told
                // apart by its page width in the export.
                TestFiles.Png(Path.Combine(root, device, $"hoja{sheet}.png"), 85 * sheet, 110, Color.Teal);
            }
        }

        // A device folder with no sheets, so scanning it yields no page.
        Directory.CreateDirectory(Path.Combine(root, "Vacio"));
        Environment.SetEnvironmentVariable("SCANNER_STANDIN_DIR", root);
        var form = await MainFormTests.ShowMainForm();
        var pages = Ui.Field<List<PageItem>>(form, "_pages");
        var listed = new List<string>();
        using var driver = new DialogDriver();
        // Queues a handler that runs once the dialog's "Escanear" button is enabled. It records
        // the listed devices and the preselected one, then picks the device and paper source. With
        // nothingComes it also queues the OK for the no-page message.
        async Task Scan(string device, bool feeder, bool nothingComes = false)
        {
            driver.On<ScannerSelectForm>(f =>
            {
                var devices = Ui.Field<ComboBox>(f, "_devices");
                // The preselection is recorded before it is changed. It is the first device at
                // first, and afterwards the device used last: Beta after the Beta scan, Alfa after
                // the Alfa scan.
                listed.Add(string.Join(",", devices.Items.Cast<object>()) + " > " + f.SelectedDevice!.Name);
                devices.SelectedIndex = devices.Items.Cast<object>().ToList().FindIndex(i => i.ToString()!.StartsWith(device));
                Ui.Field<RadioButton>(f, feeder ? "_feeder" : "_flatbed").Checked = true;
                Ui.Find<Button>(f, "Escanear").PerformClick();
            }, f => Ui.Find<Button>(f, "Escanear").Enabled);
            if (nothingComes)
            {
                driver.Message(DialogResult.OK);
            }

            Ui.Find<Button>(form, "Escanear").PerformClick();
            await Ui.WaitUntil(() => driver.Done && Ui.Find<Button>(form, "Escanear").Enabled);
        }

        // The feeder takes all three Beta sheets and the flatbed only Alfa's first, four pages in
        // all. Vacio adds none.
        await Scan("Beta", feeder: true);
        await Scan("Alfa", feeder: false);
        await Scan("Vacio", feeder: true, nothingComes: true);

        Assert.Equal(["Alfa (Wia),Beta (Wia),Vacio (Wia) > Alfa", "Alfa (Wia),Beta (Wia),Vacio (Wia) > Beta",
            "Alfa (Wia),Beta (Wia),Vacio (Wia) > Alfa"], listed);
        Assert.Contains("No se digitalizó ninguna página", driver.Seen.Last());
        Assert.Equal(4, pages.Count);
        Assert.All(pages, p => Assert.True(p.ThumbnailPng is not null && p.PreviewPng is not null));
        Assert.All(pages, p => Assert.StartsWith(AppPaths.ScanTempDirectory, p.SourcePath));
        // The first and fourth tiles share a top edge, so all four pages sit in one row.
        Assert.Equal(Ui.Field<ThumbnailPanel>(form, "_thumbnails").TileBounds(3).Top, Ui.Field<ThumbnailPanel>(form, "_thumbnails").TileBounds(0).Top);

        var type = new DocumentType { Name = "FEV" };
        pages.ForEach(p => p.TypeId = type.Id);
        var export = new PdfExportService().Export(pages, [type], TestFiles.NewFolder(), "ESC", 0);
        using var merged = PdfSharp.Pdf.IO.PdfReader.Open(export.CreatedFiles.Single(), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        // PdfExporter sizes each page as pixels × 72 / dpi, and the cast truncates. The order is
        // Beta's 85, 170 and 255-pixel sheets, then Alfa's 85-pixel sheet.
        Assert.Equal([20, 40, 61, 20], merged.Pages.Cast<PdfSharp.Pdf.PdfPage>().Select(p => (int)p.Width.Point));
        form.Close();
    });

    [Fact]
    public void Gate_AsksForTheKey_ShowsTheServersRefusal_AndEndsOnCancel() => UiThread.Run(() =>
    {
        // The server refuses the key, and the second handler waits for the refusal in _status
        // before it cancels. EnsureLicensed then returns false and nothing is stored.
        using var server = new LicenseServer();
        Environment.SetEnvironmentVariable("TIPIDV_API_BASE", server.ApiBase);
        var shown = new List<string>();
        using var driver = new DialogDriver()
            .On<LicenseActivationForm>(f =>
            {
                // Every label's text is kept to check that one of them shows the portal URL.
                shown.AddRange(Ui.All(f).OfType<Label>().Select(l => l.Text));
                Ui.All(f).OfType<TextBox>().First().Text = "abc-123";
                Ui.All(f).OfType<TextBox>().Last().Text = "facturacion@hospital.example";
                Ui.Find<Button>(f, "Activar").PerformClick();
            })
            .On<LicenseActivationForm>(
                f => Ui.Find<Button>(f, "Cancelar").PerformClick(),
                f => Ui.Field<Label>(f, "_status").Text.StartsWith("Licencia no válida"));

        Assert.False(new LicenseGate().EnsureLicensed());
        Assert.True(driver.Done);
        Assert.Contains(shown, t => t.Contains(LicenseConstants.ResolvePortalUrl()));
        Assert.Null(new LicenseStore().Load());
    });

    [Fact]
    public async Task StoredLicence_HoldsNeitherWhenRefused_NorForAnotherMachine_NorPastExpiryOrGrace()
    {
        using var server = new LicenseServer();
        var now = DateTimeOffset.UtcNow;
        // Saves a record for the given fingerprint with its validation time, expiry and 14 offline
        // grace days, then asks the gate against the given API.
        async Task<bool> Holds(string api, string fingerprint, DateTimeOffset validated, DateTimeOffset? expires)
        {
            Environment.SetEnvironmentVariable("TIPIDV_API_BASE", api);
            new LicenseStore().Save(new LicenseRecord
            {
                LicenseKey = "ABC-123", MachineFingerprint = fingerprint, LastValidatedAt = validated, ExpiresAt = expires,
                OfflineGraceDays = 14
            });
            return await new LicenseGate().HasValidLicenseAsync();
        }

        var machine = MachineFingerprint.Compute();
        // Four failing cases: the running server refuses the key for this machine; another
        // machine's fingerprint fails even with no server; an expiry one minute past fails; and a
        // validation 15 days old is beyond the 14-day grace.
        Assert.False(await Holds(server.ApiBase, machine, now, now.AddDays(30)));
        Assert.False(await Holds(Closed, "otro-equipo", now, now.AddDays(30)));
        Assert.False(await Holds(Closed, machine, now, now.AddMinutes(-1)));
        Assert.False(await Holds(Closed, machine, now.AddDays(-15), now.AddDays(30)));
    }

    [Fact]
    public void Monitor_ClosesTheMainWindow_WhenTheLicenceNoLongerHolds() => UiThread.Run(async () =>
    {
        var form = await MainFormTests.ShowMainForm();
        using var driver = new DialogDriver().Message(DialogResult.OK);

        // The licence was cleared in the constructor, so the check finds none valid, shows one
        // message and disposes the form.
        await Ui.Field<LicenseMonitor>(form, "_licenseMonitor").CheckAsync();

        Assert.Contains("ya no es válida", driver.Seen.Single());
        Assert.True(form.IsDisposed);
    });

    [Fact]
    public void NewerRelease_ShowsTheUpdateDialog_UntilThatVersionIsOmitted() => UiThread.Run(async () =>
    {
        // The server answers the update query with a release numbered far above the installed
        // version.
        using var server = new LicenseServer(
            """{ "version": "99.1.0", "setup_url": "https://descargas.example/setup.exe", "portable_url": "https://descargas.example/portable.zip", "published_at": "2026-11-30T12:00:00Z" }""");
        Environment.SetEnvironmentVariable("TIPIDV_API_BASE", server.ApiBase);
        var details = string.Empty;
        var download = string.Empty;
        // The handler reads the dialog's labels and download link, then omits this version, which
        // is saved as DismissedUpdateVersion.
        using var driver = new DialogDriver().On<UpdateAvailableForm>(f =>
        {
            details = string.Join(" ", Ui.All(f).OfType<Label>().Select(l => l.Text));
            download = f.DownloadUrl;
            Ui.Find<Button>(f, "Omitir esta versión").PerformClick();
        });

        var form = await MainFormTests.ShowMainForm();
        await Ui.WaitUntil(() => driver.Done && new SettingsStore().Load().DismissedUpdateVersion is not null);
        form.Close();

        Assert.Equal("99.1.0", new SettingsStore().Load().DismissedUpdateVersion);
        Assert.Contains($"Versión instalada: {AppReleaseClient.CurrentAppVersion()}", details);
        Assert.Contains("Versión nueva: 99.1.0", details);
        Assert.Contains("30/11/2026", details);
        // When the release has a portable link, the dialog offers that one.
        Assert.Equal("https://descargas.example/portable.zip", download);

        // A new form checks again. The handler queued here must stay unused, so Done stays false,
        // because that version is omitted.
        driver.On<UpdateAvailableForm>(f => f.Close());
        using var next = new MainForm();
        await Ui.CallAsync(next, "CheckForUpdatesAsync");
        Assert.False(driver.Done);
        // A release without a portable link falls back to the setup link.
        var withoutPortable = new UpdateCheckResult { Release = new AppReleaseInfo { Version = "2.0", SetupUrl = "https://descargas.example/setup.exe" } };
        using var dialog = new UpdateAvailableForm(withoutPortable);
        Assert.Equal("https://descargas.example/setup.exe", dialog.DownloadUrl);
    });
}
