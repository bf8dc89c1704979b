/*
 * Edits the document typifications and the base output folder in a dialog, working directly on the
 * AppSettings instance passed in, which is exposed as ResultSettings. The left list shows the
 * types in SortOrder order. Selecting one loads its values into the editor, and every edit is
 * written straight back into that type through FlushEditorToType, keyed by _editingTypeId. The
 * _loadingEditor flag keeps the editor's own change events from writing back while the fields are
 * being filled. Add, remove, move and restore change the collection and then rebuild the list;
 * saving validates names and active state, renumbers SortOrder and persists through the
 * SettingsStore.
 */
using System.Drawing;
using System.Windows.Forms;
using TipificadorPDF.Core.Configuration;
using TipificadorPDF.Core.Models;
using TipificadorPDF.Ui;

namespace TipificadorPDF;

public sealed class SettingsForm : Form
{
    private readonly SettingsStore _settingsStore;
    private readonly TypificationListBox _list;
    private readonly TextBox _name;
    private readonly TextBox _description;
    private readonly CheckBox _active;
    private readonly CheckBox _mergePages;
    private readonly ColorSwatchPicker _colorPicker;
    private readonly TextBox _outputFolder;
    /// <summary>
    /// Color of the type being edited, held here rather than read back from the picker;
    /// FlushEditorToType stores it on the type as a hex string.
    /// </summary>
    private Color _selectedColor = Color.Gray;
    /// <summary>
    /// True while LoadSelectedType fills the editor controls, so their TextChanged and
    /// CheckedChanged handlers do not write half-loaded values into a type.
    /// </summary>
    private bool _loadingEditor;
    /// <summary>
    /// Id of the type whose values the editor currently shows. Flushing targets this id rather than
    /// the list selection, because when SelectedIndexChanged fires the selection already points at
    /// the new item while the editor still holds the old item's values.
    /// </summary>
    private string? _editingTypeId;

    /// <summary>
    /// The same settings instance given to the constructor, edited in place; Reindex may swap its
    /// DocumentTypes list for a reordered one.
    /// </summary>
    public AppSettings ResultSettings { get; private set; }

    public SettingsForm(AppSettings settings, SettingsStore settingsStore)
    {
        _list = new TypificationListBox { Dock = DockStyle.Fill };
        _name = new TextBox();
        _description = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical };
        _active = new CheckBox { Text = "Activo", AutoSize = true };
        _mergePages = new CheckBox { Text = "Fusionar en un solo PDF", AutoSize = true, Checked = true };
        _colorPicker = new ColorSwatchPicker();
        _outputFolder = new TextBox();

        _settingsStore = settingsStore;
        ResultSettings = settings;

        Text = "Configuración de tipificaciones";
        StartPosition = FormStartPosition.CenterParent;
        Width = 920;
        Height = 640;
        MinimumSize = new Size(880, 580);
        MinimizeBox = false;
        AppTheme.StyleDialog(this);

        // The layout must exist before RefreshList fills _list. Setting index 0 then raises
        // SelectedIndexChanged, whose handler is wired in BuildLayout, so the first type is loaded
        // into the editor.
        BuildLayout();
        RefreshList();
        if (_list.Items.Count > 0)
        {
            _list.SelectedIndex = 0;
        }
    }

    private void BuildLayout()
    {
        var left = new Panel
        {
            Dock = DockStyle.Left,
            Width = 368,
            Padding = new Padding(12),
            BackColor = AppTheme.Surface,
        };
        // Draws a one-pixel line along the right edge as the divider between the list and the
        // editor.
        left.Paint += (_, e) =>
        {
            using var pen = new Pen(AppTheme.Border);
            e.Graphics.DrawLine(pen, left.Width - 1, 0, left.Width - 1, left.Height);
        };

        var title = new Label
        {
            Text = "Tipificaciones",
            Dock = DockStyle.Top,
            Height = 28,
            Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold),
            ForeColor = AppTheme.LabelField,
        };
        var hint = new Label
        {
            Text = "Código en negrita · significado debajo",
            Dock = DockStyle.Top,
            Height = 20,
            ForeColor = AppTheme.TextMuted,
            Font = new Font("Segoe UI", 8.5F),
        };

        var buttons = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 44,
            ColumnCount = 4,
            RowCount = 1,
            Padding = new Padding(0, 8, 0, 0),
        };
        // Add and Remove take 40% of the width each, and the two arrow buttons take 10% each.
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 10F));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 10F));

        var add = new Button { Text = "Agregar", Dock = DockStyle.Fill, Margin = new Padding(0, 0, 4, 0) };
        var remove = new Button { Text = "Eliminar", Dock = DockStyle.Fill, Margin = new Padding(2, 0, 2, 0) };
        var up = new Button { Text = "▲", Dock = DockStyle.Fill, Margin = new Padding(2, 0, 2, 0) };
        var down = new Button { Text = "▼", Dock = DockStyle.Fill, Margin = new Padding(4, 0, 0, 0) };

        AppTheme.StyleButton(add, AppTheme.ButtonStyle.Primary);
        AppTheme.StyleButton(remove, AppTheme.ButtonStyle.Secondary);
        AppTheme.StyleButton(up, AppTheme.ButtonStyle.Ghost);
        AppTheme.StyleButton(down, AppTheme.ButtonStyle.Ghost);

        var listTips = new ToolTip();
        listTips.SetToolTip(up, "Subir en la lista");
        listTips.SetToolTip(down, "Bajar en la lista");
        listTips.SetToolTip(add, "Agregar tipificación");
        listTips.SetToolTip(remove, "Eliminar tipificación seleccionada");

        buttons.Controls.Add(add, 0, 0);
        buttons.Controls.Add(remove, 1, 0);
        buttons.Controls.Add(up, 2, 0);
        buttons.Controls.Add(down, 3, 0);

        var listHost = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(0, 6, 0, 0),
        };
        listHost.Controls.Add(_list);

        // Docked controls are laid out starting from the last one added. The title therefore sits
        // at the very top with the hint below it, the buttons stay at the bottom, and the
        // fill-docked list host takes whatever space remains.
        left.Controls.Add(listHost);
        left.Controls.Add(buttons);
        left.Controls.Add(hint);
        left.Controls.Add(title);

        var right = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16, 12, 16, 12),
            BackColor = AppTheme.Background,
        };

        var editorCard = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = AppTheme.Surface,
            Padding = new Padding(16),
        };
        editorCard.Paint += (_, e) =>
        {
            using var pen = new Pen(AppTheme.Border);
            e.Graphics.DrawRectangle(pen, 0, 0, editorCard.Width - 1, editorCard.Height - 1);
        };

        var editorTitle = new Label
        {
            Text = "Editar tipificación seleccionada",
            Dock = DockStyle.Top,
            Height = 28,
            Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold),
            ForeColor = AppTheme.TextPrimary,
        };

        var codeLabel = new Label { Text = "Código (nombre del archivo PDF)", AutoSize = true, Margin = new Padding(0, 8, 0, 4) };
        AppTheme.StyleLabel(codeLabel, accent: true);
        var meaningLabel = new Label { Text = "Significado completo", AutoSize = true, Margin = new Padding(0, 12, 0, 4) };
        AppTheme.StyleLabel(meaningLabel, accent: true);
        var outputLabel = new Label { Text = "Carpeta base de salida", AutoSize = true, Margin = new Padding(0, 12, 0, 4) };
        AppTheme.StyleLabel(outputLabel, accent: true);
        // The output folder field is filled once here and read back only in TrySave, not on each
        // keystroke like the type fields.
        _outputFolder.Text = ResultSettings.OutputBaseFolder;

        var namePanel = AppTheme.WrapInput(_name, 36);
        var descPanel = AppTheme.WrapInput(_description, 120);
        var outputPanel = AppTheme.WrapInput(_outputFolder, 36);

        AppTheme.StyleCheckBox(_active);
        AppTheme.StyleCheckBox(_mergePages);
        var options = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = true,
            Padding = new Padding(0, 10, 0, 0),
            MaximumSize = new Size(520, 0),
        };
        options.Controls.Add(_active);
        options.Controls.Add(_mergePages);
        options.Controls.Add(_colorPicker);

        var editorBody = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            Padding = new Padding(0, 8, 0, 0),
        };
        editorBody.Controls.Add(codeLabel, 0, 0);
        editorBody.Controls.Add(namePanel, 0, 1);
        editorBody.Controls.Add(meaningLabel, 0, 2);
        editorBody.Controls.Add(descPanel, 0, 3);
        editorBody.Controls.Add(options, 0, 4);
        editorBody.Controls.Add(outputLabel, 0, 5);
        editorBody.Controls.Add(outputPanel, 0, 6);
        // Rows alternate auto-sized labels with fixed-height input rows of 38 and 122 pixels,
        // slightly taller than the 36 and 120 passed to WrapInput.
        editorBody.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        editorBody.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        editorBody.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        editorBody.RowStyles.Add(new RowStyle(SizeType.Absolute, 122));
        editorBody.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        editorBody.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        editorBody.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));

        editorCard.Controls.Add(editorBody);
        editorCard.Controls.Add(editorTitle);

        var footer = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            Padding = new Padding(0, 10, 0, 0),
            BackColor = AppTheme.Background,
        };
        var ok = new Button { Text = "Guardar cambios", Width = 140, Height = 38 };
        var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Width = 100, Height = 38 };
        var restorePlantilla = new Button { Text = "Restaurar plantilla", Width = 160, Height = 38 };
        AppTheme.StyleButton(ok, AppTheme.ButtonStyle.Accent);
        AppTheme.StyleButton(cancel, AppTheme.ButtonStyle.Secondary);
        AppTheme.StyleButton(restorePlantilla, AppTheme.ButtonStyle.Ghost);

        var footerButtons = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
        };
        // With right-to-left flow, the first button added (OK) ends up rightmost and Cancel sits
        // to its left.
        footerButtons.Controls.Add(ok);
        footerButtons.Controls.Add(cancel);
        // Restore is docked to the left while the OK and Cancel group is docked to the right, so
        // they sit at opposite ends of the footer.
        restorePlantilla.Dock = DockStyle.Left;
        footer.Controls.Add(footerButtons);
        footer.Controls.Add(restorePlantilla);

        right.Controls.Add(footer);
        right.Controls.Add(editorCard);
        // BringToFront puts the fill-docked card last in docking order, so the bottom footer is
        // placed first and the card fills the space above it.
        editorCard.BringToFront();

        Controls.Add(right);
        Controls.Add(left);

        AcceptButton = ok;
        CancelButton = cancel;

        add.Click += (_, _) => AddType();
        remove.Click += (_, _) => RemoveType();
        up.Click += (_, _) => MoveSelected(-1);
        down.Click += (_, _) => MoveSelected(1);
        restorePlantilla.Click += (_, _) => RestoreDefaults();
        // A selection change both flushes the previously edited type and loads the newly selected
        // one.
        _list.SelectedIndexChanged += (_, _) => LoadSelectedType();
        _colorPicker.ColorPickRequested += (_, _) => PickColor();
        // Each keystroke or toggle writes straight into the edited type, so the list repaints with
        // the current text.
        _name.TextChanged += (_, _) => ApplyEditorToSelected();
        _description.TextChanged += (_, _) => ApplyEditorToSelected();
        _active.CheckedChanged += (_, _) => ApplyEditorToSelected();
        _mergePages.CheckedChanged += (_, _) => ApplyEditorToSelected();

        // Any close other than OK, including Cancel, Esc or the window button, still writes
        // pending editor values into the type. The OK path has already flushed inside TrySave.
        FormClosing += (_, e) =>
        {
            if (DialogResult == DialogResult.OK)
            {
                return;
            }

            FlushEditorToType();
        };

        // The OK button has no preset DialogResult, so the dialog closes only after a successful
        // save. If validation fails, the message is shown and the dialog stays open.
        ok.Click += (_, _) =>
        {
            if (TrySave())
            {
                DialogResult = DialogResult.OK;
            }
        };
    }

    /// <summary>
    /// Copies every editor field into the type identified by _editingTypeId, trimming the name and
    /// description. It does nothing while the editor is loading, when no type is being edited, or
    /// when that id is no longer in DocumentTypes, for example after a removal or a template
    /// restore.
    /// </summary>
    private void FlushEditorToType()
    {
        if (_loadingEditor || _editingTypeId is null)
        {
            return;
        }

        var type = ResultSettings.DocumentTypes.FirstOrDefault(t => t.Id == _editingTypeId);
        if (type is null)
        {
            return;
        }

        type.Name = _name.Text.Trim();
        type.Description = _description.Text.Trim();
        type.Active = _active.Checked;
        type.MergePages = _mergePages.Checked;
        type.Color = ColorParser.ToHex(_selectedColor);
    }

    private void RefreshList()
    {
        // The id is captured before Items.Clear because clearing the items can drop the current
        // selection.
        var selectedId = _editingTypeId ?? GetSelectedType()?.Id;
        _list.Items.Clear();
        foreach (var type in ResultSettings.DocumentTypes.OrderBy(t => t.SortOrder))
        {
            _list.Items.Add(type);
        }

        if (selectedId is not null)
        {
            // The index is looked up in DocumentTypes itself. Setting SelectedIndex raises
            // SelectedIndexChanged, so restoring the selection also reloads the editor.
            var idx = ResultSettings.DocumentTypes.FindIndex(t => t.Id == selectedId);
            if (idx >= 0)
            {
                _list.SelectedIndex = idx;
            }
        }
    }

    private DocumentType? GetSelectedType() => _list.SelectedItem as DocumentType;

    /// <summary>
    /// Flushes the outgoing type first, then fills the editor from the new selection under the
    /// _loadingEditor guard. The finally block clears the guard even if a setter throws. With
    /// nothing selected, only the name and description are cleared; the checkboxes and color keep
    /// their last values.
    /// </summary>
    private void LoadSelectedType()
    {
        FlushEditorToType();
        _loadingEditor = true;
        try
        {
            var type = GetSelectedType();
            _editingTypeId = type?.Id;
            if (type is null)
            {
                _name.Text = string.Empty;
                _description.Text = string.Empty;
                return;
            }

            _name.Text = type.Name;
            _description.Text = type.Description;
            _active.Checked = type.Active;
            _mergePages.Checked = type.MergePages;
            // ParseOrDefault is given gray as its fallback, matching the field's initial value.
            _selectedColor = ColorParser.ParseOrDefault(type.Color, Color.Gray);
            _colorPicker.SetColor(_selectedColor);
        }
        finally
        {
            _loadingEditor = false;
        }
    }

    private void ApplyEditorToSelected()
    {
        if (_loadingEditor)
        {
            return;
        }

        FlushEditorToType();
        // Repaints the list so the edited code and meaning appear at once.
        _list.Invalidate();
    }

    private void AddType()
    {
        FlushEditorToType();
        var type = new DocumentType
        {
            Name = "NUEVO",
            Description = "Nueva tipificación",
            SortOrder = ResultSettings.DocumentTypes.Count,
            Color = "#607D8B",
            Active = true,
            MergePages = true,
        };
        ResultSettings.DocumentTypes.Add(type);
        RefreshList();
        _list.SelectedItem = type;
        // Called explicitly after selecting the new item, so the editor shows the new type
        // whatever events the selection raised.
        LoadSelectedType();
    }

    private void RemoveType()
    {
        var type = GetSelectedType();
        if (type is null)
        {
            return;
        }

        var confirm = MessageBox.Show(
            this,
            $"¿Eliminar la tipificación \"{type.Name}\"?",
            "Eliminar",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        ResultSettings.DocumentTypes.Remove(type);
        // Cleared before refreshing, so RefreshList does not try to reselect the removed type and
        // later flushes do not target it.
        _editingTypeId = null;
        // Renumbers the remaining types so the orders stay contiguous. Removing the middle of 0,
        // 1, 2 leaves 0 and 1.
        Reindex();
        RefreshList();
        if (_list.Items.Count > 0)
        {
            _list.SelectedIndex = 0;
            LoadSelectedType();
        }
    }

    /// <summary>
    /// Swaps the selected type with its neighbour in SortOrder order: -1 moves it up, +1 moves it
    /// down, and moves past either end are ignored. Example: with A(0), B(1), C(2), selecting C and
    /// pressing up gives index 2 and newIndex 1. The swap yields A, C, B, Reindex numbers them A0,
    /// C1, B2, and the selection follows to index 1.
    /// </summary>
    private void MoveSelected(int delta)
    {
        FlushEditorToType();
        var index = _list.SelectedIndex;
        if (index < 0)
        {
            return;
        }

        var newIndex = index + delta;
        if (newIndex < 0 || newIndex >= ResultSettings.DocumentTypes.Count)
        {
            return;
        }

        var ordered = ResultSettings.DocumentTypes.OrderBy(t => t.SortOrder).ToList();
        (ordered[index], ordered[newIndex]) = (ordered[newIndex], ordered[index]);
        Reindex(ordered);
        RefreshList();
        _list.SelectedIndex = newIndex;
        LoadSelectedType();
    }

    /// <summary>
    /// Numbers the given list, or DocumentTypes sorted by SortOrder, from 0 to n-1 and makes it the
    /// new DocumentTypes. Afterwards a type's list position and its SortOrder agree.
    /// </summary>
    private void Reindex(List<DocumentType>? ordered = null)
    {
        ordered ??= ResultSettings.DocumentTypes.OrderBy(t => t.SortOrder).ToList();
        for (var i = 0; i < ordered.Count; i++)
        {
            ordered[i].SortOrder = i;
        }

        ResultSettings.DocumentTypes = ordered;
    }

    private void RestoreDefaults()
    {
        var confirm = MessageBox.Show(
            this,
            "¿Restaurar la plantilla oficial del hospital (jun 2026)?\n\n" +
            $"Se reemplazarán todas las tipificaciones por las {DefaultDocumentTypes.TemplateItemCount} de la tabla " +
            "(código, significado completo, color y todas activas).",
            "Restaurar plantilla",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        // The store receives ResultSettings itself, so the restored types appear in this dialog's
        // list. The editing id is then cleared so the old id is neither reselected nor flushed
        // into the new list.
        _settingsStore.RestoreTemplate(ResultSettings);
        _editingTypeId = null;
        RefreshList();
        if (_list.Items.Count > 0)
        {
            _list.SelectedIndex = 0;
            LoadSelectedType();
        }

        MessageBox.Show(
            this,
            $"Plantilla restaurada y guardada ({DefaultDocumentTypes.TemplateItemCount} tipos, todos activos).",
            "Restaurar plantilla",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    private void PickColor()
    {
        // FullOpen shows the custom color section immediately. Only OK changes the color, and
        // ApplyEditorToSelected then writes it to the type.
        using var dialog = new ColorDialog { Color = _selectedColor, FullOpen = true };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _selectedColor = dialog.Color;
            _colorPicker.SetColor(_selectedColor);
            ApplyEditorToSelected();
        }
    }

    /// <summary>
    /// Flushes the editor and takes the trimmed output folder, then validates in order: each name
    /// must pass SettingsValidator and be unique, and at least one type must be active. The first
    /// failure shows a message and returns false without saving, although the flushed edits already
    /// sit in ResultSettings.
    /// </summary>
    private bool TrySave()
    {
        FlushEditorToType();
        ResultSettings.OutputBaseFolder = _outputFolder.Text.Trim();

        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var type in ResultSettings.DocumentTypes)
        {
            if (!SettingsValidator.TryValidateDocumentTypeName(type.Name, out var error))
            {
                MessageBox.Show(this, error, "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // Names are trimmed and compared ignoring case, so "HC" and " hc " count as
            // duplicates.
            if (!names.Add(type.Name.Trim()))
            {
                MessageBox.Show(this, "Ya existe una tipificación con ese nombre.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        if (ResultSettings.DocumentTypes.Count(t => t.Active) == 0)
        {
            MessageBox.Show(this, "Debe haber al menos una tipificación activa.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // SortOrder is normalised to 0..n-1 before the settings are persisted.
        Reindex();
        _settingsStore.Save(ResultSettings);
        return true;
    }
}
