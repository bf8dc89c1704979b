/*
 * Main Windows Forms window that collects PDF pages from files or a scanner, lets the user give
 * each page a document type, rotate it or delete it, and then exports the typed pages into output
 * PDFs. Session pages live in _pages. _selectedPageIds and _focusPageId hold the selection, which
 * the thumbnail panel's SelectionChanged event writes and the type rows, context menu, rotate
 * buttons and keyboard read. Loading and scanning both go through IntegrateLoadedPagesAsync, which
 * appends pages, renders them and removes them again if rendering fails. AppSettings is loaded in
 * the constructor, changed by the dialogs, saved at several points and saved again on close.
 * SetBusy locks the toolbar, and its UseWaitCursor flag also blocks deleting and rotating.
 */
using System.Diagnostics;
using TipificadorPDF.Core.Configuration;
using TipificadorPDF.Core.Models;
using TipificadorPDF.Core.Services;
using TipificadorPDF.Scanning;
using TipificadorPDF.Ui;
using TipificadorPDF.Updates;

namespace TipificadorPDF;

/// <summary>
/// Owns both the whole UI tree and the session state, so every change to _pages must be followed by
/// the matching refresh calls (thumbnails, preview, counters, placeholder, hint) that the methods
/// below make by hand.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Reads and writes AppSettings; saves happen on scanner choice, export, update dismissal and
    /// form close.
    /// </summary>
    private readonly SettingsStore _settingsStore = new();
    private readonly PdfLoadService _loadService = new();
    private readonly PdfRenderService _renderService = new();
    private readonly PdfExportService _exportService = new();
    /// <summary>
    /// Disposed in OnFormClosed; the scanner select dialog and the scan loop both use this one
    /// instance.
    /// </summary>
    private readonly ScannerService _scannerService = new();

    /// <summary>
    /// Swapped for a new object when the settings dialog returns OK, otherwise changed in place;
    /// ActiveTypes always reads the current instance.
    /// </summary>
    private AppSettings _settings = new();
    /// <summary>
    /// List order is append order, not display order; anything that needs the visual sequence sorts
    /// by LoadOrder, as DeletePages and OnKeyDown do.
    /// </summary>
    private readonly List<PageItem> _pages = [];

    /// <summary>
    /// Holds one clickable row per active document type, rebuilt by ReloadTypeButtons; top-down
    /// with no wrapping so rows stack and the panel scrolls.
    /// </summary>
    private readonly FlowLayoutPanel _typeButtonsPanel = new()
    {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoScroll = true,
        Padding = new Padding(10, 12, 10, 12),
        BackColor = AppTheme.SurfaceRaised
    };
    /// <summary>
    /// Hosts the preview, the empty-state label and the zoom bar; UpdatePreviewPlaceholder decides
    /// which of them are visible.
    /// </summary>
    private readonly Panel _previewContainer = new()
    {
        Dock = DockStyle.Fill,
        Padding = new Padding(4)
    };
    private readonly ZoomablePreview _preview = new() { Dock = DockStyle.Fill };
    private readonly Label _previewPlaceholder = new()
    {
        Text = "Cargue PDF o escanee documentos para comenzar a tipificar",
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter,
        ForeColor = AppTheme.TextMuted,
        Font = new Font("Segoe UI", 11f)
    };
    /// <summary>
    /// Height and padding set here are overwritten in BuildZoomBar.
    /// </summary>
    private readonly Panel _zoomBar = new()
    {
        Dock = DockStyle.Bottom,
        Height = 42,
        BackColor = AppTheme.Surface,
        Padding = new Padding(8, 6, 8, 6)
    };
    private readonly Button _btnZoomOut = new() { Text = "−" };
    private readonly Button _btnZoomIn = new() { Text = "+" };
    private readonly Button _btnZoomFit = new() { Text = "Ajustar" };
    private readonly Label _zoomLabel = new()
    {
        Text = "100%",
        AutoSize = false,
        TextAlign = ContentAlignment.MiddleCenter,
        ForeColor = AppTheme.TextMuted,
        Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold)
    };
    /// <summary>
    /// Panel1 holds the sidebar and preview, Panel2 the thumbnail strip. Minimum sizes start at
    /// zero while the form has no real size and are raised to 200/120 in ApplyThumbnailStripHeight
    /// once it is shown.
    /// </summary>
    private readonly SplitContainer _workspaceSplit = new()
    {
        Dock = DockStyle.Fill,
        Orientation = Orientation.Horizontal,
        SplitterWidth = 7,
        BackColor = AppTheme.Border,
        Panel1MinSize = 0,
        Panel2MinSize = 0
    };
    private readonly Panel _centerPanel = new()
    {
        Dock = DockStyle.Fill,
        BackColor = AppTheme.Background
    };
    private readonly Panel _bottomPanel = new()
    {
        Dock = DockStyle.Fill,
        BackColor = AppTheme.Background
    };
    private readonly ThumbnailPanel _thumbnails = new() { Dock = DockStyle.Fill };
    private readonly Label _imageCountLabel = new()
    {
        AutoSize = false,
        Dock = DockStyle.Fill,
        Text = "0 páginas",
        TextAlign = ContentAlignment.MiddleCenter
    };
    /// <summary>
    /// Output split limit in MB; 0 means no splitting. Its value is copied to settings only when
    /// processing starts.
    /// </summary>
    private readonly NumericUpDown _splitSize = new()
    {
        Minimum = 0,
        Maximum = 10000,
        Value = 100,
        Width = 72,
        Height = 28
    };
    private readonly Button _btnLoad = new() { Text = "Cargar PDF" };
    private readonly Button _btnScan = new() { Text = "Escanear" };
    private readonly Button _btnProcess = new() { Text = "Procesar" };
    private readonly Button _btnSettings = new() { Text = "Configuración" };
    private readonly Button _btnNewSession = new() { Text = "Limpiar y empezar" };
    private readonly Button _btnHelp = new() { Text = "Ayuda" };
    private readonly Button _btnRotateLeft = new() { Text = "⟲ Girar" };
    private readonly Button _btnRotateRight = new() { Text = "Girar ⟳" };
    /// <summary>
    /// Page shown in the large preview; null when nothing is loaded or the last page was deleted.
    /// </summary>
    private Guid? _focusPageId;
    /// <summary>
    /// Pages that type assignment, clearing, rotation and deletion act on; may hold several ids at
    /// once.
    /// </summary>
    private readonly HashSet<Guid> _selectedPageIds = [];
    private readonly Label _selectionHintLabel = new()
    {
        AutoSize = true,
        ForeColor = AppTheme.TextMuted,
        Font = new Font("Segoe UI", 8.5f),
        Text = "Ctrl + clic: varias · Mayús + clic: rango · Clic derecho: opciones · R: girar"
    };
    private readonly ToolTip _typeToolTip = new();
    private readonly ToolTip _toolbarToolTip = new();
    private readonly LicenseMonitor _licenseMonitor = new();
    /// <summary>
    /// Stays false until the saved strip height has been applied, so SplitterMoved events raised
    /// during the first layout are not written back over the saved value.
    /// </summary>
    private bool _splitLayoutReady;

    /// <summary>
    /// Settings must be loaded before BuildLayout and ReloadTypeButtons, since the split box value
    /// and the type rows come from them.
    /// </summary>
    public MainForm()
    {
        Text = SettingsStore.IsPortable ? "CyreTix (portable)" : "CyreTix";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(1100, 760);
        Width = 1280;
        Height = 860;
        BackColor = AppTheme.Background;
        Font = new Font("Segoe UI", 9f);
        KeyPreview = true;

        _settings = _settingsStore.Load();
        // Negative stored values are clamped to 0, the control's minimum.
        _splitSize.Value = Math.Max(0, _settings.SplitMaxSizeMb);

        BuildLayout();
        WireEvents();
        ReloadTypeButtons();
        UpdateCounters();
        UpdatePreviewPlaceholder();

        // The strip height is applied on Shown rather than here because the split container only
        // has its final height once the window is on screen; the update check follows and never
        // blocks startup.
        Shown += async (_, _) =>
        {
            ApplyThumbnailStripHeight();
            await CheckForUpdatesAsync();
        };
        _licenseMonitor.Start(this, 20);
    }

    /// <summary>
    /// The strip height is copied into _settings first so the following Save stores it; services
    /// and tooltips are released after saving.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _licenseMonitor.Stop();
        PersistThumbnailStripHeight();
        _settingsStore.Save(_settings);
        _scannerService.Dispose();
        _typeToolTip.Dispose();
        _toolbarToolTip.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Shows the update dialog only when a release is reported and its trimmed version is not the
    /// one the user chose to skip (compared case-insensitively). An empty version is never treated
    /// as dismissed and is never stored. Any exception, including network failure, is swallowed.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            var result = await new UpdateCheckService().CheckAsync();
            if (!result.UpdateAvailable || result.Release is null)
                return;

            var latest = result.Release.Version.Trim();
            if (!string.IsNullOrEmpty(latest)
                && string.Equals(latest, _settings.DismissedUpdateVersion, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            using var dialog = new UpdateAvailableForm(result);
            dialog.ShowDialog(this);

            // The skip choice is saved at once, not only on close, so it survives even if the app
            // ends abnormally.
            if (dialog.SkipThisVersion && !string.IsNullOrEmpty(latest))
            {
                _settings.DismissedUpdateVersion = latest;
                _settingsStore.Save(_settings);
            }
        }
        catch
        {
            // Verificación silenciosa: no molestar si no hay red.
        }
    }

    /// <summary>
    /// Builds the toolbar, sidebar, preview area and thumbnail strip. Fill-docked controls are
    /// added before their edge-docked siblings throughout, because WinForms docks controls in
    /// reverse order of addition; that order lets toolbars, headers and bars take their edges first
    /// and the fill control take what remains.
    /// </summary>
    private void BuildLayout()
    {
        AppTheme.StyleButton(_btnLoad, AppTheme.ButtonStyle.Primary);
        AppTheme.StyleButton(_btnScan, AppTheme.ButtonStyle.Primary);
        AppTheme.StyleButton(_btnProcess, AppTheme.ButtonStyle.Accent);
        AppTheme.StyleButton(_btnSettings, AppTheme.ButtonStyle.Secondary);
        AppTheme.StyleButton(_btnNewSession, AppTheme.ButtonStyle.Ghost);
        AppTheme.StyleButton(_btnHelp, AppTheme.ButtonStyle.Ghost);

        // Toolbar paints its own one-pixel bottom border as a divider from the workspace.
        var toolbar = new Panel { Dock = DockStyle.Top, Height = 62, Padding = new Padding(16, 12, 16, 12), BackColor = AppTheme.Surface };
        toolbar.Paint += (_, e) =>
        {
            using var pen = new Pen(AppTheme.Border);
            e.Graphics.DrawLine(pen, 0, toolbar.Height - 1, toolbar.Width, toolbar.Height - 1);
        };

        // Frames the split size label, box and unit; children are placed by absolute location, and
        // the size is then fixed explicitly.
        var splitGroup = new Panel
        {
            AutoSize = true,
            BackColor = AppTheme.SurfaceRaised,
            Padding = new Padding(10, 6, 10, 6),
            Margin = new Padding(16, 2, 0, 0)
        };
        splitGroup.Paint += (_, e) =>
        {
            using var pen = new Pen(AppTheme.Border);
            e.Graphics.DrawRectangle(pen, 0, 0, splitGroup.Width - 1, splitGroup.Height - 1);
        };

        var splitLabel = new Label { Text = "Máx. MB por PDF", AutoSize = true, Location = new Point(10, 9) };
        AppTheme.StyleLabel(splitLabel, true, false);
        var splitUnit = new Label { Text = "MB", AutoSize = true };
        AppTheme.StyleLabel(splitUnit, true, false);
        _splitSize.BackColor = AppTheme.InputBg;
        _splitSize.ForeColor = AppTheme.TextPrimary;
        _splitSize.BorderStyle = BorderStyle.FixedSingle;
        _splitSize.Font = new Font("Segoe UI", 9.25f);
        _splitSize.Location = new Point(112, 5);
        splitUnit.Location = new Point(190, 9);

        splitGroup.Controls.AddRange([splitLabel, _splitSize, splitUnit]);
        splitGroup.Size = new Size(218, 36);
        // The tooltip on the group and the one on the numeric box explain the same 0 = no split
        // rule from two hover targets.
        _toolbarToolTip.SetToolTip(
            splitGroup,
            "Al procesar, divide cada PDF de salida si supera este tamaño.\nÚtil para correo o portales con límite de archivo.\n0 = un solo PDF por tipificación, sin dividir.");
        _toolbarToolTip.SetToolTip(
            _splitSize,
            "0 = sin dividir. Ej.: 100 genera FEV.pdf, FEV_2.pdf… si el archivo pesa más de 100 MB.");

        var toolbarLeft = new FlowLayoutPanel
        {
            Dock = DockStyle.Left,
            AutoSize = true,
            WrapContents = false
        };
        toolbarLeft.Controls.Add(_btnLoad);
        toolbarLeft.Controls.Add(_btnScan);
        toolbarLeft.Controls.Add(_btnSettings);
        toolbarLeft.Controls.Add(_btnNewSession);
        toolbarLeft.Controls.Add(splitGroup);

        var countBadge = new Panel
        {
            Width = 108,
            Height = 36,
            BackColor = AppTheme.PrimaryLight,
            Padding = new Padding(0),
            Margin = new Padding(0, 2, 12, 0)
        };
        countBadge.Paint += (_, e) =>
        {
            using var pen = new Pen(AppTheme.Primary, 1f);
            e.Graphics.DrawRectangle(pen, 0, 0, countBadge.Width - 1, countBadge.Height - 1);
        };
        _imageCountLabel.ForeColor = AppTheme.PrimaryDark;
        _imageCountLabel.Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
        countBadge.Controls.Add(_imageCountLabel);

        var toolbarRight = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false
        };
        // Right-to-left flow, so Process ends up at the far right and the page count badge
        // leftmost in this group.
        toolbarRight.Controls.Add(_btnProcess);
        toolbarRight.Controls.Add(_btnHelp);
        toolbarRight.Controls.Add(countBadge);

        // Right group added before the left one, so the left group is docked first.
        toolbar.Controls.Add(toolbarRight);
        toolbar.Controls.Add(toolbarLeft);

        var sidebar = new Panel { Dock = DockStyle.Left, Width = 300, BackColor = AppTheme.Sidebar };
        sidebar.Paint += (_, e) =>
        {
            using var pen = new Pen(AppTheme.Border);
            e.Graphics.DrawLine(pen, sidebar.Width - 1, 0, sidebar.Width - 1, sidebar.Height);
        };
        var sidebarHeader = new Label
        {
            Text = "Tipificaciones",
            Dock = DockStyle.Top,
            Height = 36,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(14, 0, 0, 0),
            Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold),
            ForeColor = AppTheme.TextMuted,
            BackColor = AppTheme.Sidebar
        };
        // Clicking either the banner panel or its label opens help; both are wired because the
        // label fills the panel and would otherwise absorb the clicks.
        var helpBanner = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 54,
            Padding = new Padding(12, 4, 8, 6),
            BackColor = AppTheme.Sidebar,
            Cursor = Cursors.Hand
        };
        var helpText = new Label
        {
            Text = $"Creado por\nIng. Talrefen Zenrino · {DateTime.Now.Year}\nCel. 3005550100",
            Dock = DockStyle.Fill,
            ForeColor = AppTheme.TextMuted,
            Font = new Font("Segoe UI", 7.5f),
            TextAlign = ContentAlignment.BottomLeft,
            Cursor = Cursors.Hand
        };
        helpBanner.Controls.Add(helpText);
        void OpenHelpFromBanner(object? _, EventArgs __) => ShowHelp();
        helpBanner.Click += OpenHelpFromBanner;
        helpText.Click += OpenHelpFromBanner;

        // Type list (fill) added before the banner (bottom) and header (top) so those two claim
        // their edges first.
        sidebar.Controls.Add(_typeButtonsPanel);
        sidebar.Controls.Add(helpBanner);
        sidebar.Controls.Add(sidebarHeader);

        BuildZoomBar();
        _previewContainer.Controls.Add(_preview);
        _previewContainer.Controls.Add(_previewPlaceholder);
        _previewContainer.Controls.Add(_zoomBar);
        _previewContainer.BackColor = AppTheme.PreviewBg;

        _centerPanel.Controls.Add(_previewContainer);
        _centerPanel.Controls.Add(sidebar);

        // Three columns: title and hint sized to content, drag hint filling the middle, rotate
        // buttons sized to content on the right.
        var selectionHeader = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 44,
            ColumnCount = 3,
            RowCount = 1,
            Padding = new Padding(12, 6, 12, 4),
            BackColor = AppTheme.Background
        };
        selectionHeader.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        selectionHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        selectionHeader.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        var headerTitleStack = new Panel { AutoSize = true, Margin = Padding.Empty };
        var selectionTitle = new Label
        {
            Text = "Páginas cargadas",
            AutoSize = true,
            Location = new Point(0, 0),
            ForeColor = AppTheme.TextMuted,
            Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold)
        };
        _selectionHintLabel.AutoSize = true;
        // Hint sits under the title inside the same auto-sized panel, giving a two-line header
        // cell.
        _selectionHintLabel.Location = new Point(0, 18);
        headerTitleStack.Controls.Add(selectionTitle);
        headerTitleStack.Controls.Add(_selectionHintLabel);

        var dragHint = new Label
        {
            Text = "Arrastre el borde superior para cambiar la altura",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = AppTheme.TextMuted,
            Font = new Font("Segoe UI", 8f)
        };

        // Both rotate buttons share the same style; they act on the current selection through
        // RotateSelected.
        foreach (var rotateBtn in new[] { _btnRotateLeft, _btnRotateRight })
        {
            AppTheme.StyleButton(rotateBtn, AppTheme.ButtonStyle.Secondary);
            rotateBtn.MinimumSize = new Size(0, 30);
            rotateBtn.Padding = new Padding(12, 0, 12, 0);
            rotateBtn.Margin = new Padding(6, 0, 0, 0);
            rotateBtn.Font = new Font("Segoe UI Semibold", 9.5f);
        }

        var rotatePanel = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = Padding.Empty,
            Anchor = AnchorStyles.Right
        };
        rotatePanel.Controls.Add(_btnRotateLeft);
        rotatePanel.Controls.Add(_btnRotateRight);

        selectionHeader.Controls.Add(headerTitleStack, 0, 0);
        selectionHeader.Controls.Add(dragHint, 1, 0);
        selectionHeader.Controls.Add(rotatePanel, 2, 0);

        _bottomPanel.Controls.Add(_thumbnails);
        _bottomPanel.Controls.Add(selectionHeader);

        _workspaceSplit.Panel1.Controls.Add(_centerPanel);
        _workspaceSplit.Panel2.Controls.Add(_bottomPanel);
        // Every splitter drag stores the new strip height in _settings;
        // PersistThumbnailStripHeight ignores moves made before layout is ready.
        _workspaceSplit.SplitterMoved += (_, _) => PersistThumbnailStripHeight();

        Controls.Add(_workspaceSplit);
        Controls.Add(toolbar);
    }

    /// <summary>
    /// Restores the saved thumbnail strip height within current limits. Example: split height 700,
    /// splitter 7, Panel1 minimum 200 gives maxDivider 493; a saved 300 gives distance 700 − 300 −
    /// 7 = 393, while a saved 50 is raised to 120 and gives distance 573. If the window is too
    /// short (maxDivider below 120) nothing is moved and layout is simply marked ready.
    /// </summary>
    private void ApplyThumbnailStripHeight()
    {
        if (_workspaceSplit.Height <= 0)
            return;

        _workspaceSplit.Panel1MinSize = 200;
        _workspaceSplit.Panel2MinSize = 120;

        var maxDivider = _workspaceSplit.Height - _workspaceSplit.Panel1MinSize - _workspaceSplit.SplitterWidth;
        var minStrip = _workspaceSplit.Panel2MinSize;
        if (maxDivider < minStrip)
        {
            _splitLayoutReady = true;
            return;
        }

        var desiredStrip = Math.Clamp(_settings.ThumbnailStripHeight, minStrip, maxDivider);
        var distance = _workspaceSplit.Height - desiredStrip - _workspaceSplit.SplitterWidth;
        distance = Math.Clamp(distance, _workspaceSplit.Panel1MinSize, _workspaceSplit.Height - minStrip - _workspaceSplit.SplitterWidth);

        try
        {
            // Only moves the splitter when it is off by more than one pixel, which avoids a
            // needless SplitterMoved for rounding differences.
            if (Math.Abs(_workspaceSplit.SplitterDistance - distance) > 1)
                _workspaceSplit.SplitterDistance = distance;
        }
        catch (InvalidOperationException)
        {
            // El layout puede no estar listo.
        }

        // Set last, so any SplitterMoved raised by the assignment above is ignored by
        // PersistThumbnailStripHeight.
        _splitLayoutReady = true;
    }

    /// <summary>
    /// Records Panel2's height, the value ApplyThumbnailStripHeight reads back on the next start.
    /// </summary>
    private void PersistThumbnailStripHeight()
    {
        if (!_splitLayoutReady || _workspaceSplit.Panel2.Height <= 0)
            return;

        _settings.ThumbnailStripHeight = _workspaceSplit.Panel2.Height;
    }

    /// <summary>
    /// Lays out the zoom controls: the hint label fills the bar, and the four-column button group
    /// is docked right (added after the hint, so docked first).
    /// </summary>
    private void BuildZoomBar()
    {
        _zoomBar.Height = 40;
        _zoomBar.Padding = new Padding(12, 5, 12, 5);

        AppTheme.StyleCompactButton(_btnZoomOut, AppTheme.ButtonStyle.Secondary, 34, 30);
        AppTheme.StyleCompactButton(_btnZoomIn, AppTheme.ButtonStyle.Secondary, 34, 30);
        AppTheme.StyleCompactButton(_btnZoomFit, AppTheme.ButtonStyle.Secondary, 76, 30);
        _btnZoomOut.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
        _btnZoomIn.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
        _btnZoomFit.Margin = Padding.Empty;
        _zoomLabel.Width = 52;
        _zoomLabel.Height = 30;
        _zoomLabel.Margin = new Padding(0, 0, 4, 0);

        var hint = new Label
        {
            Text = "Rueda del mouse para acercar · arrastrar para mover · doble clic para ajustar",
            AutoSize = true,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = AppTheme.TextMuted,
            Font = new Font("Segoe UI", 8f)
        };
        var zoomGroup = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 4,
            RowCount = 1,
            Margin = Padding.Empty,
            Dock = DockStyle.Right
        };
        zoomGroup.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        zoomGroup.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        zoomGroup.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        zoomGroup.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        zoomGroup.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        zoomGroup.Controls.Add(_btnZoomOut, 0, 0);
        zoomGroup.Controls.Add(_zoomLabel, 1, 0);
        zoomGroup.Controls.Add(_btnZoomIn, 2, 0);
        zoomGroup.Controls.Add(_btnZoomFit, 3, 0);

        _zoomBar.Paint += (_, e) =>
        {
            using var pen = new Pen(AppTheme.Border);
            e.Graphics.DrawLine(pen, 0, 0, _zoomBar.Width, 0);
        };

        _zoomBar.Controls.Add(hint);
        _zoomBar.Controls.Add(zoomGroup);
    }

    /// <summary>
    /// Async click handlers await their tasks so exceptions surface through each method's own
    /// try/catch; zoom buttons talk to the preview directly, and ZoomChanged keeps the percent
    /// label in sync.
    /// </summary>
    private void WireEvents()
    {
        _btnLoad.Click += async (_, _) => await LoadPdfsAsync();
        _btnScan.Click += async (_, _) => await ScanAsync();
        _btnProcess.Click += async (_, _) => await ProcessAsync();
        _btnSettings.Click += (_, _) => OpenSettings();
        _btnNewSession.Click += (_, _) => ClearSession();
        _btnHelp.Click += (_, _) => ShowHelp();
        _btnZoomIn.Click += (_, _) => _preview.ZoomIn();
        _btnZoomOut.Click += (_, _) => _preview.ZoomOut();
        _btnZoomFit.Click += (_, _) => _preview.ResetView();
        _btnRotateLeft.Click += (_, _) => RotateSelected(-90);
        _btnRotateRight.Click += (_, _) => RotateSelected(90);
        _preview.ZoomChanged += (_, _) => UpdateZoomLabel();

        _thumbnails.SelectionChanged += (_, e) => OnThumbnailSelectionChanged(e);
        _thumbnails.PagesDeleteRequested += (_, e) => DeletePages(e.PageIds);
        _thumbnails.ContextMenuRequested += (_, e) => ShowThumbnailContextMenu(e);
        KeyDown += OnKeyDown;
    }

    /// <summary>
    /// Builds a one-off context menu for the thumbnails the panel reports. The selection is
    /// replaced with those ids first, because the type, clear and rotate items act on
    /// _selectedPageIds; the delete item uses e.PageIds directly. Nothing is shown when the list is
    /// empty.
    /// </summary>
    private void ShowThumbnailContextMenu(ThumbnailContextMenuEventArgs e)
    {
        if (e.PageIds.Count == 0)
            return;

        _focusPageId = e.FocusPageId;
        _selectedPageIds.Clear();
        foreach (var id in e.PageIds)
            _selectedPageIds.Add(id);

        var menu = new ContextMenuStrip();
        // Disposal is posted with BeginInvoke, so it runs after the Closed handler returns instead
        // of inside it.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        menu.Font = Font;

        var typeMenu = new ToolStripMenuItem("Tipificar como");
        foreach (var type in ActiveTypes())
        {
            var item = new ToolStripMenuItem(type.Name)
            {
                ForeColor = ColorParser.ParseOrDefault(type.Color, Color.Gray)
            };
            // Copied into a local per iteration so each item's Click handler assigns its own type.
            var typeId = type.Id;
            item.Click += (_, _) => AssignType(typeId);
            typeMenu.DropDownItems.Add(item);
        }

        // The "classify as" submenu is left out entirely when no type is active.
        if (typeMenu.DropDownItems.Count > 0)
            menu.Items.Add(typeMenu);

        var clearType = new ToolStripMenuItem("Quitar tipificación");
        clearType.Click += (_, _) => ClearTypeForSelected();
        menu.Items.Add(clearType);

        menu.Items.Add(new ToolStripSeparator());

        var rotateLeft = new ToolStripMenuItem("Girar ⟲ (90° izquierda)");
        rotateLeft.Click += (_, _) => RotateSelected(-90);
        menu.Items.Add(rotateLeft);

        var rotateRight = new ToolStripMenuItem("Girar ⟳ (90° derecha)");
        rotateRight.Click += (_, _) => RotateSelected(90);
        menu.Items.Add(rotateRight);

        menu.Items.Add(new ToolStripSeparator());

        var deleteItem = new ToolStripMenuItem(e.PageIds.Count == 1 ? "Eliminar página" : $"Eliminar {e.PageIds.Count} páginas");
        deleteItem.Click += (_, _) => DeletePages(e.PageIds);
        menu.Items.Add(deleteItem);

        menu.Show(e.ScreenLocation);
    }

    /// <summary>
    /// Sets TypeId to null on every selected page still in the session, then redraws thumbnail
    /// labels.
    /// </summary>
    private void ClearTypeForSelected()
    {
        if (_selectedPageIds.Count == 0)
            return;

        foreach (var pageId in _selectedPageIds)
        {
            var page = _pages.FirstOrDefault(p => p.Id == pageId);
            if (page is not null)
                page.TypeId = null;
        }

        _thumbnails.UpdatePageLabels();
    }

    private void UpdateZoomLabel()
    {
        _zoomLabel.Text = $"{_preview.ZoomPercent}%";
    }

    private void ShowHelp()
    {
        using var helpDialog = new HelpForm();
        helpDialog.ShowDialog(this);
    }

    /// <summary>
    /// The dialog edits a clone, so cancelling leaves _settings untouched; on OK the result
    /// replaces it and the split box, type rows and thumbnails are rebuilt from it.
    /// </summary>
    private void OpenSettings()
    {
        using var dialog = new SettingsForm(_settings.Clone(), _settingsStore);
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        _settings = dialog.ResultSettings;
        _splitSize.Value = Math.Max(0, _settings.SplitMaxSizeMb);
        ReloadTypeButtons();
        _thumbnails.SetTypes(ActiveTypes());
        RefreshThumbnails();
    }

    /// <summary>
    /// Does nothing on an empty session and asks for confirmation otherwise; clears pages, focus,
    /// selection and preview together so no id points at a removed page.
    /// </summary>
    private void ClearSession()
    {
        if (_pages.Count == 0)
            return;

        if (MessageBox.Show(
                this,
                "¿Desea limpiar todas las páginas cargadas y empezar de cero?",
                "Limpiar y empezar",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        _pages.Clear();
        _focusPageId = null;
        _selectedPageIds.Clear();
        _preview.SetImage(null);
        RefreshThumbnails();
        UpdateCounters();
        UpdatePreviewPlaceholder();
    }

    /// <summary>
    /// Reads the chosen files into pages, then renders and adds them. ToList forces the load inside
    /// the try, so read errors are reported here. Each early exit clears the busy state itself; the
    /// final step relies on finally.
    /// </summary>
    private async Task LoadPdfsAsync()
    {
        using var dialog = new OpenFileDialog
        {
            Filter = "Archivos PDF (*.pdf)|*.pdf",
            Multiselect = true,
            Title = "Seleccionar archivos PDF"
        };

        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.FileNames.Length == 0)
            return;

        SetBusy(true);

        List<PageItem> loaded;
        try
        {
            // NextLoadOrder is read once here as the starting order, so new pages sort after every
            // existing page.
            loaded = _loadService.LoadFiles(dialog.FileNames, NextLoadOrder).ToList();
        }
        catch (Exception ex)
        {
            SetBusy(false);
            MessageBox.Show(this, $"Error al leer los PDF: {ex.Message}", "Cargar PDF", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        if (loaded.Count == 0)
        {
            SetBusy(false);
            MessageBox.Show(this, "No se encontraron páginas en los archivos seleccionados.", "Cargar PDF", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            await IntegrateLoadedPagesAsync(loaded, "Cargando PDF", $"Extrayendo {loaded.Count} página(s)...", "Cargar PDF");
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Lets the user pick a scanner and adds each scanned page to the session as soon as it
    /// arrives. If scanning throws, every page added during this run is removed again and the views
    /// are refreshed before the error is shown.
    /// </summary>
    private async Task ScanAsync()
    {
        using var selectForm = new ScannerSelectForm(_scannerService, _settings.LastScannerDeviceKey);
        if (selectForm.ShowDialog(this) != DialogResult.OK || selectForm.SelectedDevice is null)
            return;

        var device = selectForm.SelectedDevice;
        // The device is remembered and saved before scanning starts, so the choice is kept even if
        // the scan fails.
        _settings.LastScannerDeviceKey = ScannerService.FormatDeviceKey(device);
        _settingsStore.Save(_settings);

        var scanOptions = selectForm.BuildScanOptions(Handle);
        var sessionPages = new List<PageItem>();
        SetBusy(true);

        try
        {
            await foreach (var path in _scannerService.ScanToTempPdfPathsAsync(device, scanOptions))
            {
                // Each temp PDF is loaded on its own; NextLoadOrder is read again on every pass,
                // since _pages has grown since the previous one.
                var loaded = _loadService.LoadFiles([path], NextLoadOrder).ToList();
                if (loaded.Count == 0)
                    continue;

                sessionPages.AddRange(loaded);
                await IntegrateLoadedPagesAsync(
                    loaded,
                    "Escanear",
                    $"Digitalizando página {sessionPages.Count}…",
                    "Escanear");
            }

            if (sessionPages.Count == 0)
            {
                MessageBox.Show(this, "No se digitalizó ninguna página. Verifique el escáner y vuelva a intentar.", "Escanear", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch (Exception ex)
        {
            // Pages already merged into _pages by earlier passes are taken out; a focus id left
            // pointing at one of them makes UpdatePreviewFromFocus show nothing.
            foreach (var page in sessionPages)
                _pages.Remove(page);

            RefreshThumbnails();
            UpdatePreviewFromFocus();
            UpdateCounters();
            UpdatePreviewPlaceholder();
            UpdateSelectionHint();
            MessageBox.Show(this, $"Error al escanear: {ex.Message}", "Escanear", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Appends a batch of loaded pages, renders it under a progress window and refreshes the views.
    /// If no page has focus, or the focused page is gone, focus and selection move to the batch's
    /// first page. If rendering throws, the batch is removed and focus is cleared if it was inside
    /// the batch.
    /// </summary>
    private async Task IntegrateLoadedPagesAsync(
        List<PageItem> loaded,
        string progressTitle,
        string progressMessage,
        string errorTitle)
    {
        if (loaded.Count == 0)
            return;

        // Pages go into _pages before rendering so the counter already includes them while the
        // progress window is open.
        _pages.AddRange(loaded);

        if (_focusPageId is null || _pages.All(p => p.Id != _focusPageId))
        {
            _focusPageId = loaded[0].Id;
            _selectedPageIds.Clear();
            _selectedPageIds.Add(_focusPageId.Value);
        }

        UpdateCounters();
        using var progress = new ProgressForm(progressTitle, progressMessage);
        try
        {
            progress.Show(this);
            // Created on the UI thread, so the progress callbacks run there and can update the
            // progress window.
            var reporter = new Progress<(int current, int total, string message)>(tuple =>
                progress.Report(tuple.current, tuple.total, tuple.message));

            await _renderService.RenderPagesAsync(loaded, reporter);
        }
        catch (Exception ex)
        {
            foreach (var page in loaded)
                _pages.Remove(page);

            if (loaded.Any(p => p.Id == _focusPageId))
            {
                _focusPageId = null;
                _selectedPageIds.Clear();
            }

            UpdateCounters();
            MessageBox.Show(this, $"Error al extraer imágenes: {ex.Message}", errorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        RefreshThumbnails();
        if (_focusPageId is not null)
            UpdatePreviewFromFocus();
        UpdateCounters();
        UpdatePreviewPlaceholder();
        UpdateSelectionHint();
    }

    /// <summary>
    /// Exports all pages after checking that every one is typed. For example, with 12 pages of
    /// which 3 are untyped, a warning about 3 pages is shown and nothing is exported. Export
    /// settings are saved before the export runs.
    /// </summary>
    private async Task ProcessAsync()
    {
        if (_pages.Count == 0)
        {
            MessageBox.Show(this, "No hay páginas cargadas para procesar.", "Procesar", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var notTyped = _pages.Where(p => !p.IsTyped).ToList();
        if (notTyped.Count > 0)
        {
            MessageBox.Show(this, $"Hay {notTyped.Count} página(s) sin tipificar. Clasifíquelas antes de procesar.", "Procesar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        using var exportDialog = new ExportDialogForm(_settings.LastInvoicePrefix, _settings.OutputBaseFolder);
        if (exportDialog.ShowDialog(this) != DialogResult.OK)
            return;

        _settings.LastInvoicePrefix = exportDialog.Prefix;
        _settings.OutputBaseFolder = exportDialog.OutputBaseFolder;
        // The split limit in the toolbar is saved with the other export choices, so it is kept
        // even if the export fails.
        _settings.SplitMaxSizeMb = (int)_splitSize.Value;
        _settingsStore.Save(_settings);

        SetBusy(true);
        using var progress = new ProgressForm("Procesando", "Generando archivos PDF tipificados...");
        try
        {
            progress.Show(this);
            var reporter = new Progress<(int current, int total, string message)>(tuple =>
                progress.Report(tuple.current, tuple.total, tuple.message));

            // Export runs on a thread pool thread so the window stays responsive; only active
            // types, in sort order, are passed.
            var result = await Task.Run(() => _exportService.Export(
                _pages,
                ActiveTypes().ToList(),
                exportDialog.OutputBaseFolder,
                exportDialog.Prefix,
                _settings.SplitMaxSizeMb,
                reporter));

            var open = MessageBox.Show(
                this,
                $"Se generaron {result.CreatedFiles.Count} archivo(s) en:\n{result.OutputFolder}\n\n¿Desea abrir la carpeta?",
                "Procesar",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);

            if (open == DialogResult.Yes)
            {
                // Shell execute opens the output folder in the system's default file browser.
                Process.Start(new ProcessStartInfo { FileName = result.OutputFolder, UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Error al procesar: {ex.Message}", "Procesar", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Toggles the toolbar and rotate buttons and the wait cursor; UseWaitCursor also serves as the
    /// busy flag that DeletePages and RotateSelected check.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _btnLoad.Enabled = !busy;
        _btnScan.Enabled = !busy;
        _btnProcess.Enabled = !busy;
        _btnSettings.Enabled = !busy;
        _btnNewSession.Enabled = !busy;
        _btnHelp.Enabled = !busy;
        _btnRotateLeft.Enabled = !busy;
        _btnRotateRight.Enabled = !busy;
        UseWaitCursor = busy;
    }

    /// <summary>
    /// Removes pages from the session after confirmation, ignoring ids that are not present and
    /// duplicates. Focus then moves to the page now at the position of the first removed page in
    /// LoadOrder. Example: A, B, C, D with B and C removed gives removedIndex 1; A and D remain, so
    /// D gets focus. Removing only D gives index 3, clamped to 2, so C gets focus.
    /// </summary>
    private void DeletePages(IReadOnlyList<Guid> pageIds)
    {
        if (pageIds.Count == 0 || _pages.Count == 0 || UseWaitCursor)
            return;

        var ids = pageIds.Where(id => _pages.Any(p => p.Id == id)).Distinct().ToList();
        if (ids.Count == 0)
            return;

        var confirmMessage = ids.Count == 1
            ? "¿Eliminar esta página de la sesión?\n\nNo se modifica el PDF original en disco."
            : $"¿Eliminar {ids.Count} páginas de la sesión?\n\nNo se modifica el PDF original en disco.";

        if (MessageBox.Show(
                this,
                confirmMessage,
                "Eliminar página",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        // The order is captured before removal, because the index must refer to the old sequence.
        var orderedBefore = _pages.OrderBy(p => p.LoadOrder).ToList();
        var removeSet = ids.ToHashSet();
        var removedIndex = orderedBefore.FindIndex(p => removeSet.Contains(p.Id));

        _pages.RemoveAll(p => removeSet.Contains(p.Id));
        foreach (var id in ids)
            _selectedPageIds.Remove(id);

        // An empty session clears focus, selection and preview; otherwise the selection shrinks to
        // the new focus page.
        if (_pages.Count == 0)
        {
            _focusPageId = null;
            _selectedPageIds.Clear();
            _preview.SetImage(null);
        }
        else
        {
            var ordered = _pages.OrderBy(p => p.LoadOrder).ToList();
            var nextIndex = removedIndex < 0 ? 0 : Math.Min(removedIndex, ordered.Count - 1);
            _focusPageId = ordered[nextIndex].Id;
            _selectedPageIds.Clear();
            _selectedPageIds.Add(_focusPageId.Value);
        }

        RefreshThumbnails();
        UpdatePreviewFromFocus();
        UpdateCounters();
        UpdatePreviewPlaceholder();
        UpdateSelectionHint();
    }

    /// <summary>
    /// Sets the type on every selected page still in the session; type rows and the context menu
    /// both end here.
    /// </summary>
    private void AssignType(string typeId)
    {
        if (_selectedPageIds.Count == 0)
            return;

        foreach (var pageId in _selectedPageIds)
        {
            var page = _pages.FirstOrDefault(p => p.Id == pageId);
            if (page is not null)
                page.TypeId = typeId;
        }

        _thumbnails.UpdatePageLabels();
    }

    /// <summary>
    /// Returns null when nothing has focus or the focused id no longer matches any page.
    /// </summary>
    private PageItem? GetFocusPage()
    {
        return _focusPageId is null ? null : _pages.FirstOrDefault(p => p.Id == _focusPageId);
    }

    /// <summary>
    /// Mirrors the thumbnail panel's selection into the form's own fields, then redraws the preview
    /// and the hint.
    /// </summary>
    private void OnThumbnailSelectionChanged(PageSelectionChangedEventArgs e)
    {
        _selectedPageIds.Clear();
        foreach (var id in e.SelectedIds)
            _selectedPageIds.Add(id);
        _focusPageId = e.FocusId;
        UpdatePreviewFromFocus();
        UpdateSelectionHint();
    }

    /// <summary>
    /// Only asks the panel to select; the form's selection fields are written solely by
    /// OnThumbnailSelectionChanged.
    /// </summary>
    private void SelectPage(Guid pageId)
    {
        _thumbnails.SelectSingle(pageId);
    }

    /// <summary>
    /// Shows the focused page's preview image turned by its Rotation, or clears the preview when
    /// there is no focus or no preview image.
    /// </summary>
    private void UpdatePreviewFromFocus()
    {
        var page = GetFocusPage();
        _preview.SetImage(page?.PreviewPng is null ? null : ImageHelpers.LoadRotated(page.PreviewPng, page.Rotation));
        UpdatePreviewPlaceholder();
    }

    /// <summary>
    /// Turns every selected page by delta degrees, then redraws only those thumbnails and the
    /// preview; does nothing while busy or with an empty selection.
    /// </summary>
    private void RotateSelected(int delta)
    {
        if (_selectedPageIds.Count == 0 || UseWaitCursor)
            return;

        foreach (var pageId in _selectedPageIds)
        {
            var page = _pages.FirstOrDefault(p => p.Id == pageId);
            if (page is null)
                continue;

            // Keeps Rotation within 0–359 for negative deltas too. Example: 0 − 90 = −90, −90 %
            // 360 = −90, + 360 = 270, % 360 = 270; and 270 + 90 = 360 gives 0.
            page.Rotation = ((page.Rotation + delta) % 360 + 360) % 360;
        }

        _thumbnails.RefreshPageImages(_selectedPageIds.ToList());
        UpdatePreviewFromFocus();
    }

    /// <summary>
    /// With more than one page selected the hint shows the count in the field color; otherwise, or
    /// with no pages, it shows the muted shortcut help.
    /// </summary>
    private void UpdateSelectionHint()
    {
        if (_pages.Count == 0)
        {
            _selectionHintLabel.ForeColor = AppTheme.TextMuted;
            _selectionHintLabel.Text = "Ctrl + clic: varias · Mayús + clic: rango · Clic derecho: opciones · R: girar";
            return;
        }

        if (_selectedPageIds.Count > 1)
        {
            _selectionHintLabel.Text = $"{_selectedPageIds.Count} seleccionadas — tipifique, gire (R), clic derecho o Supr";
            _selectionHintLabel.ForeColor = AppTheme.LabelField;
            return;
        }

        _selectionHintLabel.ForeColor = AppTheme.TextMuted;
        _selectionHintLabel.Text = "Ctrl + clic: varias · Mayús + clic: rango · Clic derecho: opciones · R: girar";
    }

    /// <summary>
    /// The preview, zoom bar and placeholder follow whether the preview holds an image; the zoom
    /// label is refreshed only when one is shown.
    /// </summary>
    private void UpdatePreviewPlaceholder()
    {
        var hasImage = _preview.HasImage;
        _previewPlaceholder.Visible = !hasImage;
        _preview.Visible = hasImage;
        _zoomBar.Visible = hasImage;
        if (!hasImage)
        {
            _previewPlaceholder.BringToFront();
            return;
        }

        UpdateZoomLabel();
    }

    /// <summary>
    /// Hands the active types to the panel before the pages, then rebuilds the strip with the
    /// current focus.
    /// </summary>
    private void RefreshThumbnails()
    {
        _thumbnails.SetTypes(ActiveTypes());
        _thumbnails.SetPages(_pages, _focusPageId);
        UpdateSelectionHint();
    }

    /// <summary>
    /// Singular for exactly one page, plural otherwise, including zero.
    /// </summary>
    private void UpdateCounters()
    {
        _imageCountLabel.Text = _pages.Count == 1 ? "1 página" : $"{_pages.Count} páginas";
    }

    /// <summary>
    /// One past the highest LoadOrder, or 0 when empty. Example: orders 0–4 give 5; if page 4 was
    /// deleted, the next load starts at 4 again, which still sorts after every remaining page.
    /// </summary>
    private int NextLoadOrder => _pages.Count == 0 ? 0 : _pages.Max(p => p.LoadOrder) + 1;

    /// <summary>
    /// Evaluated lazily on each call, so it always reflects the current _settings and its current
    /// order.
    /// </summary>
    private IEnumerable<DocumentType> ActiveTypes() =>
        _settings.DocumentTypes.Where(t => t.Active).OrderBy(t => t.SortOrder);

    /// <summary>
    /// Rebuilds the sidebar type rows. Old rows are copied to a list before disposing, since
    /// disposing removes them from the collection being walked, and tooltips from the old rows are
    /// removed too. Each row's click assigns its type to the selected pages.
    /// </summary>
    private void ReloadTypeButtons()
    {
        foreach (var oldRow in _typeButtonsPanel.Controls.Cast<Control>().ToList())
            oldRow.Dispose();
        _typeButtonsPanel.Controls.Clear();
        _typeToolTip.RemoveAll();

        foreach (var type in ActiveTypes())
        {
            // Types with a color that cannot be parsed fall back to dim gray for the accent bar
            // and hover text.
            var color = ColorParser.ParseOrDefault(type.Color, Color.DimGray);
            var row = new Panel
            {
                Width = 272,
                Height = 78,
                Margin = new Padding(0, 0, 0, 6),
                BackColor = AppTheme.Surface,
                Cursor = Cursors.Hand,
                Tag = type.Id
            };

            // Paints a 6-pixel color accent on the left edge plus a one-pixel border.
            row.Paint += (_, e) =>
            {
                using var accent = new SolidBrush(color);
                e.Graphics.FillRectangle(accent, 0, 0, 6, row.Height);
                using var pen = new Pen(AppTheme.Border);
                e.Graphics.DrawRectangle(pen, 0, 0, row.Width - 1, row.Height - 1);
            };

            var abbr = new Label
            {
                Text = type.Name,
                Dock = DockStyle.Top,
                Height = 24,
                Padding = new Padding(12, 5, 6, 0),
                ForeColor = AppTheme.TextPrimary,
                Font = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold),
                BackColor = Color.Transparent
            };

            var caption = new Label
            {
                Text = TypeCaptionHelper.WrapDescription(type.Description, 36, 3),
                Dock = DockStyle.Fill,
                Padding = new Padding(12, 0, 6, 5),
                ForeColor = AppTheme.TextMuted,
                Font = new Font("Segoe UI", 8.25f),
                BackColor = Color.Transparent
            };

            // This local function hides the method of the same name, so the call goes through
            // this.AssignType; it captures the current loop's type.
            void AssignType(object? _, EventArgs __) => this.AssignType(type.Id);
            row.Click += AssignType;
            abbr.Click += AssignType;
            caption.Click += AssignType;

            // Hover handlers are attached to both labels as well as the row, because moving the
            // pointer onto a child raises MouseLeave on the row; the child's MouseEnter then puts
            // the highlight back.
            void Hover(object? _, EventArgs __) { row.BackColor = AppTheme.ListHover; abbr.ForeColor = color; }
            void Leave(object? _, EventArgs __) { row.BackColor = AppTheme.Surface; abbr.ForeColor = AppTheme.TextPrimary; }
            row.MouseEnter += Hover; row.MouseLeave += Leave;
            abbr.MouseEnter += Hover; abbr.MouseLeave += Leave;
            caption.MouseEnter += Hover; caption.MouseLeave += Leave;

            if (!string.IsNullOrWhiteSpace(type.Description))
                _typeToolTip.SetToolTip(row, type.Description);

            // Caption (fill) is added before the name label (top) so the name takes the top strip
            // first.
            row.Controls.Add(caption);
            row.Controls.Add(abbr);
            _typeButtonsPanel.Controls.Add(row);
        }
    }

    /// <summary>
    /// Keyboard shortcuts for the thumbnail strip, received first because KeyPreview is on. Arrow
    /// keys move focus by LoadOrder and stop at either end; Delete removes the selection; R rotates
    /// the selection the same way as the right-rotate button, Shift+R the other way. Nothing is
    /// handled while the split size box has focus, so its own keys still work there.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (_pages.Count == 0 || _splitSize.ContainsFocus) return;
        var ordered = _pages.OrderBy(p => p.LoadOrder).ToList();
        var index = ordered.FindIndex(p => p.Id == _focusPageId);
        // A missing focus id counts as the first page, so Right then selects the second page.
        if (index < 0) index = 0;

        if (e.KeyCode is Keys.Right or Keys.Down)
        {
            index = Math.Min(index + 1, ordered.Count - 1);
            SelectPage(ordered[index].Id);
            e.Handled = true;
        }
        else if (e.KeyCode is Keys.Left or Keys.Up)
        {
            index = Math.Max(index - 1, 0);
            SelectPage(ordered[index].Id);
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Delete && _selectedPageIds.Count > 0)
        {
            // A copy of the selection is passed, since DeletePages changes _selectedPageIds while
            // it works.
            DeletePages([.. _selectedPageIds]);
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.R && _selectedPageIds.Count > 0)
        {
            RotateSelected(e.Shift ? -90 : 90);
            e.Handled = true;
        }
    }

}
