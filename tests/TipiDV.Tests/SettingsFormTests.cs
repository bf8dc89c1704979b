/*
 * Checks the settings dialog end to end through its private fields and visible buttons. One test
 * opens it from the main form's "Configuración" button and adds, recolours, moves and removes
 * types. It then checks the saved file and the rebuilt sidebar. The other drives a standalone
 * dialog through each validation refusal and a template restore. Each test feeds a DialogDriver a
 * queue of steps, and those steps run while the modal loops are open.
 */
using TipificadorPDF;
using TipificadorPDF.Core.Configuration;
using TipificadorPDF.Core.Models;
using TipificadorPDF.Ui;
using Xunit;

namespace TipiDV.Tests;

public class SettingsFormTests
{
    public SettingsFormTests()
    {
        // Every test starts from a missing settings file, so the first Load writes the default
        // types with FEV first.
        File.Delete(SettingsStore.SettingsFilePath);
        Environment.SetEnvironmentVariable("TIPIDV_API_BASE", "http://127.0.0.1:9/api");
    }

    private static DialogDriver ColorChosen(DialogDriver driver, Color color) =>
        driver.On<Form>(f =>
        {
            // The form matched here is the colour dialog's window; its private "owner" field holds
            // the ColorDialog whose Color the picker reads once OK closes it.
            var dialog = (ColorDialog)f.GetType().GetField("owner", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(f)!;
            dialog.Color = color;
            Ui.Find<Button>(f, "OK").PerformClick();
        });

    [Fact]
    public void AddEditMoveRemoveAndSave_ReachTheSidebarAndTheNextStart() => UiThread.Run(async () =>
    {
        // Clicking "Configuración" below opens the dialog modally, so all answers must be queued
        // on the driver before that click.
        var form = await MainFormTests.ShowMainForm();
        using var driver = new DialogDriver().On<SettingsForm>(f =>
        {
            Ui.Find<Button>(f, "Agregar").PerformClick();
            Assert.Equal("NUEVO", Ui.Field<TextBox>(f, "_name").Text);
            Ui.Field<TextBox>(f, "_name").Text = "ZZZ";
            Ui.Field<TextBox>(f, "_description").Text = "SOPORTE NUEVO";
            Ui.Field<CheckBox>(f, "_mergePages").Checked = false;
            // Before clicking ▲, the step waits until the swatch shows the chosen colour.
            Ui.Field<Button>(Ui.Field<ColorSwatchPicker>(f, "_colorPicker"), "_pick").PerformClick();
        });
        // Mono's colour dialog runs its loop on a while after it closes: the next step waits for the chosen colour.
        var chosen = Color.FromArgb(10, 20, 30);
        ColorChosen(driver, chosen).On<SettingsForm>(f =>
        {
            // The asserts expect the new type to be appended last, so ▲ puts it just before the
            // final default, PDE. Index 0 is then FEV, whose removal asks for a Yes confirmation.
            Ui.Find<Button>(f, "▲").PerformClick();
            Ui.Field<TypificationListBox>(f, "_list").SelectedIndex = 0;
            Ui.Find<Button>(f, "Eliminar").PerformClick();
        }, f => Ui.Field<ColorSwatchPicker>(f, "_colorPicker").SwatchColor == chosen).Message(DialogResult.Yes).On<SettingsForm>(f =>
        {
            Ui.Field<TextBox>(f, "_outputFolder").Text = "/srv/salida";
            Ui.Find<Button>(f, "Guardar cambios").PerformClick();
        });

        // This row is captured before the dialog opens so the test can prove that saving disposed
        // the old sidebar buttons instead of keeping them.
        var oldRow = Ui.Field<FlowLayoutPanel>(form, "_typeButtonsPanel").Controls[0];
        Ui.Find<Button>(form, "Configuración").PerformClick();

        Assert.True(driver.Done);
        Assert.True(oldRow.IsDisposed);
        var saved = new SettingsStore().Load();
        var names = saved.DocumentTypes.Select(t => t.Name).ToList();
        Assert.Equal(["HEV", "EPI"], names.Take(2));
        Assert.Equal(["ZZZ", "PDE"], names.Skip(names.Count - 2));
        var added = saved.DocumentTypes.Single(t => t.Name == "ZZZ");
        // FromArgb(10, 20, 30) is stored as hex: 10, 20 and 30 become 0A, 14 and 1E, giving
        // "#0A141E".
        Assert.Equal(("SOPORTE NUEVO", false, "#0A141E"), (added.Description, added.MergePages, added.Color));
        Assert.Equal("/srv/salida", saved.OutputBaseFolder);
        // Each sidebar button's Tag holds a type Id, so this compares the sidebar's order with the
        // saved order.
        var sidebar = Ui.Field<FlowLayoutPanel>(form, "_typeButtonsPanel").Controls.Cast<Control>().Select(c => (string)c.Tag!);
        Assert.Equal(saved.DocumentTypes.Select(t => t.Id), sidebar);
        form.Close();
    });

    [Fact]
    public void Save_RefusesEmptyLongRepeatedOrNoActiveTypes_AndRestoreTemplateBringsTheFifteenBack() => UiThread.Run(() =>
    {
        var store = new SettingsStore();
        using var dialog = new SettingsForm(store.Load(), store);
        void Save(SettingsForm f) => Ui.Find<Button>(f, "Guardar cambios").PerformClick();
        using var driver = new DialogDriver()
            .On<SettingsForm>(f =>
            {
                Ui.Field<TextBox>(f, "_name").Text = " ";
                Save(f);
            }).Message(DialogResult.OK)
            .On<SettingsForm>(f =>
            {
                Ui.Field<TextBox>(f, "_name").Text = new string('A', 81);
                Save(f);
            }).Message(DialogResult.OK)
            .On<SettingsForm>(f =>
            {
                Ui.Field<TextBox>(f, "_name").Text = "hev";
                Save(f);
            }).Message(DialogResult.OK)
            .On<SettingsForm>(f =>
            {
                Ui.Field<TextBox>(f, "_name").Text = "FEV";
                // This clears Active on every type and on the selected item's checkbox. No active
                // type is then left, whichever of the two the save reads.
                f.ResultSettings.DocumentTypes.ForEach(t => t.Active = false);
                Ui.Field<CheckBox>(f, "_active").Checked = false;
                Save(f);
            }).Message(DialogResult.OK)
            .On<SettingsForm>(f => Ui.Find<Button>(f, "Restaurar plantilla").PerformClick())
            .Message(DialogResult.Yes).Message(DialogResult.OK)
            .On<SettingsForm>(Save);

        var result = dialog.ShowDialog();
        // On failure, the message lists every dialog the driver answered, in order.
        Assert.True(result == DialogResult.OK, string.Join(" // ", driver.Seen));

        Assert.Equal(
            ["El nombre no puede estar vacío.", "El nombre no puede superar 80 caracteres.",
             "Ya existe una tipificación con ese nombre.", "Debe haber al menos una tipificación activa."],
            driver.Seen.Where(s => s.StartsWith("Validación")).Select(s => s.Split('|')[1].Trim()));
        var saved = store.Load().DocumentTypes;
        Assert.Equal(DefaultDocumentTypes.TemplateItemCount, saved.Count(t => t.Active));
        // The fourth step renamed the selected first item to "FEV". It then survived the restore,
        // which keeps the template's first type in place.
        Assert.Equal("FEV", saved[0].Name);
    });
}
