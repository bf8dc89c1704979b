/*
 * Tests the thumbnail strip, the zoomable preview and the caption wrapper on their own, outside
 * the main form. Each UI test runs its body through UiThread.Run. It drives the control through
 * its own methods (SetPages, TileBounds, HandleMouseDown) or through protected handlers called by
 * reflection with Ui.Call. It then checks the event arguments raised, or pixels in a bitmap the
 * control draws of itself. PngBytes, Snapshot and Contains build images and search those bitmaps
 * for a colour.
 */
using TipificadorPDF.Core.Models;
using TipificadorPDF.Ui;
using Xunit;

namespace TipiDV.Tests;

public class ControlTests
{
    /// <summary>
    /// Writes a solid-colour PNG into a fresh folder through TestFiles and returns its bytes, the
    /// form in which pages hold thumbnails.
    /// </summary>
    private static byte[] PngBytes(int width, int height, Color color)
    {
        var path = TestFiles.Png(Path.Combine(TestFiles.NewFolder(), "p.png"), width, height, color);
        return File.ReadAllBytes(path);
    }

    /// <summary>
    /// Renders the control to a bitmap of its own size with DrawToBitmap, so pixels can be read
    /// without the control on screen; the caller disposes it.
    /// </summary>
    private static Bitmap Snapshot(Control control)
    {
        var bitmap = new Bitmap(control.Width, control.Height);
        control.DrawToBitmap(bitmap, new Rectangle(Point.Empty, control.Size));
        return bitmap;
    }

    /// <summary>
    /// Walks the area column by column and stops at the first pixel whose ARGB matches exactly, so
    /// a single matching pixel is enough.
    /// </summary>
    private static bool Contains(Bitmap bitmap, Rectangle area, Color color)
    {
        for (var x = area.Left; x < area.Right; x++)
        {
            for (var y = area.Top; y < area.Bottom; y++)
            {
                if (bitmap.GetPixel(x, y).ToArgb() == color.ToArgb())
                {
                    return true;
                }
            }
        }

        return false;
    }

    [Fact]
    public void ThumbnailPanel_SelectsWithClickCtrlShift_AndRaisesMenuAndDelete() => UiThread.Run(() =>
    {
        using var panel = new ThumbnailPanel { Size = new Size(700, 260) };
        // LoadOrder runs from 3 down to 0, so sorting by it reverses the list and ids[0] is the
        // page with PageNumber 4. The tile indexes below match ids, so the test relies on the
        // panel laying tiles out by LoadOrder, not by list order.
        var pages = Enumerable.Range(0, 4).Select(i => new PageItem { SourcePath = "x.pdf", PageNumber = i + 1, LoadOrder = 3 - i }).ToList();
        var ids = pages.OrderBy(p => p.LoadOrder).Select(p => p.Id).ToList();
        panel.SetPages(pages, ids[0]);
        PageSelectionChangedEventArgs? selection = null;
        ThumbnailContextMenuEventArgs? menu = null;
        PagesDeleteRequestedEventArgs? delete = null;
        panel.SelectionChanged += (_, e) => selection = e;
        panel.ContextMenuRequested += (_, e) => menu = e;
        panel.PagesDeleteRequested += (_, e) => delete = e;
        // Clicks well inside the tile, or with onCross 14 pixels in from its top-right corner. The
        // modifier keys are passed as an argument instead of being read from the keyboard.
        void Click(int index, Keys keys, MouseButtons button = MouseButtons.Left, bool onCross = false)
        {
            var tile = panel.TileBounds(index);
            var point = onCross ? new Point(tile.Right - 14, tile.Top + 14) : new Point(tile.X + 40, tile.Y + 100);
            panel.HandleMouseDown(new MouseEventArgs(button, 1, point.X, point.Y, 0), keys);
        }

        Click(2, Keys.None);
        void Selected(int focus, params int[] selected)
        {
            Assert.Equal(ids[focus], selection!.FocusId);
            Assert.Equal(selected.Select(i => ids[i]), selection.SelectedIds);
        }

        Selected(2, 2);
        Click(0, Keys.Control);
        Selected(0, 0, 2);
        Click(0, Keys.Control);
        Selected(2, 2);
        // Shift extends from the focused tile 2 back to tile 0, selecting 0 to 2; the clicked tile
        // takes the focus. Before this, Ctrl added tile 0 and then toggled it out again.
        Click(0, Keys.Shift);
        Selected(0, 0, 1, 2);

        // A right click on a selected tile makes the menu act on the whole selection. On an
        // unselected tile (3) it acts on that tile alone.
        Click(1, Keys.None, MouseButtons.Right);
        Assert.Equal(ids[1], menu!.FocusPageId);
        Assert.Equal([ids[0], ids[1], ids[2]], menu.PageIds);
        Click(3, Keys.None, MouseButtons.Right);
        Assert.Equal([ids[3]], menu.PageIds);

        // selection is reset to show that a click on the cross raises a delete request for that
        // tile without a selection change. SelectSingle then raises SelectionChanged again.
        selection = null;
        Click(1, Keys.None, onCross: true);
        Assert.Equal([ids[1]], delete!.PageIds);
        Assert.Null(selection);
        panel.SelectSingle(ids[3]);
        Assert.Equal([ids[3]], selection!.SelectedIds);
    });

    [Fact]
    public void ThumbnailPanel_DrawsTheTypeInItsColour_AndTheImageTurnedAfterARotation() => UiThread.Run(() =>
    {
        using var panel = new ThumbnailPanel { Size = new Size(400, 260) };
        // A tall, narrow blue image. Turned by 90 degrees it lies wide and reaches the strip
        // sideOfImage, which holds no blue while it stands upright.
        var page = new PageItem { SourcePath = "x.pdf", PageNumber = 1, LoadOrder = 0, ThumbnailPng = PngBytes(20, 100, Color.Blue) };
        var type = new DocumentType { Name = "FEV", Color = "#00FF00" };
        panel.SetTypes([type]);
        panel.SetPages([page], page.Id);
        var tile = panel.TileBounds(0);
        // labels is a band low in the tile where the type caption is expected; sideOfImage is a
        // small strip near the tile's left edge at mid-height.
        var labels = new Rectangle(tile.X + 8, tile.Y + 170, tile.Width - 16, 40);
        var sideOfImage = new Rectangle(tile.X + 10, tile.Y + 85, 20, 6);

        using (var before = Snapshot(panel))
        {
            Assert.False(Contains(before, labels, Color.Lime));
            Assert.False(Contains(before, sideOfImage, Color.Blue));
        }

        // The type and the rotation are set on the page, and the panel is told through
        // UpdatePageLabels and RefreshPageImages before the second snapshot.
        page.TypeId = type.Id;
        page.Rotation = 90;
        panel.UpdatePageLabels();
        panel.RefreshPageImages([page.Id]);

        using var after = Snapshot(panel);
        // Color.Lime has the ARGB of #00FF00, the type's colour.
        Assert.True(Contains(after, labels, Color.Lime));
        Assert.True(Contains(after, sideOfImage, Color.Blue));
    });

    [Fact]
    public void ZoomablePreview_FitsZoomsWithButtonsAndWheel_PansByDragging_AndFitsOnDoubleClick() => UiThread.Run(() =>
    {
        using var preview = new ZoomablePreview { Size = new Size(400, 400) };
        // The first bitmap is kept to show that SetImage disposes the image it replaces: its Width
        // throws ArgumentException afterwards.
        var first = new Bitmap(10, 10);
        var changes = 0;
        preview.ZoomChanged += (_, _) => changes++;
        preview.SetImage(first);
        preview.SetImage(new Bitmap(new MemoryStream(PngBytes(200, 100, Color.Red))));

        Assert.Throws<ArgumentException>(() => first.Width);
        Assert.True(preview.HasImage);
        // A 200×100 image in a 400×400 view fits at 200% because the width is the limit. ZoomIn
        // goes to 250, two ZoomOuts go 250→200→160, a wheel delta of 120 steps back to 200, and a
        // double-click refits at 200. changes reaches 7: both SetImage calls, ZoomIn, two
        // ZoomOuts, the wheel and the double-click, so the refit raises the event even though the
        // percentage stays the same.
        Assert.Equal(200, preview.ZoomPercent);
        preview.ZoomIn();
        Assert.Equal(250, preview.ZoomPercent);
        preview.ZoomOut();
        preview.ZoomOut();
        Assert.Equal(160, preview.ZoomPercent);
        Ui.Call(preview, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 200, 200, 120));
        Assert.Equal(200, preview.ZoomPercent);
        Ui.Call(preview, "OnDoubleClick", EventArgs.Empty);
        Assert.Equal(200, preview.ZoomPercent);
        Assert.Equal(7, changes);

        // At 200% the 400-pixel-wide image fills the width. Dragging 60 pixels right moves it
        // along, so column 20 loses its red and column 80 keeps it.
        Ui.Call(preview, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 200, 200, 0));
        Ui.Call(preview, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 260, 200, 0));
        Ui.Call(preview, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 260, 200, 0));
        using var dragged = Snapshot(preview);
        Assert.False(Contains(dragged, new Rectangle(20, 200, 1, 1), Color.Red));
        Assert.True(Contains(dragged, new Rectangle(80, 200, 1, 1), Color.Red));

        // Passing null clears the image.
        preview.SetImage(null);
        Assert.False(preview.HasImage);
    });

    [Fact]
    public void WrapDescription_BreaksAtSpaces_AndEndsCutTextWithAnEllipsis()
    {
        // The arguments are the text, the maximum characters per line and the maximum number of
        // lines. Words are packed greedily, so the 30-character first line cannot take " CUANDO"
        // without passing 36. A word longer than a line is cut. When text is left over after the
        // last line, that line ends in "…" and the ellipsis counts toward the length: 7 by 2 gives
        // "UNO DOS" then "TRES…", and 6 by 2 gives "ABCDEF" then "GHIJK…".
        Assert.Equal("FACTURA", TypeCaptionHelper.WrapDescription("FACTURA", 36, 3));
        Assert.Equal(
            string.Join(Environment.NewLine, "HISTORIA CLINICA AMBULATORIA O", "CUANDO EL PACIENTE ES HOSPITALIZADO", "O ESTA EN OBSERVACION"),
            TypeCaptionHelper.WrapDescription("HISTORIA CLINICA AMBULATORIA O CUANDO EL PACIENTE ES HOSPITALIZADO O ESTA EN OBSERVACION", 36, 3));
        Assert.Equal(
            string.Join(Environment.NewLine, "UNO DOS", "TRES…"),
            TypeCaptionHelper.WrapDescription("UNO DOS TRES CUATRO", 7, 2));
        Assert.Equal(
            string.Join(Environment.NewLine, "ABCDEF", "GHIJK…"),
            TypeCaptionHelper.WrapDescription("ABCDEFGHIJKLMNOP", 6, 2));
    }
}
