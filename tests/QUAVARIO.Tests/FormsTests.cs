/*
 * Drives the application's WinForms dialogs without a modal loop. Each test builds a form, calls
 * Show, writes control text directly and fires buttons with PerformClick. It then checks labels,
 * DialogResult and what reached the injected store or callback. Controls are found by walking the
 * control tree by name or button caption. Tests that write files get a fresh temporary folder that
 * is deleted afterwards. A timer closes any ErrorDialog, so a failing save makes the test fail
 * instead of waiting on a modal window.
 */
using System.Text;

namespace QUAVARIO.Tests;

/// <summary>Forms are shown without a modal loop and driven by PerformClick.</summary>
[Collection("Forms")]
public class FormsTests
{
    /// <summary>
    /// Depth-first walk that yields each child before that child's own descendants; the root itself
    /// is never included. Example: form → panel → button yields panel, then button.
    /// </summary>
    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));
    /// <summary>
    /// Find searches all nested children, and Single throws if the name is missing or used twice,
    /// so a renamed or duplicated control fails the test here.
    /// </summary>
    static T Named<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();
    /// <summary>
    /// Matches the caption exactly; Single throws when no button, or more than one, carries that
    /// text.
    /// </summary>
    static void Click(Control root, string text) => All(root).OfType<Button>().Single(b => b.Text == text).PerformClick();

    static void InTemp(Action<string> test)
    {
        // The GUID in "N" form gives every call its own folder, so repeated runs never share
        // files.
        var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "quavario-forms-" + Guid.NewGuid().ToString("N"))).FullName;
        // The finally block deletes the folder recursively even when an assertion inside the test
        // throws.
        try { test(directory); } finally { Directory.Delete(directory, true); }
    }

    /// <summary>A failed save would open a modal ErrorDialog; this closes it so the test fails instead of hanging.</summary>
    static System.Windows.Forms.Timer CloseErrorDialogs()
    {
        var timer = new System.Windows.Forms.Timer { Interval = 300 };
        // ToArray snapshots OpenForms first, because closing a dialog removes it from the
        // collection that is being enumerated.
        timer.Tick += (_, _) => { foreach (var dialog in Application.OpenForms.OfType<ErrorDialog>().ToArray()) dialog.Close(); };
        // A WinForms timer ticks only while messages are pumped, for example inside a modal
        // dialog's own loop, which is where a blocking ErrorDialog would sit.
        timer.Start();
        return timer;
    }

    [Fact]
    public void AiSettingsFormShowsTesterMessageAndSavesThroughStore() => InTemp(directory =>
    {
        var store = new AiSettingsStore(Path.Combine(directory, "ki-einstellungen.json"));
        AiSettings? tested = null;
        using var guard = CloseErrorDialogs();
        // The third argument replaces the real connection test: it records the settings it is
        // handed and returns a failed result with fixed text, so no network is touched.
        using var form = new AiSettingsForm(new AiSettings(), store, (candidate, _) =>
        {
            tested = candidate;
            return Task.FromResult(new OpenAiConnectionResult(false, "Testantwort: Key abgelehnt"));
        });
        form.Show();
        Named<TextBox>(form, "openAiKey").Text = "sk-probe";
        // Task.FromResult is already complete, so an await on it continues without yielding, and
        // the label and the captured settings are set by the time PerformClick returns.
        Click(form, "OpenAI-Verbindung testen");
        Assert.Equal("Testantwort: Key abgelehnt", Named<Label>(form, "connectionStatus").Text);
        // Proves the tester receives the key currently typed into the box, not the key the form
        // was opened with.
        Assert.Equal("sk-probe", tested!.ApiKey);
        Click(form, "Konfiguration speichern");
        Assert.Equal(DialogResult.OK, form.DialogResult);
        // Reading back through the store shows the key was written to the JSON file, not only kept
        // on the form.
        Assert.Equal("sk-probe", store.Load().ApiKey);
        Assert.Equal("sk-probe", form.Settings.ApiKey);
    });

    [Fact]
    public void MedicationVocabularyFormAddsRefusesPast200BytesAndReturnsPrompt()
    {
        // The longest run of list names that fits into 200 bytes, and the name that would overflow it.
        var names = new List<string>();
        var overflow = MedicationVocabulary.Entries.Select(e => e.Name).Distinct(StringComparer.OrdinalIgnoreCase)
            .First(name => { var fits = Encoding.UTF8.GetByteCount(string.Join(", ", names.Append(name))) <= 200; if (fits) names.Add(name); return !fits; });
        // The form starts with every fitting name except the last, so adding the last one lands
        // exactly on the largest selection that still fits.
        using var form = new MedicationVocabularyForm(string.Join(", ", names.Take(names.Count - 1)));
        form.Show();
        // The one single-line box is the search field and the one multiline box holds the
        // selection; Single checks that there is exactly one of each.
        var search = All(form).OfType<TextBox>().Single(t => !t.Multiline);
        var selection = All(form).OfType<TextBox>().Single(t => t.Multiline);
        var list = All(form).OfType<ListBox>().Single();
        void Pick(string name)
        {
            search.Text = name;
            // Items are MedicationName objects; First throws if the search text has filtered the
            // wanted name out of the list.
            list.SelectedItem = list.Items.Cast<MedicationName>().First(m => m.Name == name);
            Click(form, "Hinzufügen");
        }
        Pick(names[^1]);
        Assert.Equal(string.Join(", ", names), selection.Text);
        Pick(overflow);
        // The selection is unchanged after the overflowing name is picked, and a label reports the
        // refusal instead.
        Assert.Equal(string.Join(", ", names), selection.Text);
        Assert.Contains(All(form), c => c is Label && c.Text.StartsWith("Auswahl zu lang"));
        Click(form, "Übernehmen");
        Assert.Equal(DialogResult.OK, form.DialogResult);
        // The expected value runs the names joined with a bare comma through BuildPrompt, so the
        // form's result is the normalised prompt, not the raw selection text.
        Assert.Equal(MedicationVocabulary.BuildPrompt(string.Join(",", names)), form.Vocabulary);
    }

    [Fact]
    public void OverviewEditorMarksOnlyRealEditsAsManual()
    {
        using var form = new Form();
        var editor = new OverviewEditor();
        form.Controls.Add(editor);
        // Showing the host form creates the editor's window handles before any text is loaded.
        form.Show();
        var edits = 0;
        editor.Edited += (_, _) => edits++;
        // Therapie joins Beurteilung and Vorgehen with CRLF, which a Windows rich text box stores as LF.
        var report = new ReportSections { Anamnese = "Halsschmerzen – seit drei Tagen", Befund = "Rachen gerötet", Beurteilung = "Virusinfekt", Vorgehen = "Viel trinken" };
        editor.LoadReport(report);
        // Loading a report and saving it straight back must count as no edit, even though the rich
        // text boxes return LF where the report holds CRLF.
        editor.SaveTo(report);
        Assert.Equal(0, edits);
        Assert.False(report.ManuallyEdited);
        Assert.Null(report.Overview);
        // Setting Text in code is treated like a user edit of that one section.
        Named<RichTextBox>(editor, "overviewBefund").Text = "Rachen gerötet, Tonsillen frei";
        editor.SaveTo(report);
        Assert.True(edits > 0);
        Assert.True(report.ManuallyEdited);
        // After a real edit, SaveTo fills Overview with the edited section texts.
        Assert.Equal("Rachen gerötet, Tonsillen frei", report.Overview!.Befund);
    }

    [Fact]
    public void ErrorDialogCopyFallsBackToSelectingTheText()
    {
        // The injected copy action throws, which simulates a clipboard that cannot be written.
        using var dialog = new ErrorDialog("Lokale KI · HTTP 500: LM Studio ist derzeit nicht verfügbar.", _ => throw new InvalidOperationException("Zwischenablage belegt"));
        dialog.Show();
        var copy = Named<Button>(dialog, "copyError");
        copy.PerformClick();
        Assert.Equal("Bitte im Textfeld Strg+C verwenden", copy.Text);
        var details = Named<TextBox>(dialog, "errorDetails");
        // On failure the button caption changes to a Ctrl+C hint and the whole error text is
        // selected, so it can be copied by hand.
        Assert.Equal(details.Text, details.SelectedText);
    }

    [Fact]
    public void AboutFormOpensAndHandsOverTheUpdateCheck()
    {
        var checkedUpdates = false;
        using var about = new AboutForm("Keine neue Version verfügbar.", () => checkedUpdates = true);
        about.Show();
        Assert.Contains(All(about), c => c.Text == AppVersion.Display);
        Click(about, "Nach Updates suchen");
        Assert.True(checkedUpdates);
        // The update check is handed to the callback and the About window hides itself instead of
        // running the check.
        Assert.False(about.Visible);
    }

    [Fact]
    public void LicenseFormRefusesMalformedKeyWithoutStoring() => InTemp(directory =>
    {
        // The form's LicenseStore uses the profile; on this platform it follows XDG_DATA_HOME, moved here to a temp folder.
        var profile = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // LicenseStore is created inside the form, so the environment variable is the only way to
        // point it at the temporary folder; the finally block restores the previous value.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", directory);
        try
        {
            using var form = new LicenseForm();
            form.Show();
            // Depth-first order puts the e-mail box first and the key box second.
            var boxes = All(form).OfType<TextBox>().ToArray();
            boxes[0].Text = "praxis@example.org";
            // This key has two four-character groups where the key accepted in LicenseTests has
            // three.
            boxes[1].Text = "QUAVARIO-12AB-34CD";
            Click(form, "Speichern und prüfen");
            Assert.Contains(All(form), c => c is Label && c.Text.StartsWith("Bitte eine gültige E-Mail-Adresse und QUAVARIO-Lizenznummer"));
            // An empty folder shows that nothing was stored for the refused input.
            Assert.Empty(Directory.GetFileSystemEntries(directory));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", profile); }
    });
}
