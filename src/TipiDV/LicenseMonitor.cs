namespace TipificadorPDF;

/// <summary>
/// Mientras la ventana principal está abierta, vuelve a comprobar la licencia guardada cada N minutos
/// (la regla de <see cref="LicenseGate"/>); si ya no vale, lo avisa y cierra la ventana.
/// </summary>
internal sealed class LicenseMonitor
{
    private readonly LicenseGate _gate = new();
    private System.Windows.Forms.Timer? _timer;
    private Form? _form;

    public void Start(Form form, int minutes)
    {
        Stop();
        _form = form;
        // minutes must be positive, since the Timer rejects an Interval of zero. Example: 20
        // minutes gives 1,200,000 ms.
        _timer = new System.Windows.Forms.Timer { Interval = minutes * 60_000 };
        _timer.Tick += async (_, _) => await CheckAsync();
        _timer.Start();
    }

    public void Stop()
    {
        _timer?.Stop();
        _timer?.Dispose();
        _timer = null;
    }

    internal async Task CheckAsync()
    {
        // Stopped during the await so ticks cannot pile up while a slow validation is pending. It
        // restarts only on success.
        _timer?.Stop();
        if (await _gate.HasValidLicenseAsync())
        {
            _timer?.Start();
            return;
        }

        if (_form is null || _form.IsDisposed)
        {
            return;
        }

        // Stopped before the modal box so no tick fires while it is open.
        Stop();
        MessageBox.Show(_form, "La licencia de este equipo ya no es válida. TipiDV se cerrará.", "Licencia",
            MessageBoxButtons.OK, MessageBoxIcon.Warning);
        _form.Close();
    }
}
