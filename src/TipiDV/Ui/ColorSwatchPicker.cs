/*
 * Pairs a painted color swatch with a button but never opens a color dialog itself. Clicking
 * either part raises ColorPickRequested; the host is expected to choose a color and push it back
 * with SetColor, which stores it and repaints the swatch.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TipificadorPDF.Ui;

internal sealed class ColorSwatchPicker : UserControl
{
    private readonly Panel _swatch;
    private readonly Button _pick;

    public event EventHandler? ColorPickRequested;

    public Color SwatchColor { get; private set; }

    public ColorSwatchPicker()
    {
        _swatch = new Panel { Width = 40, Height = 26, Margin = new Padding(0, 6, 8, 0), Cursor = Cursors.Hand };
        _pick = new Button { Text = "Elegir color…" };
        AppTheme.StyleCompactButton(_pick, AppTheme.ButtonStyle.Secondary, 110, 38);
        _swatch.Paint += PaintSwatch;
        _swatch.Click += PickClicked;
        _pick.Click += PickClicked;

        var row = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
        row.Controls.Add(_swatch);
        row.Controls.Add(_pick);
        Controls.Add(row);
        Size = new Size(170, 40);
        Margin = new Padding(12, 0, 0, 0);
    }

    public void SetColor(Color color)
    {
        SwatchColor = color;
        // Forces PaintSwatch to run again, because the swatch draws the color itself instead of
        // using its BackColor.
        _swatch.Invalidate();
    }

    private void PaintSwatch(object? sender, PaintEventArgs e)
    {
        using var brush = new SolidBrush(SwatchColor);
        // The fill is inset by one pixel and the outline is drawn at width−1 by height−1, so the
        // border stays inside the panel; on the 40×26 swatch the fill is 37×23.
        e.Graphics.FillRectangle(brush, 1, 1, _swatch.Width - 3, _swatch.Height - 3);
        using var pen = new Pen(AppTheme.Border);
        e.Graphics.DrawRectangle(pen, 0, 0, _swatch.Width - 1, _swatch.Height - 1);
    }

    private void PickClicked(object? sender, EventArgs e) => ColorPickRequested?.Invoke(this, EventArgs.Empty);
}
