/*
 * Tests MainForm from end to end on temporary stores. OpenAiStandIn serves both the HTTP and the
 * realtime connections. WithWindows installs a WindowsFormsSynchronizationContext, so async
 * continuations are posted back to the test thread, and Pump keeps the message loop running until
 * a condition holds. A timer collects the text of every ErrorDialog and closes it, so error paths
 * become assertions on the errors list rather than blocking windows.
 */
using QUAVARIO.Stubs;

namespace QUAVARIO.Tests;

/// <summary>
/// The main window on temporary stores, driven on the test thread: its async work is pumped with
/// Application.DoEvents, and modal error dialogs are closed and collected instead of blocking.
/// </summary>
[Collection("Forms")]
public class MainFormTests
{
    const string Key = "sk-standin-main";
    const string Conversation = "Arzt: Was führt Sie zu mir?\r\nPatient: Ich habe seit drei Tagen Halsschmerzen.\r\nArzt: Der Rachen ist gerötet. Ich verordne Ibuprofen.";

    static T Named<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();

    static void Pump(Func<bool> done)
    {
        // The 90-second deadline turns a hang into a failed assertion.
        var until = DateTime.UtcNow.AddSeconds(90);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "Zeitüberschreitung");
            // DoEvents runs posted continuations and timer ticks on this thread; the short sleep
            // keeps the loop from spinning at full speed.
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>Gives the test its temporary folder, a window factory over it and the collected error texts.</summary>
    static void WithWindows(Action<string, Func<MainForm>, List<string>> test)
    {
        var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "quavario-main-" + Guid.NewGuid().ToString("N"))).FullName;
        // The previous context is kept and restored in finally, so later tests are not left on
        // this one.
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var errors = new List<string>();
        var standIn = new OpenAiStandIn(Key);
        // The settings are written before any window opens, so every MainForm starts with the key.
        new AiSettingsStore(Path.Combine(directory, "ki.json")).Save(new AiSettings { ApiKey = Key });
        using var closer = new System.Windows.Forms.Timer { Interval = 200 };
        closer.Tick += (_, _) =>
        {
            foreach (var dialog in Application.OpenForms.OfType<ErrorDialog>().ToArray())
            { errors.Add(Named<TextBox>(dialog, "errorDetails").Text); dialog.Close(); }
        };
        closer.Start();
        MainForm Open()
        {
            // Each call builds new stores over the same folder, so a second window sees what an
            // earlier one saved.
            var form = new MainForm(new AiSettingsStore(Path.Combine(directory, "ki.json")), new CaseStore(Path.Combine(directory, "Faelle")),
                standIn, standIn.ConnectAsync);
            form.Show();
            return form;
        }
        try { test(directory, Open, errors); }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
            Directory.Delete(directory, true);
        }
    }

    static void FillCase(MainForm form)
    {
        Named<TextBox>(form, "patientId").Text = "P-17";
        Named<TextBox>(form, "patientName").Text = "Erika Muster";
        Named<TextBox>(form, "physician").Text = "Dr. Berg";
        Named<TextBox>(form, "transcript").Text = Conversation;
    }

    [Fact]
    public void SavedCaseOpensAsLastCaseAndFromTheList() => WithWindows((directory, open, errors) =>
    {
        // The block disposes the first window before the second is opened.
        using (var form = open())
        {
            FillCase(form);
            Named<Button>(form, "save").PerformClick();
        }
        Assert.Empty(errors);
        using var reopened = open();
        // A new window loads the last saved case on start.
        Assert.Equal("Erika Muster", Named<TextBox>(reopened, "patientName").Text);
        Assert.Equal(Conversation, Named<TextBox>(reopened, "transcript").Text);
        Named<Button>(reopened, "newCase").PerformClick();
        Assert.Equal("", Named<TextBox>(reopened, "patientName").Text);
        // Opening the single file from the case list restores the fields that New Case cleared.
        reopened.OpenCase(new CaseStore(Path.Combine(directory, "Faelle")).ListFiles().Single());
        Assert.Equal("P-17", Named<TextBox>(reopened, "patientId").Text);
        Assert.Equal(Conversation, Named<TextBox>(reopened, "transcript").Text);
    });

    [Fact]
    public void ReportBehindLicenceCheckFillsBefundAndApprovalSucceeds() => WithWindows((directory, open, errors) =>
    {
        using var form = open();
        FillCase(form);
        var generation = form.GenerateReportAsync();
        // The generation is started directly and the message loop is pumped until its task
        // finishes.
        Pump(() => generation.IsCompleted);
        // The collected error texts are the failure message, so a failed generation shows what its
        // dialogs said.
        Assert.True(Named<RichTextBox>(form, "overviewAnamnese").Text.Contains("Halsschmerzen"), string.Join("\n", errors));
        Assert.Contains("gerötet", Named<RichTextBox>(form, "overviewBefund").Text);
        Assert.Contains("Ibuprofen", Named<RichTextBox>(form, "overviewTherapie").Text);
        Named<CheckBox>(form, "approvedCheck").Checked = true;
        Named<Button>(form, "approve").PerformClick();
        Assert.Empty(errors);
        var stored = new CaseStore(Path.Combine(directory, "Faelle")).LoadLast()!;
        Assert.True(stored.IsApproved);
        Assert.Equal("Dr. Berg", stored.ApprovedBy);
        // After approval the case is stored as approved by the physician field's value, and
        // generation is disabled.
        Assert.False(Named<Button>(form, "generate").Enabled);
    });

    [Fact]
    public void RefusedLicenceRecordsAndGeneratesNothing() => WithWindows((directory, open, errors) =>
    {
        using var form = open();
        FillCase(form);
        Named<Button>(form, "record").PerformClick();
        // Waiting for the first error before clicking generate keeps the two errors in order.
        Pump(() => errors.Count == 1);
        Named<Button>(form, "generate").PerformClick();
        Pump(() => errors.Count == 2);
        Assert.All(errors, message => Assert.Contains("Lizenz", message));
        // GetFiles throws when the folder is missing, so this requires the Audio folder to exist
        // and to be empty.
        Assert.Empty(Directory.GetFiles(Path.Combine(directory, "Faelle", "Audio")));
        Assert.Empty(Named<ListBox>(form, "tracks").Items);
        Assert.Equal("", Named<RichTextBox>(form, "overviewBefund").Text);
    });
}
