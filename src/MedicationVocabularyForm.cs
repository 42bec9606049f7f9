/*
 * Lets the user build a comma-separated list of medication names from MedicationVocabulary.Entries
 * and returns it through Vocabulary. The search box filters the list box, and picks go into the
 * selected list. UpdateSelection then mirrors that list into the read-only text box and the usage
 * label. A name is refused if adding it would push the joined text past
 * MedicationVocabulary.MaxPromptBytes in UTF-8. Only the accept button replaces Vocabulary,
 * applying BuildPrompt to the shown text; cancelling keeps the value passed in.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace QUAVARIO;

/// <summary>Searchable picker for the prepared local medication word list. No network request.</summary>
public sealed class MedicationVocabularyForm : Form {
    /// <summary>
    /// Holds the constructor argument until the accept button overwrites it, so callers can read it
    /// whatever the dialog result.
    /// </summary>
    public string Vocabulary { get; private set; }
    private readonly TextBox selection, search;
    /// <summary>
    /// Names in the order they were added; the selection text box is always rebuilt from this list
    /// and never edited directly.
    /// </summary>
    private readonly List<string> selected;
    private readonly Label count;
    private readonly ListBox list;
    private readonly Label source;
    private readonly FlowLayoutPanel buttons;

    public MedicationVocabularyForm(string current) {
        Vocabulary = current;
        Text = "QUAVARIO · Medikamentennamen auswählen";
        ClientSize = new(740, 670);
        MinimumSize = new(600, 520);
        StartPosition = FormStartPosition.CenterParent;
        Font = new("Segoe UI", 10);
        AutoScaleMode = AutoScaleMode.Dpi;

        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, Padding = new Padding(20) };
        grid.ColumnStyles.Add(new(SizeType.Percent, 100));
        // Only row 2, the result list, takes the leftover height; the other six rows size to their
        // content.
        for (var i = 0; i < 7; i++) grid.RowStyles.Add(new(i == 2 ? SizeType.Percent : SizeType.AutoSize, i == 2 ? 100 : 0));
        Controls.Add(grid);
        grid.Controls.Add(new Label {
            AutoSize = true, MaximumSize = new(670, 0), Text = "Wikidata · lokale Wortliste (CC0), Stand 23.09.2026. Wirkstoffnamen und Aliasse; kein vollständiges Verzeichnis deutscher Handelspräparate. Nur die Auswahl wird der Spracherkennung mitgegeben."
        });
        grid.Controls.Add(search = new TextBox { Dock = DockStyle.Top, PlaceholderText = "Name oder ATC-Code suchen …" });
        grid.Controls.Add(list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false });
        grid.Controls.Add(source = new Label { AutoSize = true });
        grid.Controls.Add(selection = new TextBox { Dock = DockStyle.Top, Multiline = true, Height = 80, ReadOnly = true, Text = current, ScrollBars = ScrollBars.Vertical });
        grid.Controls.Add(count = new Label { AutoSize = true });
        grid.Controls.Add(buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true });

        // Must be filled before UpdateSelection runs below, which replaces the initial text with
        // the parsed names joined by ", ".
        selected = MedicationVocabulary.Parse(current).ToList();
        // The buttons panel is assigned above, so the Button helper can already add to it here.
        Button("Hinzufügen", AddSelected); Button("Letzten entfernen", RemoveLast); Button("Leeren", () => { selected.Clear(); UpdateSelection(); });
        Button("Übernehmen", () => { Vocabulary = MedicationVocabulary.BuildPrompt(selection.Text); DialogResult = DialogResult.OK; Close(); });
        Button("Abbrechen", () => { DialogResult = DialogResult.Cancel; Close(); });
        search.TextChanged += (_, _) => RefreshList();
        list.DoubleClick += (_, _) => AddSelected();
        // Shows details of the highlighted entry in the source label; RefreshList writes the hit
        // count there instead.
        list.SelectedIndexChanged += (_, _) => { if (list.SelectedItem is MedicationName item) source.Text = "Wikidata: " + item.Entity + " · ATC: " + item.Atc; };
        RefreshList();
        UpdateSelection();
        AppTheme.Apply(this);
    }

    private void UpdateSelection() {
        selection.Text = string.Join(", ", selected);
        // Integer percentage of the byte limit in use, rounded down: 250 bytes against a 1000-byte
        // limit shows 25.
        count.Text = selected.Count + " Namen · Platz zu " + (System.Text.Encoding.UTF8.GetByteCount(selection.Text) * 100 / MedicationVocabulary.MaxPromptBytes) + " % belegt · Aufnahme weiterhin prüfen.";
    }

    private void RefreshList() {
        list.BeginUpdate(); list.Items.Clear();
        // Matches the trimmed search text anywhere in the name or ATC code, ignoring case; an
        // empty search lists every entry.
        list.Items.AddRange(MedicationVocabulary.Entries.Where(e => e.Name.Contains(search.Text.Trim(), StringComparison.OrdinalIgnoreCase) || e.Atc.Contains(search.Text.Trim(), StringComparison.OrdinalIgnoreCase)).Cast<object>().ToArray());
        list.EndUpdate();
        source.Text = list.Items.Count + " Einträge gefunden";
    }

    private void AddSelected() {
        // Nothing happens without a highlighted entry or when the name is already chosen in any
        // casing.
        if (list.SelectedItem is not MedicationName item || selected.Contains(item.Name, StringComparer.OrdinalIgnoreCase)) return;
        // Measures the list as it would look after adding, so the limit check counts the separator
        // bytes too.
        var value = string.Join(", ", selected.Append(item.Name));
        if (System.Text.Encoding.UTF8.GetByteCount(value) > MedicationVocabulary.MaxPromptBytes) { count.Text = "Auswahl zu lang. Zunächst kürzen und nur benötigte Namen auswählen."; return; }
        selected.Add(item.Name);
        UpdateSelection();
    }
    /// <summary>
    /// On an empty list only the display is refreshed.
    /// </summary>
    private void RemoveLast() { if (selected.Count > 0) selected.RemoveAt(selected.Count - 1); UpdateSelection(); }
    /// <summary>
    /// Each button runs its action on click and is appended to the bottom panel in call order.
    /// </summary>
    private void Button(string text, Action action) { var b = new Button { Text = text }; AppTheme.Button(b, "document", false); b.Click += (_, _) => action(); buttons.Controls.Add(b); }
}
