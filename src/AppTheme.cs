/*
 * Supplies the shared color palette, control styling and code-drawn button glyphs for the Windows
 * Forms interface. Apply walks a control tree recursively and restyles each control by its runtime
 * type. Button gives a single button a flat look plus a glyph produced by Icon. The application
 * icon is read once from an embedded resource and cached for every later use.
 */
namespace QUAVARIO;

internal static class AppTheme
{
    public static readonly Color Ink = Color.FromArgb(30, 49, 64);
    public static readonly Color Accent = Color.FromArgb(16, 117, 110);
    public static readonly Color Canvas = Color.FromArgb(242, 246, 248);
    public static readonly Color Muted = Color.FromArgb(91, 111, 124);

    public static void Apply(Control root)
    {
        // Every non-button gets Ink text before the type checks below, so the label rule can still
        // override it; buttons keep the colors that Button assigns.
        if (root is not System.Windows.Forms.Button)
            root.ForeColor = Ink;
        if (root is Form form)
        {
            form.BackColor = Canvas;
            form.Icon = ApplicationIcon;
        }
        if (root is TabPage)
            root.BackColor = Color.White;
        if (root is TextBox text)
        {
            text.BorderStyle = BorderStyle.FixedSingle;
            text.BackColor = text.ReadOnly ? Canvas : Color.White;
            // Only multiline boxes get the larger font, and a new Font object is created on each
            // call.
            if (text.Multiline)
                text.Font = new Font("Segoe UI", 11);
        }
        if (root is Label label)
            label.ForeColor = label.Text == "QUAVARIO" ? Accent : Muted;
        if (root is TabControl tabs)
        {
            tabs.Padding = new Point(10, 7);
            // Owner drawing leaves the DrawItem handler below to paint each tab header completely:
            // background, underline and text.
            tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
            tabs.DrawItem += (_, e) =>
            {
                // The selected tab gets a white face and a 3-pixel Accent underline two pixels
                // above its bottom edge, inset 3 pixels on each side; other tabs get Canvas.
                var selected = e.Index == tabs.SelectedIndex;
                using var background = new SolidBrush(selected ? Color.White : Canvas);
                e.Graphics.FillRectangle(background, e.Bounds);
                if (selected)
                    using (var accent = new Pen(Accent, 3))
                        e.Graphics.DrawLine(accent, e.Bounds.Left + 3, e.Bounds.Bottom - 2,
                            e.Bounds.Right - 3, e.Bounds.Bottom - 2);
                // The Enabled check comes before the selection check, so a disabled tab stays
                // GrayText even when selected; NoPrefix shows an ampersand in a title literally.
                TextRenderer.DrawText(
                    e.Graphics,
                    tabs.TabPages[e.Index].Text,
                    tabs.Font,
                    e.Bounds,
                    !tabs.TabPages[e.Index].Enabled ? SystemColors.GrayText : selected ? Accent : Muted,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
            };
        }
        if (root is DataGridView grid)
        {
            grid.BackgroundColor = Color.White;
            grid.BorderStyle = BorderStyle.None;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Canvas;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Ink;
            grid.RowTemplate.Height = 32;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(218, 239, 235);
            grid.DefaultCellStyle.SelectionForeColor = Ink;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 251);
        }
        // Recursion reaches nested containers, so calling Apply on a form styles every control
        // present at that moment.
        foreach (Control child in root.Controls) Apply(child);
    }

    public static void Button(Button button, string icon = "document", bool primary = false)
    {
        button.AutoSize = true;
        button.MinimumSize = new Size(0, 38);
        button.Padding = new Padding(10, 5, 10, 5);
        button.Margin = new Padding(0, 3, 10, 3);
        button.FlatStyle = FlatStyle.Flat;
        // A primary button gets an Accent fill, white text and a white glyph with no border; other
        // buttons are white with Ink text, a 1-pixel border and an Accent glyph.
        button.FlatAppearance.BorderSize = primary ? 0 : 1;
        button.FlatAppearance.BorderColor = Color.FromArgb(207, 219, 224);
        button.BackColor = primary ? Accent : Color.White;
        button.ForeColor = primary ? Color.White : Ink;
        button.UseVisualStyleBackColor = false;
        button.TextImageRelation = TextImageRelation.ImageBeforeText;
        button.ImageAlign = ContentAlignment.MiddleLeft;
        // The previous image is disposed before it is replaced, so restyling a button frees the
        // old bitmap; the Disposed handler frees the current one along with the button.
        button.Image?.Dispose();
        button.Image = Icon(icon, primary ? Color.White : Accent);
        button.Disposed += (_, _) => button.Image?.Dispose();
    }

    /// <summary>Ohne externe Ressourcen, damit jede Schaltfläche ihre eigene, farbechte Grafik besitzt.</summary>
    public static Bitmap Icon(string kind, Color color)
    {
        // Each call returns a new 24-by-24 bitmap owned by the caller; only the graphics object
        // and the pen are released here.
        var bitmap = new Bitmap(24, 24);
        using var g = Graphics.FromImage(bitmap);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var pen = new Pen(color, 1.8f)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round,
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round
        };
        switch (kind)
        {
            case "record":
                g.DrawEllipse(pen, 6, 6, 12, 12);
                using (var fill = new SolidBrush(color)) g.FillEllipse(fill, 9, 9, 6, 6);
                break;
            case "stop":
                g.DrawRectangle(pen, 6, 6, 12, 12);
                break;
            case "cancel":
                g.DrawLine(pen, 6, 6, 18, 18);
                g.DrawLine(pen, 18, 6, 6, 18);
                break;
            case "play":
                g.DrawPolygon(pen, [new Point(8, 5), new Point(19, 12), new Point(8, 19)]);
                break;
            case "refresh":
                g.DrawArc(pen, 5, 5, 14, 14, 40, 280);
                g.DrawLines(pen, [new Point(19, 4), new Point(19, 9), new Point(14, 9)]);
                break;
            case "settings":
                g.DrawEllipse(pen, 5, 5, 14, 14);
                g.DrawEllipse(pen, 9, 9, 6, 6);
                // Eight ticks at 45-degree steps run from radius 8 to radius 10 around (12,12);
                // for i = 2 the angle is π/2, which gives a line from (12,20) to (12,22).
                for (var i = 0; i < 8; i++)
                {
                    var angle = i * Math.PI / 4;
                    g.DrawLine(pen, 12 + (float)(Math.Cos(angle) * 8), 12 + (float)(Math.Sin(angle) * 8), 12 + (float)(Math.Cos(angle) * 10), 12 + (float)(Math.Sin(angle) * 10));
                }
                break;
            case "folder":
                g.DrawLines(pen, [new Point(3, 19), new Point(3, 5), new Point(10, 5), new Point(12, 8), new Point(21, 8), new Point(21, 19), new Point(3, 19)]);
                break;
            case "spark":
                g.DrawPolygon(pen, [new Point(12, 3), new Point(15, 9), new Point(21, 12), new Point(15, 15), new Point(12, 21), new Point(9, 15), new Point(3, 12), new Point(9, 9)]);
                break;
            case "copy":
                g.DrawRectangle(pen, 8, 7, 12, 14);
                g.DrawLines(pen, [new Point(5, 17), new Point(3, 17), new Point(3, 3), new Point(15, 3)]);
                break;
            // Unrecognized kinds, including the default document, draw a page outline with text
            // lines at y = 8, 12 and 16.
            default:
                g.DrawRectangle(pen, 5, 3, 14, 18);
                for (var y = 8; y <= 16; y += 4) g.DrawLine(pen, 8, y, 16, y);
                break;
        }
        return bitmap;
    }

    /// <summary>
    /// The icon loads only on first access, and a missing resource throws InvalidOperationException
    /// at that point. A clone is returned because the loaded icon and its stream are disposed when
    /// the factory exits.
    /// </summary>
    static readonly Lazy<Icon> applicationIcon = new(() =>
    {
        using var stream = typeof(AppTheme).Assembly.GetManifestResourceStream("QUAVARIO.Assets.QUAVARIO.ico")
            ?? throw new InvalidOperationException("Das QUAVARIO-Programmsymbol fehlt.");
        using var icon = new Icon(stream);
        return (Icon)icon.Clone();
    });
    public static Icon ApplicationIcon => applicationIcon.Value;
}
