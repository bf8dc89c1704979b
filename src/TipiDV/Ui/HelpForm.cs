/*
 * Builds the fixed-size help and about dialog: absolutely positioned labels for the title,
 * version, author contact, a usage note and a numbered quick-use guide, above a docked footer that
 * holds the close button. The version text is the executing assembly's Major.Minor.Build, or
 * "1.0.0" when the assembly reports no version. Clicking the phone label copies the number to the
 * clipboard and confirms with a message box. The dialog holds no other state, and the close button
 * returns DialogResult.OK.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace TipificadorPDF.Ui;

internal sealed class HelpForm : Form
{
    public HelpForm()
    {
        AppTheme.StyleDialog(this);
        Text = "Ayuda — TipiDV";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        Width = 540;
        Height = 520;

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        var versionText = version is null ? "1.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";

        var title = new Label
        {
            Text = "TipiDV",
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 18f, FontStyle.Bold),
            ForeColor = AppTheme.PrimaryDark,
            Location = new Point(24, 20),
        };

        var subtitle = new Label
        {
            Text = "Tipificador de soportes PDF  ·  v" + versionText,
            AutoSize = true,
            ForeColor = AppTheme.TextMuted,
            Font = new Font("Segoe UI", 9.5f),
            Location = new Point(24, 52),
        };

        // The year shown is read from the system clock each time the form is built.
        var developedBy = new Label
        {
            Text = $"Software desarrollado por  ·  {DateTime.Now.Year}",
            AutoSize = true,
            ForeColor = AppTheme.LabelField,
            Font = new Font("Segoe UI", 9.25f),
            Location = new Point(24, 88),
        };

        var nameLabel = new Label
        {
            Text = "Ing. Carlos Mendoza",
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold),
            ForeColor = AppTheme.TextPrimary,
            Location = new Point(24, 108),
        };

        var phoneLabel = new Label
        {
            Text = "Cel. 3001234567",
            AutoSize = true,
            Font = new Font("Segoe UI", 10.5f),
            ForeColor = AppTheme.Accent,
            Cursor = Cursors.Hand,
            Location = new Point(24, 134),
        };
        // The label looks like a link (hand cursor, accent color) but does anything only through
        // this click handler.
        phoneLabel.Click += (_, _) => CopyPhone();

        var usageTitle = new Label
        {
            Text = "Uso rápido",
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold),
            ForeColor = AppTheme.LabelField,
            Location = new Point(24, 172),
        };

        var copyright = new Label
        {
            Text = "© Carlos Mendoza · Uso gratuito para cualquier entidad · Solo el autor puede modificar el software",
            AutoSize = true,
            ForeColor = AppTheme.TextMuted,
            Font = new Font("Segoe UI", 8f),
            Location = new Point(24, 154),
        };

        // The label keeps its fixed 460×220 size and wraps long lines inside it; any text beyond
        // that box is cut off rather than growing the label.
        var steps = new Label
        {
            Text =
                "1. Cargar PDF — seleccione uno o varios archivos.\n" +
                "2. Escanear — elija el escáner instalado (WIA/TWAIN, cualquier marca).\n" +
                "3. Elija cada página en la franja inferior y asígnele un tipo (barra izquierda).\n" +
                "4. Ctrl + clic — seleccionar varias páginas a la vez.\n" +
                "5. Mayús + clic — seleccionar un rango de páginas.\n" +
                "6. Botón ✕ en la miniatura o tecla Supr — eliminar página(s) de la sesión.\n" +
                "7. Procesar — indique prefijo de factura y carpeta de salida.\n" +
                "8. Los PDF se guardan por código (ej. FEV.pdf, HAM.pdf).\n" +
                "9. Configuración — editar tipificaciones o Restaurar plantilla del hospital.",
            Location = new Point(24, 196),
            Size = new Size(460, 220),
            ForeColor = AppTheme.TextMuted,
            Font = new Font("Segoe UI", 9.25f),
        };

        // A one-pixel-high panel in the border color serves as a horizontal rule.
        var divider = new Panel
        {
            Location = new Point(24, 164),
            Size = new Size(492, 1),
            BackColor = AppTheme.Border,
        };

        var footer = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            Padding = new Padding(16, 10, 16, 10),
            BackColor = AppTheme.Surface,
        };
        // Paints a line along the top edge of the footer to separate it from the content above.
        footer.Paint += (_, e) =>
        {
            using var pen = new Pen(AppTheme.Border);
            e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
        };

        var close = new Button { Text = "Cerrar", DialogResult = DialogResult.OK, Width = 110, Height = 36 };
        AppTheme.StyleButton(close, AppTheme.ButtonStyle.Primary);
        close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // This first position uses the footer's width before layout. The Resize handler below
        // recomputes x as footer width minus button width minus 16 to keep the button
        // right-aligned, so a 524-pixel footer puts the 110-pixel button at x=398.
        close.Location = new Point(footer.Width - 126, 10);
        footer.Controls.Add(close);
        footer.Resize += (_, _) => close.Location = new Point(footer.Width - close.Width - 16, 10);

        var content = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(0),
        };
        content.Controls.AddRange(new Control[]
        {
            title,
            subtitle,
            developedBy,
            nameLabel,
            phoneLabel,
            copyright,
            divider,
            usageTitle,
            steps,
        });

        Controls.Add(footer);
        Controls.Add(content);
        // Enter closes the dialog through the close button.
        AcceptButton = close;
    }

    private void CopyPhone()
    {
        // Failures from either the clipboard call or the confirmation box land in the catch below,
        // and nothing is shown to the user then.
        try
        {
            Clipboard.SetText("3001234567");
            MessageBox.Show(this, "Número copiado al portapapeles.", "Contacto",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch
        {
            // Clipboard puede fallar en sesiones remotas.
        }
    }
}
