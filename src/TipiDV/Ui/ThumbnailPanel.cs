/*
 * Owner-drawn, scrollable grid of page tiles ordered by LoadOrder. It keeps the page list, a cache
 * of decoded thumbnails keyed by page id, and a selection set plus a focused id. Mouse clicks are
 * hit-tested against the tile grid to update the selection and raise events; deletion and context
 * actions are only requested through events and are left to the subscriber. Callers replace the
 * pages with SetPages and must call RefreshPageImages for pages whose thumbnail or rotation
 * changed, because cached bitmaps are otherwise reused.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using TipificadorPDF.Core.Models;

namespace TipificadorPDF.Ui;

/// <summary>
/// Franja de páginas cargadas: una miniatura por página en orden de carga, con su número, su tipificación y ✕.
/// Clic: una página · Ctrl + clic: agrega o quita · Mayús + clic: rango desde la enfocada · clic derecho: opciones.
/// </summary>
internal sealed class ThumbnailPanel : Panel
{
    /// <summary>
    /// Tile geometry: 150x214 tiles on a 160 by 224 pixel stride, an image area 160 high and a
    /// delete circle 20 across.
    /// </summary>
    private const int TileWidth = 150;
    private const int TileHeight = 214;
    private const int TileGap = 10;
    private const int ImageHeight = 160;
    private const int DeleteSize = 20;

    private readonly List<PageItem> _pages = [];
    /// <summary>
    /// Bitmaps are decoded on first paint and owned by the panel; each removal path disposes them.
    /// </summary>
    private readonly Dictionary<Guid, Bitmap> _images = [];
    private readonly HashSet<Guid> _selected = [];
    private readonly Font _numberFont = new("Segoe UI", 8.25f);
    private readonly Font _typeFont = new("Segoe UI Semibold", 9f, FontStyle.Bold);
    private Dictionary<string, DocumentType> _types = [];
    /// <summary>
    /// Anchor for Shift ranges and the tile drawn with the thick border; null when nothing is
    /// focused.
    /// </summary>
    private Guid? _focusId;

    public event EventHandler<PageSelectionChangedEventArgs>? SelectionChanged;
    public event EventHandler<ThumbnailContextMenuEventArgs>? ContextMenuRequested;
    public event EventHandler<PagesDeleteRequestedEventArgs>? PagesDeleteRequested;

    public ThumbnailPanel()
    {
        AutoScroll = true;
        DoubleBuffered = true;
        ResizeRedraw = true;
        TabStop = true;
        SetStyle(ControlStyles.Selectable, true);
        BackColor = AppTheme.Background;
    }

    public void SetTypes(IEnumerable<DocumentType> types)
    {
        // Duplicate type ids make ToDictionary throw.
        _types = types.ToDictionary(t => t.Id);
        Invalidate();
    }

    /// <summary>Las páginas en su orden de carga; la selección queda en las que siguen, o en la enfocada.</summary>
    public void SetPages(IEnumerable<PageItem> pages, Guid? focusId)
    {
        // Does not raise SelectionChanged; the selection is adjusted silently.
        _pages.Clear();
        _pages.AddRange(pages.OrderBy(p => p.LoadOrder));
        var ids = _pages.Select(p => p.Id).ToHashSet();
        // Frees the bitmaps of pages that are gone, while the bitmaps of remaining pages stay
        // cached.
        RefreshPageImages(_images.Keys.Where(id => !ids.Contains(id)).ToList());
        _selected.RemoveWhere(id => !ids.Contains(id));
        // The requested focus is kept only if that page is still present; otherwise the selection
        // is emptied below.
        _focusId = focusId is { } focus && ids.Contains(focus) ? focus : null;
        if (_focusId is null)
        {
            _selected.Clear();
        }
        else if (!_selected.Contains(_focusId.Value))
        {
            // A focus outside the surviving selection collapses the selection to the focused page
            // alone.
            _selected.Clear();
            _selected.Add(_focusId.Value);
        }

        UpdateScrollSize();
        Invalidate();
    }

    public void UpdatePageLabels() => Invalidate();

    public void RefreshPageImages(IEnumerable<Guid> pageIds)
    {
        foreach (var id in pageIds)
        {
            // Ids without a cached bitmap are ignored; the next paint decodes a fresh bitmap.
            if (_images.TryGetValue(id, out var image))
            {
                image.Dispose();
                _images.Remove(id);
            }
        }

        Invalidate();
    }

    public void SelectSingle(Guid pageId)
    {
        // Unknown ids change nothing and raise no event.
        var index = _pages.FindIndex(p => p.Id == pageId);
        if (index < 0)
        {
            return;
        }

        _selected.Clear();
        _selected.Add(pageId);
        _focusId = pageId;
        EnsureVisible(index);
        Invalidate();
        RaiseSelectionChanged();
    }

    /// <summary>Posición de la miniatura en el área visible (descontando el desplazamiento).</summary>
    internal Rectangle TileBounds(int index) => new(
        TileGap + index % Columns * (TileWidth + TileGap) + AutoScrollPosition.X,
        TileGap + index / Columns * (TileHeight + TileGap) + AutoScrollPosition.Y,
        TileWidth,
        TileHeight);

    /// <summary>
    /// E.g. a client width of 500 gives (500-10)/160 = 3 columns, and a width below one tile still
    /// gives 1. With 3 columns, TileBounds places index 4 at x 170, y 234, before adding the scroll
    /// position, which is negative when scrolled down.
    /// </summary>
    private int Columns => Math.Max(1, (ClientSize.Width - TileGap) / (TileWidth + TileGap));

    /// <summary>
    /// Sits 4 pixels in from the tile's top-right corner.
    /// </summary>
    private static Rectangle DeleteBounds(Rectangle tile) =>
        new(tile.Right - DeleteSize - 4, tile.Top + 4, DeleteSize, DeleteSize);

    internal void HandleMouseDown(MouseEventArgs e, Keys modifiers)
    {
        // Searches from the last tile back and returns with no change when the point falls in a
        // gap.
        var index = _pages.Count - 1;
        while (index >= 0 && !TileBounds(index).Contains(e.Location))
        {
            index--;
        }

        if (index < 0)
        {
            return;
        }

        var page = _pages[index];
        if (e.Button == MouseButtons.Right)
        {
            // Right-clicking a selected tile keeps the whole selection in display order, while an
            // unselected tile becomes the only selection. Focus moves, but only
            // ContextMenuRequested is raised, not SelectionChanged.
            var pageIds = _selected.Contains(page.Id) ? OrderedSelection() : [page.Id];
            _selected.Clear();
            _selected.UnionWith(pageIds);
            _focusId = page.Id;
            Invalidate();
            ContextMenuRequested?.Invoke(this, new ThumbnailContextMenuEventArgs
            {
                ScreenLocation = PointToScreen(e.Location),
                PageIds = pageIds,
                FocusPageId = page.Id
            });
            return;
        }

        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        // The ✕ is checked before the selection logic, so clicking it leaves the selection
        // untouched.
        if (DeleteBounds(TileBounds(index)).Contains(e.Location))
        {
            PagesDeleteRequested?.Invoke(this, new PagesDeleteRequestedEventArgs { PageIds = [page.Id] });
            return;
        }

        var focusIndex = _pages.FindIndex(p => p.Id == _focusId);
        // Ctrl toggles the page. Adding a page focuses it. Removing the focused page moves focus
        // to the first remaining selected page, or leaves focus on the removed page when none
        // remain.
        if ((modifiers & Keys.Control) == Keys.Control)
        {
            if (!_selected.Remove(page.Id))
            {
                _selected.Add(page.Id);
                _focusId = page.Id;
            }
            else if (_focusId == page.Id)
            {
                _focusId = _selected.Count > 0 ? OrderedSelection()[0] : page.Id;
            }
        }
        else
        {
            _selected.Clear();
            // Shift extends from the focused index, e.g. focus at 2 and a click at 5 selects tiles
            // 2 to 5. Focus then moves to the clicked page, so a further Shift-click anchors
            // there. Without Shift or a valid focus, only the clicked page is selected.
            var anchor = (modifiers & Keys.Shift) == Keys.Shift && focusIndex >= 0 ? focusIndex : index;
            for (var i = Math.Min(anchor, index); i <= Math.Max(anchor, index); i++)
            {
                _selected.Add(_pages[i].Id);
            }

            _focusId = page.Id;
        }

        Invalidate();
        RaiseSelectionChanged();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Takes keyboard focus so that key events reach this panel.
        Focus();
        HandleMouseDown(e, ModifierKeys);
    }

    /// <summary>
    /// Arrow keys are delivered to the control as key input instead of moving focus to another
    /// control.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Left or Keys.Right or Keys.Up or Keys.Down || base.IsInputKey(keyData);

    protected override void OnResize(EventArgs eventargs)
    {
        base.OnResize(eventargs);
        // The column count depends on the width, so the scroll height must follow resizes.
        UpdateScrollSize();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        for (var i = 0; i < _pages.Count; i++)
        {
            var tile = TileBounds(i);
            // Only tiles in the repaint region are drawn, so thumbnails are decoded lazily as they
            // scroll into view.
            if (tile.IntersectsWith(e.ClipRectangle))
            {
                DrawTile(e.Graphics, _pages[i], i, tile);
            }
        }
    }

    private void DrawTile(Graphics graphics, PageItem page, int index, Rectangle tile)
    {
        var selected = _selected.Contains(page.Id);
        using (var back = new SolidBrush(selected ? AppTheme.ListSelected : AppTheme.Surface))
        {
            graphics.FillRectangle(back, tile);
        }

        // The focused tile gets a 3-pixel border even when it is not selected, drawn in the normal
        // border colour.
        var width = page.Id == _focusId ? 3f : selected ? 1.5f : 1f;
        using (var border = new Pen(selected ? AppTheme.ListSelectedBorder : AppTheme.Border, width))
        {
            graphics.DrawRectangle(border, tile.X, tile.Y, tile.Width - 1, tile.Height - 1);
        }

        var imageArea = new Rectangle(tile.X + 8, tile.Y + 8, tile.Width - 16, ImageHeight);
        if (GetImage(page) is { } image)
        {
            // Fits the image inside 134x160 while keeping its aspect ratio, e.g. a 600x800
            // thumbnail scales by 0.2 to 120x160 and is centred with 7 pixels on each side.
            var scale = Math.Min((float)imageArea.Width / image.Width, (float)imageArea.Height / image.Height);
            var size = new SizeF(image.Width * scale, image.Height * scale);
            graphics.DrawImage(
                image,
                imageArea.X + (imageArea.Width - size.Width) / 2f,
                imageArea.Y + (imageArea.Height - size.Height) / 2f,
                size.Width,
                size.Height);
        }

        var textTop = imageArea.Bottom + 4;
        TextRenderer.DrawText(graphics, $"Pág. {index + 1}", _numberFont,
            new Rectangle(tile.X + 8, textTop, tile.Width - 16, 16), AppTheme.TextMuted, TextFormatFlags.Left);

        // A type id missing from the loaded types is shown as untyped.
        var type = page.TypeId is null ? null : _types.GetValueOrDefault(page.TypeId);
        // The colour comes from the type's colour string and falls back to the primary text
        // colour.
        TextRenderer.DrawText(graphics, type?.Name ?? "Sin tipificar", _typeFont,
            new Rectangle(tile.X + 8, textTop + 16, tile.Width - 16, 20),
            type is null ? AppTheme.TextMuted : ColorParser.ParseOrDefault(type.Color, AppTheme.TextPrimary),
            TextFormatFlags.Left | TextFormatFlags.EndEllipsis);

        var delete = DeleteBounds(tile);
        using (var deleteBack = new SolidBrush(AppTheme.Surface))
        using (var deletePen = new Pen(AppTheme.TextMuted, 1.6f))
        {
            graphics.FillEllipse(deleteBack, delete);
            graphics.DrawEllipse(deletePen, delete);
            // The two diagonals are inset 6 pixels so the ✕ stays inside the 20-pixel circle.
            graphics.DrawLine(deletePen, delete.Left + 6, delete.Top + 6, delete.Right - 6, delete.Bottom - 6);
            graphics.DrawLine(deletePen, delete.Right - 6, delete.Top + 6, delete.Left + 6, delete.Bottom - 6);
        }
    }

    private Bitmap? GetImage(PageItem page)
    {
        if (_images.TryGetValue(page.Id, out var image))
        {
            return image;
        }

        // Without PNG data nothing is cached, so the page is checked again on each paint.
        if (page.ThumbnailPng is null)
        {
            return null;
        }

        // Rotation is applied once, at decode time; later rotation changes need RefreshPageImages.
        image = ImageHelpers.LoadRotated(page.ThumbnailPng, page.Rotation);
        _images[page.Id] = image;
        return image;
    }

    /// <summary>
    /// Returns display order, not click order.
    /// </summary>
    private List<Guid> OrderedSelection() => _pages.Where(p => _selected.Contains(p.Id)).Select(p => p.Id).ToList();

    private void RaiseSelectionChanged()
    {
        // No event is raised while nothing is focused.
        if (_focusId is { } focus)
        {
            SelectionChanged?.Invoke(this, new PageSelectionChangedEventArgs { SelectedIds = OrderedSelection(), FocusId = focus });
        }
    }

    private void UpdateScrollSize()
    {
        // Ceiling division, e.g. 7 pages in 3 columns gives 3 rows and a height of 10 + 3*224 =
        // 682; a width of 0 leaves horizontal scrolling off.
        var rows = (_pages.Count + Columns - 1) / Columns;
        AutoScrollMinSize = new Size(0, TileGap + rows * (TileHeight + TileGap));
    }

    private void EnsureVisible(int index)
    {
        var tile = TileBounds(index);
        if (tile.Top < 0 || tile.Bottom > ClientSize.Height)
        {
            // The tile's top minus the negative scroll position gives its content Y, and the
            // setter takes positive values, so the tile ends up TileGap below the top edge. E.g. a
            // third-row tile at content Y 458 scrolls to 448.
            AutoScrollPosition = new Point(0, tile.Top - AutoScrollPosition.Y - TileGap);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            foreach (var image in _images.Values)
            {
                image.Dispose();
            }

            _images.Clear();
            // The fonts and the cached bitmaps are owned by the panel.
            _numberFont.Dispose();
            _typeFont.Dispose();
        }

        base.Dispose(disposing);
    }
}
