/*
 * Shows four editable report-overview sections as table rows, each with a title, a copy button and
 * a rich text box that grows with its content. LoadReport fills the boxes from a ReportSections
 * while muting the Edited event. Value reads them back, and SaveTo writes that value into the
 * report only when the text really differs. User typing raises Edited, and a copy button raises
 * CopyRequested with its section title.
 */
using System.Windows.Forms;
using System.Drawing;

namespace QUAVARIO;

public sealed class OverviewEditor : UserControl
{
    private readonly TableLayoutPanel table;
    /// <summary>
    /// Positions match `titles`: LoadReport and Value both rely on index 0..3 meaning Anamnese,
    /// Befund, Therapie, Aktueller Zustand.
    /// </summary>
    private readonly RichTextBox[] editors = new RichTextBox[4];
    /// <summary>
    /// Set during LoadReport so programmatic text changes do not raise Edited.
    /// </summary>
    private bool loading;

    public event EventHandler? Edited;
    public event Action<string>? CopyRequested;

    public OverviewEditor()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        AutoScroll = true;
        table = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            RowCount = 4,
            Padding = new Padding(0, 4, 0, 16),
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 76));
        string[] titles = { "Anamnese", "Befund", "Therapie", "Aktueller Zustand" };
        for (int index = 0; index < editors.Length; index++)
        {
            // Copied per iteration because the click handler needs its own row, not the loop
            // variable's final value.
            int row = index;
            // Alternates the same two colors as the CellPaint handler, so each editor blends into
            // its painted row.
            var rowColor = index % 2 == 0 ? Color.White : Color.FromArgb(247, 248, 249);
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var label = new Label
            {
                Text = titles[index],
                AutoSize = true,
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                Margin = new Padding(20, 22, 8, 22),
                ForeColor = AppTheme.Ink,
                BackColor = Color.Transparent,
            };
            var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.Transparent };
            var copy = new Button
            {
                Name = "copy" + titles[index],
                Text = "Kopieren",
                AccessibleName = titles[index] + " kopieren",
            };
            AppTheme.Button(copy, "copy");
            copy.Margin = new Padding(20, 0, 8, 20);
            // Sends the section title, not the text; the receiver has to look up the content
            // itself.
            copy.Click += (_, _) => CopyRequested?.Invoke(titles[row]);
            actions.Controls.Add(label);
            actions.Controls.Add(copy);
            var editor = new RichTextBox
            {
                Name = "overview" + titles[index],
                AccessibleName = titles[index],
                BorderStyle = BorderStyle.None,
                DetectUrls = false,
                Font = new Font("Segoe UI", 11),
                BackColor = rowColor,
                ForeColor = AppTheme.Ink,
                WordWrap = true,
                ScrollBars = RichTextBoxScrollBars.None,
                Dock = DockStyle.Top,
                Height = 60,
                Margin = new Padding(12, 22, 22, 22),
                MaxLength = 0,
            };
            // The height is the content height plus 12 with a floor of 52, e.g. 80 gives 92 and 30
            // gives 52. The check skips assigning an unchanged height.
            editor.ContentsResized += (_, e) =>
            {
                int height = Math.Max(52, e.NewRectangle.Height + 12);
                if (editor.Height != height)
                    editor.Height = height;
            };
            // Mono's RichTextBox never raises ContentsResized; there the height follows the measured text.
            EventHandler fit = (_, _) => editor.Height = Math.Max(52, TextRenderer.MeasureText(editor.Text, editor.Font,
                new Size(editor.ClientSize.Width, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height + 12);
            // The measured-text fallback is attached only when the Mono runtime type exists.
            if (Type.GetType("Mono.Runtime") is not null) { editor.TextChanged += fit; editor.Resize += fit; }
            editor.TextChanged += (_, _) => { if (!loading) Edited?.Invoke(this, EventArgs.Empty); };
            // Ctrl+V is handled here and the default paste suppressed, so only Unicode plain text
            // is inserted at the selection. Nothing happens when the clipboard holds no text.
            editor.KeyDown += (_, e) =>
            {
                if (e.Control && e.KeyCode == Keys.V)
                {
                    e.SuppressKeyPress = true;
                    if (Clipboard.ContainsText())
                        editor.SelectedText = Clipboard.GetText(TextDataFormat.UnicodeText);
                }
            };
            editors[index] = editor;
            table.Controls.Add(actions, 0, row);
            table.Controls.Add(editor, 1, row);
        }
        table.CellPaint += (_, e) =>
        {
            using var brush = new SolidBrush(e.Row % 2 == 0 ? Color.White : Color.FromArgb(247, 248, 249));
            e.Graphics.FillRectangle(brush, e.CellBounds);
        };
        Controls.Add(table);
    }

    public void LoadReport(ReportSections report)
    {
        loading = true;
        var o = ReportOverview.From(report);
        // A null current-state section loads as an empty box.
        string[] values = { o.Anamnese, o.Befund, o.Therapie, o.AktuellerZustand ?? "" };
        for (int index = 0; index < editors.Length; index++)
            if (editors[index].Text != values[index])
                editors[index].Text = values[index];
        loading = false;
    }

    /// <summary>
    /// The third constructor argument is always empty, so the third editor maps to the fourth
    /// argument and the fourth editor to the fifth.
    /// </summary>
    public ReportOverview Value => new(
        editors[0].Text, editors[1].Text,
        "", editors[2].Text, editors[3].Text);

    public void SaveTo(ReportSections report)
    {
        var edited = Value;
        var original = ReportOverview.From(report);
        // Carriage returns are ignored, so "a\r\nb" and "a\nb" compare equal. Without a real
        // change, neither Overview nor ManuallyEdited is touched.
        if (edited.ToText().Replace("\r", "") == original.ToText().Replace("\r", ""))
            return;
        report.Overview = edited;
        report.ManuallyEdited = true;
    }
}
