/*
 * Draws one image at a scale and a screen offset: the image's top-left is at _offset, and each
 * image pixel covers _zoom screen pixels. The wheel and the zoom methods rescale around an anchor
 * point, dragging moves the offset, and ResetView refits the image. While the view is fitted it
 * refits on every resize, and any zoom or drag ends that state. ZoomChanged is raised when a zoom
 * is applied or the view is reset, so callers can show ZoomPercent.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TipificadorPDF.Ui;

/// <summary>
/// Página enfocada en grande: rueda del mouse para acercar, arrastrar para mover, doble clic para ajustar.
/// La imagen recibida pasa a ser de la vista previa, que la libera al reemplazarla.
/// </summary>
internal sealed class ZoomablePreview : Control
{
    private const float MinZoom = 0.05f;
    private const float MaxZoom = 8f;
    private const float ZoomStep = 1.25f;

    private Image? _image;
    private float _zoom = 1f;
    private PointF _offset;
    /// <summary>
    /// True until the user zooms or drags; while true, resizes refit the image.
    /// </summary>
    private bool _fitted = true;
    /// <summary>
    /// The mouse position and the offset are captured at press, and a drag always measures from
    /// them.
    /// </summary>
    private Point? _dragStart;
    private PointF _dragOffset;

    public event EventHandler? ZoomChanged;

    public ZoomablePreview()
    {
        SetStyle(
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint |
            ControlStyles.ResizeRedraw | ControlStyles.Selectable,
            true);
        BackColor = AppTheme.PreviewBg;
        Cursor = Cursors.Hand;
    }

    public bool HasImage => _image is not null;

    public int ZoomPercent => (int)Math.Round(_zoom * 100);

    public void SetImage(Image? image)
    {
        // Passing the current image again keeps it alive; any other replacement disposes the old
        // image.
        if (!ReferenceEquals(_image, image))
        {
            _image?.Dispose();
        }

        _image = image;
        ResetView();
    }

    public void ZoomIn() => ZoomAt(_zoom * ZoomStep, new PointF(Width / 2f, Height / 2f));

    public void ZoomOut() => ZoomAt(_zoom / ZoomStep, new PointF(Width / 2f, Height / 2f));

    /// <summary>La página entera ajustada al panel y centrada.</summary>
    public void ResetView()
    {
        _fitted = true;
        if (_image is not null && Width > 0 && Height > 0)
        {
            // E.g. an 800x600 panel and a 1600x2000 image give a zoom of min(0.5, 0.3) = 0.3, a
            // 480x600 image and an offset of (160, 0). With no image or a zero size, only the
            // fitted flag changes.
            _zoom = Math.Min((float)Width / _image.Width, (float)Height / _image.Height);
            _offset = new PointF((Width - _image.Width * _zoom) / 2f, (Height - _image.Height * _zoom) / 2f);
        }

        Invalidate();
        ZoomChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ZoomAt(float zoom, PointF anchor)
    {
        if (_image is null)
        {
            return;
        }

        // Clamped to between 5% and 800%.
        zoom = Math.Max(MinZoom, Math.Min(MaxZoom, zoom));
        // Keeps the image point under the anchor fixed, e.g. offset 0, anchor 100 and zoom 1 to
        // 1.25 give an offset of -25, so image pixel 100 still lands at 100.
        _offset = new PointF(
            anchor.X - (anchor.X - _offset.X) * zoom / _zoom,
            anchor.Y - (anchor.Y - _offset.Y) * zoom / _zoom);
        _zoom = zoom;
        _fitted = false;
        Invalidate();
        ZoomChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (_fitted)
        {
            ResetView();
        }
    }

    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Left or Keys.Right or Keys.Up or Keys.Down || base.IsInputKey(keyData);

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Only the wheel direction counts, with one ZoomStep per event.
        ZoomAt(e.Delta > 0 ? _zoom * ZoomStep : _zoom / ZoomStep, e.Location);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (e.Button == MouseButtons.Left)
        {
            _dragStart = e.Location;
            _dragOffset = _offset;
            Cursor = Cursors.SizeAll;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // A press without movement does nothing, so a click or double-click does not clear the
        // fitted state.
        if (_dragStart is not { } start || e.Location == start)
        {
            return;
        }

        // The offset is computed from the press position plus the total movement, so repeated
        // moves do not accumulate drift.
        _offset = new PointF(_dragOffset.X + e.X - start.X, _dragOffset.Y + e.Y - start.Y);
        _fitted = false;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Releasing any button ends a drag.
        _dragStart = null;
        Cursor = Cursors.Hand;
    }

    protected override void OnDoubleClick(EventArgs e)
    {
        base.OnDoubleClick(e);
        ResetView();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (_image is null)
        {
            return;
        }

        e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        e.Graphics.DrawImage(_image, _offset.X, _offset.Y, _image.Width * _zoom, _image.Height * _zoom);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _image?.Dispose();
            _image = null;
        }

        base.Dispose(disposing);
    }
}
