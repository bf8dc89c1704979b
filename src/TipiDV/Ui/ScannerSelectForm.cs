/*
 * Lets the user pick a scanner, a paper source (glass or feeder) and whether the driver's own
 * dialog appears, then turns those choices into NAPS2 scan options. The device list is loaded
 * asynchronously from ScannerService when the form is first shown and again on each refresh, and a
 * device key passed to the constructor is used to preselect the matching scanner. Clicking Scan
 * closes the form with OK only when a device is selected, and the caller then reads
 * BuildScanOptions, which relies on that selection.
 */
using TipificadorPDF.Scanning;

namespace TipificadorPDF.Ui;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class ScannerSelectForm : Form
{
    /// <summary>
    /// Null when nothing is selected, for example while the list is empty or still loading.
    /// </summary>
    public NAPS2.Scan.ScanDevice? SelectedDevice => (_devices.SelectedItem as ScanDeviceRow)?.Device;

    /// <summary>
    /// DropDownList stops the user from typing, so only listed devices can be chosen.
    /// </summary>
    private readonly ComboBox _devices = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        IntegralHeight = false
    };

    /// <summary>
    /// Both radio buttons share one panel, so they are mutually exclusive, and the glass is the
    /// default.
    /// </summary>
    private readonly RadioButton _flatbed = new() { Text = "Cristal (una hoja)", AutoSize = true, Checked = true };
    private readonly RadioButton _feeder = new() { Text = "Alimentador automático (varias hojas)", AutoSize = true };

    private readonly CheckBox _nativeUi = new()
    {
        Text = "Mostrar diálogo del escáner (recomendado la primera vez)",
        AutoSize = true,
        Checked = true
    };

    private readonly Button _refresh = new() { Text = "Actualizar lista", Width = 140, Height = 34 };
    private readonly Label _status = new() { AutoSize = true, MaximumSize = new Size(500, 0) };
    private readonly Button _scan = new() { Text = "Escanear", Width = 120, Height = 36 };
    private readonly Button _cancel = new() { Text = "Cancelar", Width = 120, Height = 36 };

    private readonly ScannerService _scannerService;
    /// <summary>
    /// Holds the most recent result from the service, which is what FindDevice searches; it stays
    /// empty until the first load succeeds.
    /// </summary>
    private IReadOnlyList<NAPS2.Scan.ScanDevice> _deviceList = Array.Empty<NAPS2.Scan.ScanDevice>();

    public ScannerSelectForm(ScannerService scannerService, string? lastDeviceKey)
    {
        _scannerService = scannerService;
        AppTheme.StyleDialog(this);
        // The combo's Tag holds the preferred device key until LoadDevicesAsync reads it to
        // preselect a device.
        _devices.Tag = lastDeviceKey;

        Text = "Escanear documento";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        Width = 560;
        Height = 360;

        var hint = new Label
        {
            Text = "Seleccione el escáner instalado en este equipo (WIA o TWAIN).",
            AutoSize = true,
            MaximumSize = new Size(500, 0)
        };
        AppTheme.StyleLabel(hint, muted: true);

        var labelDevices = new Label { Text = "Escáner", AutoSize = true, Margin = new Padding(0, 12, 0, 4) };
        AppTheme.StyleLabel(labelDevices, false, true);

        _devices.Height = 30;
        _devices.Dock = DockStyle.Top;
        AppTheme.StyleButton(_refresh, AppTheme.ButtonStyle.Secondary);
        // Each refresh repeats the whole load; errors are caught inside LoadDevicesAsync and shown
        // in the status label.
        _refresh.Click += async (_, _) => await LoadDevicesAsync();
        AppTheme.StyleLabel(_status, muted: true);
        _status.ForeColor = AppTheme.TextMuted;

        var labelFeed = new Label { Text = "Origen del papel", AutoSize = true, Margin = new Padding(0, 14, 0, 4) };
        AppTheme.StyleLabel(labelFeed, false, true);
        var paperPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 8) };
        paperPanel.Controls.Add(_flatbed);
        paperPanel.Controls.Add(_feeder);

        AppTheme.StyleCheckBox(_nativeUi);
        AppTheme.StyleButton(_scan, AppTheme.ButtonStyle.Accent);
        AppTheme.StyleButton(_cancel, AppTheme.ButtonStyle.Secondary);

        _scan.Click += (_, _) => OnScanClick();
        // Cancel closes the form through its DialogResult, and CancelButton also maps Escape to
        // it.
        _cancel.DialogResult = DialogResult.Cancel;

        var buttonPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 52,
            Padding = new Padding(0, 10, 0, 0)
        };
        buttonPanel.Controls.Add(_scan);
        buttonPanel.Controls.Add(_cancel);

        var mainPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 8,
            Padding = new Padding(0, 0, 0, 8)
        };
        mainPanel.Controls.Add(hint, 0, 0);
        mainPanel.Controls.Add(labelDevices, 0, 1);
        mainPanel.Controls.Add(_devices, 0, 2);
        mainPanel.Controls.Add(_refresh, 0, 3);
        mainPanel.Controls.Add(_status, 0, 4);
        mainPanel.Controls.Add(labelFeed, 0, 5);
        mainPanel.Controls.Add(paperPanel, 0, 6);
        mainPanel.Controls.Add(_nativeUi, 0, 7);

        Controls.Add(buttonPanel);
        Controls.Add(mainPanel);
        // Scan has no DialogResult of its own, so Enter goes through OnScanClick and its device
        // check.
        AcceptButton = _scan;
        CancelButton = _cancel;

        // Loading starts once the form is visible, so the status text can be seen while the search
        // runs.
        Shown += async (_, _) => await LoadDevicesAsync();
    }

    /// <summary>
    /// Fixed settings: 300 dpi colour on Letter-size paper, with quality 85 rather than maximum
    /// quality. dialogParent is the window handle the driver's own dialog is attached to.
    /// </summary>
    public NAPS2.Scan.ScanOptions BuildScanOptions(IntPtr dialogParent)
    {
        return new NAPS2.Scan.ScanOptions
        {
            Device = SelectedDevice!,
            Dpi = 300,
            BitDepth = NAPS2.Images.BitDepth.Color,
            PaperSource = _feeder.Checked ? NAPS2.Scan.PaperSource.Feeder : NAPS2.Scan.PaperSource.Flatbed,
            UseNativeUI = _nativeUi.Checked,
            DialogParent = dialogParent,
            PageSize = NAPS2.Images.PageSize.Letter,
            MaxQuality = false,
            Quality = 85
        };
    }

    private void OnScanClick()
    {
        if (SelectedDevice is null)
        {
            MessageBox.Show(this, "Seleccione un escáner de la lista.", "Escanear", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        DialogResult = DialogResult.OK;
        Close();
    }

    private async Task LoadDevicesAsync()
    {
        // These controls stay disabled during the search so a second refresh cannot overlap it and
        // Scan cannot be used against a list that is being replaced.
        _refresh.Enabled = false;
        _scan.Enabled = false;
        _devices.Enabled = false;
        _status.Text = "Buscando escáneres instalados…";
        _status.ForeColor = AppTheme.TextMuted;

        try
        {
            _deviceList = await _scannerService.GetDevicesAsync();
            // The old items are cleared only after the await succeeds; if the service throws, the
            // previous list stays in place.
            _devices.Items.Clear();

            foreach (var device in _deviceList)
            {
                _devices.Items.Add(new ScanDeviceRow(device));
            }

            if (_devices.Items.Count == 0)
            {
                _status.Text = "No se encontraron escáneres. Verifique el driver WIA/TWAIN y que el equipo esté encendido.";
                _status.ForeColor = AppTheme.WarningBorder;
                // This return still runs the finally block, which re-enables Refresh and leaves
                // Scan disabled because the list is empty.
                return;
            }

            _status.Text = $"{_devices.Items.Count} escáner(es) disponible(s).";
            _status.ForeColor = AppTheme.TextMuted;

            var preferredKey = _devices.Tag as string;
            // The preferred device is looked up in the fetched list, and then the row holding that
            // same device object is selected.
            var preferred = _scannerService.FindDevice(_deviceList, preferredKey);
            if (preferred is not null)
            {
                for (var i = 0; i < _devices.Items.Count; i++)
                {
                    if (_devices.Items[i] is ScanDeviceRow row && row.Device == preferred)
                    {
                        _devices.SelectedIndex = i;
                        break;
                    }
                }
            }

            // Clearing the items resets the index to -1, so when no preferred device matches, the
            // first scanner is chosen; for example, with three devices and an unknown key, index 0
            // is selected.
            if (_devices.SelectedIndex < 0)
            {
                _devices.SelectedIndex = 0;
            }
        }
        catch (Exception ex)
        {
            _status.Text = "Error al listar escáneres: " + ex.Message;
            _status.ForeColor = AppTheme.WarningBorder;
        }
        finally
        {
            _refresh.Enabled = true;
            // Scan is enabled only when at least one device is listed, whether the load succeeded
            // or failed.
            _scan.Enabled = _devices.Items.Count > 0;
            _devices.Enabled = true;
        }
    }

    /// <summary>
    /// Wraps a device so the combo shows "Name (Driver)" while SelectedDevice can still unwrap the
    /// device itself.
    /// </summary>
    private sealed class ScanDeviceRow
    {
        public ScanDeviceRow(NAPS2.Scan.ScanDevice device) => Device = device;

        public NAPS2.Scan.ScanDevice Device { get; }

        public override string ToString() => $"{Device.Name} ({Device.Driver})";
    }
}
