/*
 * A progress dialog for long tasks that shows a title, a percentage, a bar and a status message. A
 * 400 ms timer animates trailing dots on the title until the form is disposed. Report can be
 * called from any thread; calls from a background thread are queued to the UI thread without
 * waiting.
 */
namespace TipificadorPDF.Ui;

/// <summary>
/// Formulario modal bloqueante para tareas largas (escaneo, renderizado, guardado).
/// </summary>
internal sealed class ProgressForm : Form
{
    private readonly ProgressBar _progressBar;
    private readonly Label _titleLabel;
    private readonly Label _message;
    private readonly Label _percentLabel;
    private readonly System.Windows.Forms.Timer _pulseTimer;
    private readonly string _baseTitle;
    private int _pulseStep;

    public ProgressForm(string title, string? subtitle = null)
    {
        AppTheme.StyleDialog(this);
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        // With the control box hidden, the user has no way to close the dialog, so whoever shows
        // it must close it when the task ends.
        ControlBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Width = 540;
        Height = 210;
        TopMost = true;
        _baseTitle = title;

        _titleLabel = new Label
        {
            Text = title,
            Dock = DockStyle.Top,
            Height = 28,
            Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold),
            ForeColor = AppTheme.TextPrimary
        };

        _percentLabel = new Label
        {
            Text = "0%",
            Dock = DockStyle.Top,
            Height = 24,
            TextAlign = ContentAlignment.MiddleRight,
            ForeColor = AppTheme.PrimaryDark,
            Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold)
        };

        _progressBar = new ProgressBar
        {
            Dock = DockStyle.Top,
            Height = 18,
            Style = ProgressBarStyle.Continuous,
            ForeColor = AppTheme.Primary
        };

        _message = new Label
        {
            Text = subtitle ?? "Por favor espere...",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.TopCenter,
            ForeColor = AppTheme.TextMuted,
            Padding = new Padding(8, 12, 8, 0)
        };

        var progressPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 22,
            Padding = new Padding(0, 4, 0, 0)
        };
        progressPanel.Controls.Add(_progressBar);

        var content = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(20, 16, 20, 16)
        };
        // Docking is applied to the last added control first, so the title sits at the very top,
        // then the percentage, then the bar, and the message fills the remaining space.
        content.Controls.Add(_message);
        content.Controls.Add(progressPanel);
        content.Controls.Add(_percentLabel);
        content.Controls.Add(_titleLabel);

        Controls.Add(content);

        _pulseTimer = new System.Windows.Forms.Timer { Interval = 400 };
        _pulseTimer.Tick += (_, _) =>
        {
            // The step cycles 0, 1, 2, 3, so the title shows zero to three dots; for example,
            // after five ticks the step is 1 and the title reads "Title.".
            _pulseStep = (_pulseStep + 1) % 4;
            _titleLabel.Text = _baseTitle + new string('.', _pulseStep);
        };
        _pulseTimer.Start();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Stopping the timer here keeps ticks from writing to labels that are being disposed.
            _pulseTimer.Stop();
            _pulseTimer.Dispose();
        }

        base.Dispose(disposing);
    }

    public void Report(int current, int total, string message)
    {
        if (InvokeRequired)
        {
            // BeginInvoke queues the call and returns at once, so a worker reporting progress is
            // not blocked while the UI thread repaints.
            BeginInvoke(new Action(() => Report(current, total, message)));
            return;
        }

        _message.Text = message;
        // A total of zero or less becomes 1, so the division below never divides by zero; for
        // example, current 0 and total 0 give maximum 1, value 0 and "0%".
        var max = Math.Max(total, 1);
        // Maximum is set before Value so the new value is checked against the new range.
        _progressBar.Maximum = max;
        _progressBar.Value = Math.Min(current, max);
        // For example, current 3 and total 8 give 37.5, which Math.Round turns into "38%".
        var pct = (int)Math.Round(100.0 * current / max);
        _percentLabel.Text = $"{pct}%";
    }
}
