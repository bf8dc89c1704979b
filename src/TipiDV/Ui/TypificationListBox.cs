/*
 * ListBox that paints each DocumentType item itself at a fixed 46-pixel height: a coloured bar,
 * the bold name, the description beneath, and a full border when selected or a bottom divider
 * otherwise. Inactive types are drawn in grey and marked after the name. The two fonts are owned
 * by the control and disposed with it.
 */
using System.Drawing;
using System.Windows.Forms;
using TipificadorPDF.Core.Models;

namespace TipificadorPDF.Ui;

/// <summary>
/// Lista de tipificaciones: código en negrita, significado debajo, marca del color del tipo; las inactivas en gris.
/// </summary>
internal sealed class TypificationListBox : ListBox
{
    private readonly Font _nameFont = new("Segoe UI Semibold", 9.75f, FontStyle.Bold);
    private readonly Font _descriptionFont = new("Segoe UI", 8.25f);

    public TypificationListBox()
    {
        AppTheme.StyleListBox(this);
        DrawMode = DrawMode.OwnerDrawFixed;
        // The fixed height fits the name row (top 4, 20 high) and the description row (top 24, 18
        // high).
        ItemHeight = 46;
        IntegralHeight = false;
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // Items that are not a DocumentType are left blank.
        if (e.Index < 0 || e.Index >= Items.Count || Items[e.Index] is not DocumentType type)
        {
            return;
        }

        var bounds = e.Bounds;
        var selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
        using (var back = new SolidBrush(selected ? AppTheme.ListSelected : AppTheme.Surface))
        {
            e.Graphics.FillRectangle(back, bounds);
        }

        // Unparseable colours fall back to the muted text colour; inactive types always use the
        // border grey.
        var color = type.Active ? ColorParser.ParseOrDefault(type.Color, AppTheme.TextMuted) : AppTheme.Border;
        using (var accent = new SolidBrush(color))
        {
            e.Graphics.FillRectangle(accent, bounds.X + 2, bounds.Y + 5, 5, bounds.Height - 10);
        }

        var name = type.Active ? type.Name : $"{type.Name}  (inactivo)";
        // NoPrefix shows '&' literally instead of treating it as a mnemonic, and long text ends in
        // an ellipsis.
        TextRenderer.DrawText(e.Graphics, name, _nameFont,
            new Rectangle(bounds.X + 14, bounds.Y + 4, bounds.Width - 20, 20),
            type.Active ? AppTheme.TextPrimary : AppTheme.TextMuted,
            TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(e.Graphics, type.Description, _descriptionFont,
            new Rectangle(bounds.X + 14, bounds.Y + 24, bounds.Width - 20, 18),
            AppTheme.TextMuted,
            TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        using var pen = new Pen(selected ? AppTheme.ListSelectedBorder : AppTheme.Border);
        if (selected)
        {
            e.Graphics.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
        }
        else
        {
            // Unselected rows get only a bottom divider, so adjacent rows read as one list.
            e.Graphics.DrawLine(pen, bounds.Left, bounds.Bottom - 1, bounds.Right, bounds.Bottom - 1);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _nameFont.Dispose();
            _descriptionFont.Dispose();
        }

        base.Dispose(disposing);
    }
}
