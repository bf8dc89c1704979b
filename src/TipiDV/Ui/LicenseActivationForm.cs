/*
 * Modal dialog shown when the licence check fails. It collects a licence key and an email, passes
 * them to the LicenseGate it was given, and closes with OK only when activation succeeded, so the
 * caller can treat OK as licensed. A refusal or an exception leaves the dialog open with the
 * message in the status label. Cancel or Esc closes it without activating.
 */
using TipificadorPDF.Core.Licensing;

namespace TipificadorPDF.Ui;

/// <summary>
/// Pide la clave de licencia y el correo y activa este equipo; muestra el mensaje del servidor si la rechaza.
/// </summary>
internal sealed class LicenseActivationForm : Form
{
    private readonly LicenseGate _gate;
    private readonly TextBox _licenseKey = new();
    private readonly TextBox _email = new();
    /// <summary>
    /// Long server messages wrap at 440 pixels instead of widening the dialog.
    /// </summary>
    private readonly Label _status = new() { AutoSize = true, MaximumSize = new Size(440, 0) };
    private readonly Button _activate = new() { Text = "Activar" };

    public LicenseActivationForm(LicenseGate gate)
    {
        _gate = gate;
        AppTheme.StyleDialog(this);
        Text = "Activar licencia — TipiDV";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = false;
        MaximizeBox = false;
        Width = 520;
        Height = 380;

        var hint = new Label
        {
            Text = $"Este equipo no tiene una licencia válida. Adquiera su licencia en {LicenseConstants.ResolvePortalUrl()}",
            AutoSize = true,
            MaximumSize = new Size(460, 0),
            Margin = new Padding(0, 0, 0, 8)
        };
        AppTheme.StyleLabel(hint, muted: true);

        var keyLabel = new Label { Text = "Clave de licencia", AutoSize = true, Margin = new Padding(0, 8, 0, 4) };
        AppTheme.StyleLabel(keyLabel, field: true);
        var emailLabel = new Label { Text = "Correo electrónico", AutoSize = true, Margin = new Padding(0, 8, 0, 4) };
        AppTheme.StyleLabel(emailLabel, field: true);
        AppTheme.StyleLabel(_status, muted: true);

        // A single column with one row per element, from the hint in row 0 to the status in row 5.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1 };
        layout.Controls.Add(hint, 0, 0);
        layout.Controls.Add(keyLabel, 0, 1);
        layout.Controls.Add(AppTheme.WrapInput(_licenseKey), 0, 2);
        layout.Controls.Add(emailLabel, 0, 3);
        layout.Controls.Add(AppTheme.WrapInput(_email), 0, 4);
        layout.Controls.Add(_status, 0, 5);

        var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel };
        AppTheme.StyleButton(_activate, AppTheme.ButtonStyle.Accent);
        AppTheme.StyleButton(cancel, AppTheme.ButtonStyle.Secondary);
        // Errors from activation are caught inside ActivateAsync, so the lambda only awaits it.
        _activate.Click += async (_, _) => await ActivateAsync();

        // The right-to-left flow puts the first added button, Activar, at the far right with
        // Cancelar to its left.
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 52,
            Padding = new Padding(0, 10, 0, 0)
        };
        buttons.Controls.Add(_activate);
        buttons.Controls.Add(cancel);

        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(22, 18, 22, 12) };
        content.Controls.Add(layout);
        content.Controls.Add(buttons);
        Controls.Add(content);

        // Enter triggers activation and Esc cancels.
        AcceptButton = _activate;
        CancelButton = cancel;
    }

    private async Task ActivateAsync()
    {
        // Blank fields are rejected here without contacting the server.
        if (string.IsNullOrWhiteSpace(_licenseKey.Text) || string.IsNullOrWhiteSpace(_email.Text))
        {
            ShowStatus("Ingrese la clave de licencia y el correo electrónico.");
            return;
        }

        // The button stays disabled while the request runs, so repeated clicks or Enter presses
        // cannot start a second activation.
        _activate.Enabled = false;
        _status.ForeColor = AppTheme.TextMuted;
        _status.Text = "Activando licencia…";
        try
        {
            // The text is sent as typed; the gate trims the email before storing it but does not
            // trim the key.
            var refusal = await _gate.ActivateAsync(_licenseKey.Text, _email.Text);
            if (refusal is null)
            {
                // Setting DialogResult on a modal form closes it, so ShowDialog returns OK to the
                // caller.
                DialogResult = DialogResult.OK;
                return;
            }

            ShowStatus(refusal);
        }
        catch (Exception ex)
        {
            // Any failure, including one that is not a network failure, is reported as a
            // connection problem with the exception message.
            ShowStatus($"No se pudo conectar con el servidor de licencias: {ex.Message}");
        }
        finally
        {
            // This also runs after a success, while the form is already closing.
            _activate.Enabled = true;
        }
    }

    private void ShowStatus(string message)
    {
        // Messages use the dark primary colour so they stand out from the muted progress text.
        _status.ForeColor = AppTheme.PrimaryDark;
        _status.Text = message;
    }
}
