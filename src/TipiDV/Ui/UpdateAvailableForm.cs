/*
 * Dialog built from an update check result that shows the installed and new versions and lets the
 * user download, skip or close. The caller reads the outcome through DialogResult and
 * SkipThisVersion: OK after the download opened, Ignore with SkipThisVersion true when skipped,
 * and Cancel on close. The download target is chosen once, in the constructor.
 */
using System.Diagnostics;
using TipificadorPDF.Core.Configuration;
using TipificadorPDF.Updates;

namespace TipificadorPDF.Ui;

/// <summary>
/// Aviso de versión nueva: descargar (portable o instalador), omitir esta versión o cerrar.
/// </summary>
internal sealed class UpdateAvailableForm : Form
{
    /// <summary>
    /// Set only by the skip button; the caller decides what to remember.
    /// </summary>
    public bool SkipThisVersion { get; private set; }

    internal string DownloadUrl { get; }

    public UpdateAvailableForm(UpdateCheckResult result)
    {
        AppTheme.StyleDialog(this);
        Text = "Actualización disponible";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        Width = 500;
        Height = 250;

        var release = result.Release;
        // Portable installs get the portable URL when it is non-blank; otherwise the setup URL is
        // used, or an empty string when there is no release.
        DownloadUrl = SettingsStore.IsPortable && !string.IsNullOrWhiteSpace(release?.PortableUrl)
            ? release!.PortableUrl!
            : release?.SetupUrl ?? string.Empty;

        var title = new Label
        {
            Text = "Hay una nueva versión de TipiDV",
            Dock = DockStyle.Top,
            Height = 34,
            Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold),
            ForeColor = AppTheme.PrimaryDark
        };

        // A missing publish date shows "—"; a present date is converted to local time before
        // formatting.
        var details = new Label
        {
            Text = $"Versión instalada: {result.CurrentVersion}\n" +
                   $"Versión nueva: {release?.Version}\n" +
                   $"Publicada: {release?.PublishedAt?.ToLocalTime().ToString("dd/MM/yyyy") ?? "—"}",
            Dock = DockStyle.Fill
        };
        AppTheme.StyleLabel(details);

        var download = new Button { Text = "Descargar" };
        var skip = new Button { Text = "Omitir esta versión" };
        var close = new Button { Text = "Cerrar", DialogResult = DialogResult.Cancel };
        AppTheme.StyleButton(download, AppTheme.ButtonStyle.Accent);
        AppTheme.StyleButton(skip, AppTheme.ButtonStyle.Secondary);
        AppTheme.StyleButton(close, AppTheme.ButtonStyle.Ghost);
        download.Click += (_, _) => OpenDownload();
        skip.Click += (_, _) =>
        {
            SkipThisVersion = true;
            // A DialogResult other than None closes the modal form.
            DialogResult = DialogResult.Ignore;
        };

        // The right-to-left flow puts Descargar at the far right, then the skip button, then the
        // close button.
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 52,
            Padding = new Padding(0, 10, 0, 0)
        };
        buttons.Controls.Add(download);
        buttons.Controls.Add(skip);
        buttons.Controls.Add(close);

        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(22, 18, 22, 12) };
        content.Controls.Add(details);
        content.Controls.Add(buttons);
        content.Controls.Add(title);
        Controls.Add(content);

        // Enter starts the download and Esc closes the dialog.
        AcceptButton = download;
        CancelButton = close;
    }

    private void OpenDownload()
    {
        try
        {
            // Shell execution opens the URL with the system's default handler.
            Process.Start(new ProcessStartInfo { FileName = DownloadUrl, UseShellExecute = true });
            // The dialog closes only after the launch succeeded.
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex)
        {
            // A failure keeps the dialog open and shows the URL so it can be opened by hand.
            MessageBox.Show(this, $"No se pudo abrir la descarga: {ex.Message}\n\n{DownloadUrl}", "Actualización",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
