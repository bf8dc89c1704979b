using System.Drawing;
using System.Windows.Forms;

namespace TipificadorPDF.Ui;

internal sealed class ColorSwatchPicker : UserControl
{
    private readonly Panel _swatch;
    private readonly Button _pick;

    public event EventHandler? ColorPickRequested;

    public Color SwatchColor { get; private set; }

    public void SetColor(Color color)
    {
        SwatchColor = color;
        _swatch.Invalidate();
    }

    private void PaintSwatch(object? sender, PaintEventArgs e)
    {
        using var brush = new SolidBrush(SwatchColor);
        e.Graphics.FillRectangle(brush, 1, 1, _swatch.Width - 3, _swatch.Height - 3);
        using var pen = new Pen(AppTheme.Border);
        e.Graphics.DrawRectangle(pen, 0, 0, _swatch.Width - 1, _swatch.Height - 1);
    }

    private void PickClicked(object? sender, EventArgs e) => ColorPickRequested?.Invoke(this, EventArgs.Empty);
}
