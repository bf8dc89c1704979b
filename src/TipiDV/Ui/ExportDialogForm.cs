/*
 * Modal dialog that collects the invoice prefix and a base output folder before typed PDFs are
 * saved. Both text boxes feed a preview label, which UpdatePreviewPath rebuilds on every text
 * change to show the destination subfolder named after the prefix. The Guardar button checks both
 * fields and only then sets DialogResult to OK. Callers read the trimmed Prefix and
 * OutputBaseFolder after ShowDialog returns. The folder can be typed in or chosen with a folder
 * browser.
 */
using System.Drawing;
using System.Windows.Forms;
using TipificadorPDF.Core.Utilities;

namespace TipificadorPDF.Ui;

internal sealed class ExportDialogForm : Form
{
    private readonly TextBox _prefix = new();
    private readonly TextBox _outputFolder = new();
    private readonly Label _previewPath = new() { AutoSize = false, Height = 40 };

    /// <summary>
    /// Both values are trimmed on every read, so spaces the user types before or after the text
    /// never reach the caller.
    /// </summary>
    public string Prefix => _prefix.Text.Trim();
    public string OutputBaseFolder => _outputFolder.Text.Trim();

    public ExportDialogForm(string? lastPrefix, string defaultOutputFolder)
    {
        AppTheme.StyleDialog(this);
        Text = "Guardar documentos tipificados";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        Width = 580;
        Height = 320;

        var lblPrefix = new Label
        {
            Text = "Prefijo y número de la factura:",
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 4),
        };
        AppTheme.StyleLabel(lblPrefix, field: true);

        // A null last prefix leaves the field empty. The TextChanged handler is attached only
        // after this assignment, so the first preview is built explicitly further down.
        _prefix.Text = lastPrefix ?? string.Empty;
        _prefix.TextChanged += (_, _) => UpdatePreviewPath();
        var prefixWrap = AppTheme.WrapInput(_prefix);

        var lblFolder = new Label
        {
            Text = "Carpeta de salida:",
            AutoSize = true,
            Margin = new Padding(0, 14, 0, 4),
        };
        AppTheme.StyleLabel(lblFolder, field: true);

        var btnBrowse = new Button { Text = "Examinar...", Width = 118, Height = 34 };
        AppTheme.StyleButton(btnBrowse, AppTheme.ButtonStyle.Secondary);
        btnBrowse.Click += (_, _) => BrowseFolder();

        // The default folder goes through PathExpander.Expand before display, so the expanded form
        // is what the user sees and edits.
        _outputFolder.Text = PathExpander.Expand(defaultOutputFolder);
        _outputFolder.TextChanged += (_, _) => UpdatePreviewPath();
        var folderWrap = AppTheme.WrapInput(_outputFolder);

        var folderRow = new TableLayoutPanel
        {
            ColumnCount = 2,
            Dock = DockStyle.Top,
            Height = 36,
            Margin = new Padding(0, 0, 0, 0),
        };
        folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // The browse button gets a fixed 126-pixel column and the folder field takes the rest of
        // the width.
        folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 126f));
        folderRow.Controls.Add(folderWrap, 0, 0);
        folderRow.Controls.Add(btnBrowse, 1, 0);

        _previewPath.ForeColor = AppTheme.PrimaryDark;
        _previewPath.Font = new Font("Segoe UI Semibold", 9.25f, FontStyle.Bold);
        // Builds the first preview here, because the TextChanged handlers fire only on later
        // edits.
        UpdatePreviewPath();

        var hint = new Label
        {
            Text = "Se creará una subcarpeta con el nombre del prefijo dentro de la carpeta elegida.",
            AutoSize = true,
            MaximumSize = new Size(520, 0),
            Margin = new Padding(0, 8, 0, 0),
        };
        AppTheme.StyleLabel(hint, muted: true);

        // The right-to-left flow puts the first button added, Guardar, at the far right, with
        // Cancelar to its left.
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 52,
            Padding = new Padding(0, 10, 0, 0),
        };
        var ok = new Button { Text = "Guardar", Width = 120, Height = 36 };
        var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Width = 120, Height = 36 };
        AppTheme.StyleButton(ok, AppTheme.ButtonStyle.Accent);
        AppTheme.StyleButton(cancel, AppTheme.ButtonStyle.Secondary);
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);

        var padding = new Panel { Dock = DockStyle.Fill, Padding = new Padding(22, 18, 22, 12) };
        padding.Controls.Add(buttons);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 7,
            ColumnCount = 1,
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.Controls.Add(lblPrefix, 0, 0);
        layout.Controls.Add(prefixWrap, 0, 1);
        layout.Controls.Add(lblFolder, 0, 2);
        layout.Controls.Add(folderRow, 0, 3);
        layout.Controls.Add(_previewPath, 0, 4);
        layout.Controls.Add(hint, 0, 5);

        padding.Controls.Add(layout);
        Controls.Add(padding);

        // Enter runs the Guardar click handler and its checks. Escape closes the dialog through
        // the Cancel button's DialogResult.
        AcceptButton = ok;
        CancelButton = cancel;

        ok.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(Prefix))
            {
                MessageBox.Show(this, "Ingrese el prefijo y número de la factura.", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Setting None keeps the modal dialog open after the warning, so the user can
                // correct the field.
                DialogResult = DialogResult.None;
                return;
            }

            if (string.IsNullOrWhiteSpace(OutputBaseFolder))
            {
                MessageBox.Show(this, "Seleccione una carpeta de salida.", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }

            // The OK button has no DialogResult of its own, so this assignment is what closes the
            // dialog once both checks pass.
            DialogResult = DialogResult.OK;
        };
    }

    private void BrowseFolder()
    {
        // Opens the browser at the typed folder when it exists, otherwise at a SALIDA folder under
        // the user's Documents. A cancelled browse leaves the field unchanged.
        using var dialog = new FolderBrowserDialog
        {
            Description = "Seleccione la carpeta donde se guardarán los PDF tipificados",
            SelectedPath = Directory.Exists(_outputFolder.Text) ? _outputFolder.Text : PathExpander.Expand("%USERPROFILE%\\Documents\\SALIDA"),
            ShowNewFolderButton = true,
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _outputFolder.Text = dialog.SelectedPath;
        }
    }

    private void UpdatePreviewPath()
    {
        var prefix = string.IsNullOrWhiteSpace(_prefix.Text) ? "{prefijo}" : _prefix.Text.Trim();
        // Trailing backslashes are trimmed so the separator is not doubled: folder "C:\Out\" with
        // prefix "FE12" gives "Destino: C:\Out\FE12\". Blank fields show the "..." and "{prefijo}"
        // placeholders.
        var folder = string.IsNullOrWhiteSpace(_outputFolder.Text) ? "..." : _outputFolder.Text.TrimEnd('\\');
        _previewPath.Text = $"Destino: {folder}\\{prefix}\\";
    }
}
