/*
 * Drives the main window end to end on the UI thread. The tests show a real MainForm, read its
 * private fields through Ui.Field and answer each modal dialog through a DialogDriver queued in
 * the order the dialogs are expected. The constructor deletes the settings file so each test
 * starts from defaults. It also points TIPIDV_API_BASE at a local address so no outside server is
 * contacted. One long test walks a session through loading, typing, rotating, deleting, zooming,
 * exporting and clearing. The other checks where pages loaded after deletions are placed.
 */
using System.Reflection;
using TipificadorPDF;
using TipificadorPDF.Core.Configuration;
using TipificadorPDF.Core.Models;
using TipificadorPDF.Ui;
using Xunit;

namespace TipiDV.Tests;

public class MainFormTests
{
    private readonly string _folder = TestFiles.NewFolder();

    public MainFormTests()
    {
        File.Delete(SettingsStore.SettingsFilePath);
        Environment.SetEnvironmentVariable("TIPIDV_API_BASE", "http://127.0.0.1:9/api");
    }

    /// <summary>
    /// Shows the form and waits 100 ms so work started on showing can begin before the test drives
    /// it.
    /// </summary>
    internal static async Task<MainForm> ShowMainForm()
    {
        var form = new MainForm();
        form.Show();
        await Task.Delay(100);
        return form;
    }

    /// <summary>
    /// Types the path into the open-file dialog's first DropDown-style combo box, the editable
    /// file-name box, and presses Open.
    /// </summary>
    private static void ChooseFile(Form dialog, string path)
    {
        Ui.All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        Ui.Find<Button>(dialog, "Open").PerformClick();
    }

    /// <summary>
    /// Reads ToolStripManager's private static "toolstrips" list by reflection and takes the last
    /// visible ContextMenuStrip, the menu the right click just opened.
    /// </summary>
    private static ContextMenuStrip OpenContextMenu() =>
        ((List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic)!
            .GetValue(null)!).Select(w => w.Target).OfType<ContextMenuStrip>().Last(m => m.Visible);

    /// <summary>
    /// The size of the bitmap the preview holds identifies the focused page: about 1275 high for
    /// the 595-point page, 2525 for the 300-point page and 1895 for the 400-point page. After a
    /// quarter turn of the 300-point page it is 900 high.
    /// </summary>
    private static Size PreviewSize(MainForm form) => Ui.Field<Image>(Ui.Field<ZoomablePreview>(form, "_preview"), "_image").Size;

    [Fact]
    public void LoadedPages_AreTypedRotatedDeletedZoomedAndProcessed() => UiThread.Run(async () =>
    {
        var first = TestFiles.Pdf(_folder, "a.pdf", [595, 300]);
        var second = TestFiles.Pdf(_folder, "b.pdf", [400]);
        var form = await ShowMainForm();
        var pages = Ui.Field<List<PageItem>>(form, "_pages");
        var thumbnails = Ui.Field<ThumbnailPanel>(form, "_thumbnails");
        var settings = Ui.Field<AppSettings>(form, "_settings");
        var (fev, hev) = (settings.DocumentTypes[0], settings.DocumentTypes[1]);

        // A page that fails to render leaves the count and the focus as they were.
        using (new DialogDriver().Message(DialogResult.OK))
        {
            // A page whose file does not exist goes through the same integration path. Its failure
            // is shown in one message answered OK, and neither the count nor the focus changes.
            await Ui.CallAsync(form, "IntegrateLoadedPagesAsync", new List<PageItem> { new() { SourcePath = "falta.pdf", PageNumber = 1, LoadOrder = 0 } }, "", "", "");
        }

        Assert.Equal("0 páginas", Ui.Field<Label>(form, "_imageCountLabel").Text);
        Assert.Null(Ui.Field<Guid?>(form, "_focusPageId"));
        using var driver = new DialogDriver()
            .On<Form>(f => ChooseFile(f, first))
            .On<Form>(f => ChooseFile(f, second));

        // Each click opens a file dialog answered by the next queued handler. The wait covers the
        // last page's preview render and the button being enabled again.
        Ui.Find<Button>(form, "Cargar PDF").PerformClick();
        await Ui.WaitUntil(() => pages.Count == 2 && pages[1].PreviewPng is not null && Ui.Find<Button>(form, "Cargar PDF").Enabled);
        Ui.Find<Button>(form, "Cargar PDF").PerformClick();
        await Ui.WaitUntil(() => pages.Count == 3 && pages[2].PreviewPng is not null && Ui.Find<Button>(form, "Cargar PDF").Enabled);

        Assert.Equal("3 páginas", Ui.Find<Label>(form, "3 páginas").Text);
        Assert.Equal(3, Ui.Field<List<PageItem>>(thumbnails, "_pages").Count);
        // The preview shows the first page, 595 points wide.
        Assert.InRange(PreviewSize(form).Height, 1270, 1280);

        // The sidebar's type button types the selected page; a click on another thumbnail moves the preview.
        var fevButton = Ui.All(Ui.Field<FlowLayoutPanel>(form, "_typeButtonsPanel")).Single(c => Equals(c.Tag, fev.Id));
        // Each type button carries its type id in Tag. Calling OnClick types the selected page,
        // still the first.
        Ui.Call(fevButton, "OnClick", EventArgs.Empty);
        Assert.Equal(fev.Id, pages[0].TypeId);
        var tile = thumbnails.TileBounds(1);
        // A Shift-click on tile 1 selects pages 0 and 1 and moves the preview to the 300-point
        // page.
        thumbnails.HandleMouseDown(new MouseEventArgs(MouseButtons.Left, 1, tile.X + 60, tile.Y + 60, 0), Keys.Shift);
        Assert.InRange(PreviewSize(form).Height, 2520, 2530);

        // The right-click menu types the pages it acts on.
        thumbnails.HandleMouseDown(new MouseEventArgs(MouseButtons.Right, 1, tile.X + 60, tile.Y + 60, 0), Keys.None);
        // The right click lands on a selected tile, so the menu acts on pages 0 and 1. Its first
        // item is the type submenu, and choosing HEV there replaces FEV on page 0, types page 1
        // and leaves the third page untyped.
        var menu = OpenContextMenu();
        var typeMenu = (ToolStripMenuItem)menu.Items[0];
        typeMenu.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "HEV").PerformClick();
        Assert.Equal([hev.Id, hev.Id, null], pages.Select(p => p.TypeId));

        // Rotate buttons and keys turn the selected pages, and the preview with them.
        Ui.Find<Button>(form, "Girar ⟳").PerformClick();
        // A quarter turn lays the 300-point page's preview on its side: the 900-pixel width
        // becomes the height.
        Assert.Equal(900, PreviewSize(form).Height);
        // Shift+R turns the other way. Two presses take both selected pages from 90 to -90, stored
        // as 270, and the unselected third page stays at 0.
        Ui.Call(form, "OnKeyDown", new KeyEventArgs(Keys.R | Keys.Shift));
        Ui.Call(form, "OnKeyDown", new KeyEventArgs(Keys.R | Keys.Shift));
        Assert.Equal([270, 270, 0], pages.Select(p => p.Rotation));

        // While the form is busy (loading, scanning, processing), R and Supr leave the pages alone.
        Ui.Call(form, "SetBusy", true);
        Ui.Call(form, "OnKeyDown", new KeyEventArgs(Keys.R));
        Ui.Call(form, "OnKeyDown", new KeyEventArgs(Keys.Delete));
        // SetBusy is called by reflection to stand for a load, scan or export in progress; the R
        // and Delete presses made meanwhile change nothing.
        Ui.Call(form, "SetBusy", false);
        Assert.Equal([270, 270, 0], pages.Select(p => p.Rotation));

        // The arrow keys belong to the MB field while it has the focus.
        Ui.Field<NumericUpDown>(form, "_splitSize").Focus();
        // Right is left to the MB field while it has the focus, so the preview still shows the
        // turned page.
        Ui.Call(form, "OnKeyDown", new KeyEventArgs(Keys.Right));
        Assert.Equal(900, PreviewSize(form).Height);
        thumbnails.Focus();

        // Arrow keys move the focus; the zoom bar zooms.
        Ui.Call(form, "OnKeyDown", new KeyEventArgs(Keys.Right));
        // Right moves the focus to the 400-point page.
        Assert.InRange(PreviewSize(form).Height, 1890, 1900);
        var zoomLabel = Ui.Field<Label>(form, "_zoomLabel");
        // The fitted zoom text is kept to show that "Ajustar" returns to it after "+".
        var fitted = zoomLabel.Text;
        Ui.Find<Button>(form, "+").PerformClick();
        Assert.NotEqual(fitted, zoomLabel.Text);
        Ui.Find<Button>(form, "Ajustar").PerformClick();
        Assert.Equal(fitted, zoomLabel.Text);

        // An untyped page stops "Procesar"; ✕ asks first (No keeps the page); Supr deletes after "Sí".
        driver.Message(DialogResult.OK).Message(DialogResult.No).Message(DialogResult.Yes);
        // The queued answers are used in order. OK dismisses the warning about the untyped page.
        // No keeps that page when its cross, near the tile's top-right corner, is clicked. Yes
        // confirms the Delete key, which removes it.
        Ui.Find<Button>(form, "Procesar").PerformClick();
        tile = thumbnails.TileBounds(2);
        thumbnails.HandleMouseDown(new MouseEventArgs(MouseButtons.Left, 1, tile.Right - 10, tile.Top + 10, 0), Keys.None);
        Assert.Equal(3, pages.Count);
        Ui.Call(form, "OnKeyDown", new KeyEventArgs(Keys.Delete));
        Assert.Equal(2, pages.Count);
        Assert.Contains("1 página(s) sin tipificar", driver.Seen[2]);

        // "Procesar" asks for the prefix, then writes one PDF per type into the prefix folder.
        driver.On<ExportDialogForm>(f =>
            {
                // A blank prefix is refused. The queued OK answers the message that follows, and
                // the next handler fills the dialog when it opens again.
                Ui.Field<TextBox>(f, "_prefix").Text = " ";
                f.AcceptButton!.PerformClick();
            })
            .Message(DialogResult.OK)
            .On<ExportDialogForm>(f =>
            {
                Ui.Field<TextBox>(f, "_prefix").Text = "FE-100";
                Ui.Field<TextBox>(f, "_outputFolder").Text = _folder;
                f.AcceptButton!.PerformClick();
                // Checked after the click while the dialog object still exists: the destination
                // joins the output folder and the prefix, and the prefix box has no border.
                Assert.Equal($"Destino: {_folder}\\FE-100\\", Ui.Field<Label>(f, "_previewPath").Text);
                Assert.Equal(BorderStyle.None, Ui.Field<TextBox>(f, "_prefix").BorderStyle);
            })
            .Message(DialogResult.No);
        // The final No answers the question asked after the export. Both remaining pages are typed
        // HEV, so HEV.pdf is the only file, and the prefix is saved in settings.
        Ui.Find<Button>(form, "Procesar").PerformClick();
        await Ui.WaitUntil(() => driver.Done && Ui.Find<Button>(form, "Procesar").Enabled);
        Assert.Equal(["HEV.pdf"], Directory.GetFiles(Path.Combine(_folder, "FE-100")).Select(Path.GetFileName));
        Assert.Equal("FE-100", new SettingsStore().Load().LastInvoicePrefix);

        driver.Message(DialogResult.Yes);
        // Yes confirms the clear, which empties the page list, the strip and the preview.
        Ui.Find<Button>(form, "Limpiar y empezar").PerformClick();
        Assert.Empty(pages);
        Assert.Empty(Ui.Field<List<PageItem>>(thumbnails, "_pages"));
        Assert.False(Ui.Field<ZoomablePreview>(form, "_preview").HasImage);
        form.Close();
    });

    [Fact]
    public void PagesLoadedAfterDeletingEarlierOnes_ComeAfterThePagesLeft() => UiThread.Run(async () =>
    {
        // Three pages are loaded and the first two deleted. The page from the second file must
        // follow the remaining page 3 rather than take a freed place.
        var first = TestFiles.Pdf(_folder, "a.pdf", [595, 500, 400]);
        var second = TestFiles.Pdf(_folder, "b.pdf", [300]);
        var form = await ShowMainForm();
        var thumbnails = Ui.Field<ThumbnailPanel>(form, "_thumbnails");
        using var driver = new DialogDriver()
            .On<Form>(f => ChooseFile(f, first))
            .Message(DialogResult.Yes)
            .On<Form>(f => ChooseFile(f, second));

        Ui.Find<Button>(form, "Cargar PDF").PerformClick();
        await Ui.WaitUntil(() => Ui.Find<Button>(form, "Cargar PDF").Enabled);
        var tile = thumbnails.TileBounds(1);
        // A Shift-click on tile 1 extends the selection from the first page, so Delete, confirmed
        // by the queued Yes, removes the first two pages.
        thumbnails.HandleMouseDown(new MouseEventArgs(MouseButtons.Left, 1, tile.X + 60, tile.Y + 60, 0), Keys.Shift);
        Ui.Call(form, "OnKeyDown", new KeyEventArgs(Keys.Delete));
        Ui.Find<Button>(form, "Cargar PDF").PerformClick();
        await Ui.WaitUntil(() => Ui.Find<Button>(form, "Cargar PDF").Enabled);

        var strip = Ui.Field<List<PageItem>>(thumbnails, "_pages");
        Assert.Equal([(first, 3), (second, 1)], strip.Select(p => (p.SourcePath, p.PageNumber)));
        form.Close();
    });
}
