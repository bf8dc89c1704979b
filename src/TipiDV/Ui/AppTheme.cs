/*
 * Central light theme for the WinForms screens: a read-only color palette plus static helpers that
 * set colors, fonts, sizing and flat borders on buttons, text boxes, labels, check boxes, list
 * boxes and dialogs. Forms call these helpers while building their controls, so the palette is the
 * shared state behind every screen. StyleCompactButton runs on top of StyleButton, and WrapInput
 * runs StyleInput and then removes the box's own border, so each depends on the base helper
 * running first.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TipificadorPDF.Ui;

internal static class AppTheme
{
    /// <summary>
    /// Picks the color set used in StyleButton; the switch handles Ghost through its default
    /// branch, which also catches any value it does not list.
    /// </summary>
    public enum ButtonStyle
    {
        Primary,
        Accent,
        Secondary,
        Ghost,
    }

    // ——— Professional Light (blanco, negro, naranja) ———
    public static readonly Color Background = Color.FromArgb(243, 244, 246);
    public static readonly Color Surface = Color.White;
    public static readonly Color SurfaceRaised = Color.FromArgb(249, 250, 251);
    public static readonly Color Sidebar = Color.White;
    public static readonly Color PreviewBg = Color.FromArgb(229, 231, 235);

    public static readonly Color TextPrimary = Color.FromArgb(17, 24, 39);
    public static readonly Color TextMuted = Color.FromArgb(107, 114, 128);
    public static readonly Color LabelField = Color.FromArgb(55, 65, 81);

    public static readonly Color Primary = Color.FromArgb(242, 108, 32);
    public static readonly Color PrimaryDark = Color.FromArgb(220, 90, 20);
    public static readonly Color PrimaryLight = Color.FromArgb(255, 237, 224);

    public static readonly Color Accent = Color.FromArgb(36, 122, 43);
    public static readonly Color AccentHover = Color.FromArgb(45, 140, 52);

    public static readonly Color Border = Color.FromArgb(209, 213, 219);
    public static readonly Color InputBg = Color.White;
    public static readonly Color InputBorder = Color.FromArgb(156, 163, 175);

    public static readonly Color ListHover = Color.FromArgb(243, 244, 246);
    public static readonly Color ListSelected = Color.FromArgb(255, 247, 237);
    public static readonly Color ListSelectedBorder = Color.FromArgb(242, 108, 32);

    public static readonly Color WarningSoft = Color.FromArgb(255, 251, 235);
    public static readonly Color WarningBorder = Color.FromArgb(251, 191, 36);

    /// <summary>
    /// Sets every visual property the helpers touch, so restyling a button with another style fully
    /// replaces its look. Each call creates a new Font instance.
    /// </summary>
    public static void StyleButton(Button button, ButtonStyle style)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.Cursor = Cursors.Hand;
        button.Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Regular);
        button.AutoSize = true;
        button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // With AutoSize on, the button's width follows its text plus 18 pixels of padding on each
        // side, while this keeps it at least 38 pixels tall.
        button.MinimumSize = new Size(0, 38);
        button.Padding = new Padding(18, 0, 18, 0);
        button.Margin = new Padding(0, 0, 8, 0);
        button.AutoEllipsis = false;
        button.UseVisualStyleBackColor = false;
        button.Image = null;
        button.TextImageRelation = TextImageRelation.Overlay;

        // The tuple order is background, text, hover, border. Primary and Accent reuse their hover
        // color as the border, and Ghost's transparent background lets it blend into its
        // container.
        var (bg, fg, hover, border) = style switch
        {
            ButtonStyle.Primary => (Primary, Color.White, PrimaryDark, PrimaryDark),
            ButtonStyle.Accent => (Accent, Color.White, AccentHover, AccentHover),
            ButtonStyle.Secondary => (Surface, TextPrimary, SurfaceRaised, Border),
            _ => (Color.Transparent, TextPrimary, ListHover, Border),
        };

        button.BackColor = bg;
        button.ForeColor = fg;
        // Only Ghost buttons lose the outline; all other styles keep a 1-pixel border in the
        // chosen border color.
        button.FlatAppearance.BorderSize = style == ButtonStyle.Ghost ? 0 : 1;
        button.FlatAppearance.BorderColor = border;
        button.FlatAppearance.MouseOverBackColor = hover;
        // The pressed color is the hover color darkened slightly by ControlPaint.Dark with a 0.04
        // factor, so a click looks different from a hover.
        button.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(hover, 0.04f);
    }

    /// <summary>
    /// The base style must run first because it turns AutoSize on and sets padding; the next lines
    /// override both to pin the button to the exact width and height given.
    /// </summary>
    public static void StyleCompactButton(Button button, ButtonStyle style, int width, int height)
    {
        StyleButton(button, style);
        button.AutoSize = false;
        button.AutoSizeMode = AutoSizeMode.GrowOnly;
        button.Width = width;
        button.Height = height;
        button.Padding = Padding.Empty;
        button.Margin = new Padding(0, 0, 4, 0);
        button.TextAlign = ContentAlignment.MiddleCenter;
    }

    public static void StyleInput(TextBox textBox)
    {
        textBox.BackColor = InputBg;
        textBox.ForeColor = TextPrimary;
        textBox.BorderStyle = BorderStyle.FixedSingle;
        textBox.Font = new Font("Segoe UI", 10f);
    }

    /// <summary>
    /// Un solo contorno gris alrededor del campo (sin líneas naranjas superpuestas).
    /// </summary>
    public static Panel WrapInput(TextBox textBox, int height = 36)
    {
        // The panel's background shows through its 1-pixel padding as the visible outline, and the
        // text box fills the inside. The caller must add the returned panel, not the text box, to
        // its layout.
        var shell = new Panel
        {
            BackColor = InputBorder,
            Padding = new Padding(1),
            Height = height,
            Dock = DockStyle.Top,
        };
        StyleInput(textBox);
        // StyleInput has just set FixedSingle; removing it here prevents a double outline inside
        // the shell.
        textBox.BorderStyle = BorderStyle.None;
        textBox.Dock = DockStyle.Fill;
        textBox.Margin = Padding.Empty;
        shell.Controls.Add(textBox);
        return shell;
    }

    public static void StyleDialog(Form form)
    {
        form.BackColor = Background;
        form.ForeColor = TextPrimary;
        form.Font = new Font("Segoe UI", 9.5f);
    }

    public static void StyleLabel(Label label, bool muted = false, bool field = false, bool accent = false)
    {
        // Precedence is accent, then field, then muted, then default. For example,
        // StyleLabel(label, muted: true, field: true) ends up LabelField, not TextMuted.
        label.ForeColor = accent ? PrimaryDark : field ? LabelField : muted ? TextMuted : TextPrimary;
        // Field and accent labels get bold 9.5-point text; every other label gets regular
        // 9.25-point text.
        label.Font = new Font("Segoe UI", field || accent ? 9.5f : 9.25f, field || accent ? FontStyle.Bold : FontStyle.Regular);
    }

    public static void StyleCheckBox(CheckBox checkBox)
    {
        checkBox.ForeColor = TextPrimary;
        checkBox.BackColor = Color.Transparent;
        checkBox.Font = new Font("Segoe UI", 9.25f, FontStyle.Regular);
    }

    public static void StyleListBox(ListBox listBox)
    {
        listBox.BackColor = Surface;
        listBox.ForeColor = TextPrimary;
        listBox.BorderStyle = BorderStyle.FixedSingle;
        listBox.Font = new Font("Segoe UI", 9.25f);
    }
}
