/*
 * Holds one case document and keeps the window's controls in step with it. ShowCase and
 * ShowContent write the case into the controls under the loading flag, ReadCase copies the
 * identity fields back before every save, and ApplyState derives which controls are enabled from
 * approval, the busy flag and whether a recording is running. A recording runs from
 * StartRecordingAsync to StopRecordingAsync. Live text arrives on another thread and is posted to
 * ShowLive, which stores live reports in summaries. GenerateReportAsync then reuses a stored
 * report when the transcript still matches its source, and otherwise asks the model.
 */
using System.Diagnostics;
using System.Net.WebSockets;

namespace QUAVARIO;

/// <summary>Case window: identity, recording, transcript, report and approval of one conversation.</summary>
public sealed class MainForm : Form
{
    private readonly AiSettingsStore settingsStore;
    private readonly CaseStore caseStore;
    private readonly HttpMessageHandler? handler;
    private readonly Func<Uri, string, CancellationToken, Task<WebSocket>>? realtimeConnector;
    /// <summary>
    /// Reports produced during live recognition, filled by ShowLive and read by
    /// GenerateReportAsync. It is cleared on a new, opened or deleted case and after the settings
    /// dialog, so a report from another case or configuration is not reused.
    /// </summary>
    private readonly CompletedSummaryCache summaries = new();
    /// <summary>
    /// Cancelled in FormClosed; its token goes to transcription, report generation and update
    /// downloads so they stop when the window closes.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Ticks every 50 ms and copies the recording peak to the level display. It is started in
    /// StartRecordingAsync and stopped in StopRecordingAsync, so it runs only while recording.
    /// </summary>
    private readonly System.Windows.Forms.Timer levelTimer = new() { Interval = 50 };
    private AiSettings settings;
    private CaseDocument doc;
    /// <summary>
    /// Non-null exactly while a recording runs; the record button, ApplyState and FormClosing all
    /// branch on it.
    /// </summary>
    private RecordingTrack? track;
    private LiveSummarySession? liveSummary;
    /// <summary>Latest live text, written on the recognizer's thread so it is complete when FinishAsync returns.</summary>
    private volatile string liveText = "";
    /// <summary>
    /// loading is true while ShowCase and ShowContent write the controls, so the transcript
    /// TextChanged handler does not treat a load as a user edit. busy is true during a licence
    /// check, a stop, a transcription or a report run; it locks buttons through ApplyState and
    /// makes FormClosing and UnexpectedStop back off.
    /// </summary>
    private bool loading, busy;
    /// <summary>
    /// Shown in the about dialog and replaced by each CheckUpdatesAsync run, including its failure
    /// message.
    /// </summary>
    private string updateStatus = "Noch nicht nach Updates gesucht.";
    /// <summary>
    /// Parallel to speakerBox items: the combo entry at index i stands for speakers[i]. Both are
    /// rebuilt together in ShowContent.
    /// </summary>
    private List<(Guid Track, int Speaker)> speakers = [];

    private readonly TableLayoutPanel fields = new() { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 6, RowCount = 2 };
    private readonly TextBox patientId = new() { Name = "patientId", Dock = DockStyle.Fill };
    private readonly TextBox patientName = new() { Name = "patientName", Dock = DockStyle.Fill };
    private readonly DateTimePicker birthDate = new() { Name = "birthDate", Dock = DockStyle.Fill, Format = DateTimePickerFormat.Short, ShowCheckBox = true };
    private readonly TextBox physician = new() { Name = "physician", Dock = DockStyle.Fill };
    private readonly TextBox examination = new() { Name = "examination", Dock = DockStyle.Fill };
    private readonly DateTimePicker encounterDate = new() { Name = "encounterDate", Dock = DockStyle.Fill, Format = DateTimePickerFormat.Short };
    private readonly TextBox transcript = new() { Name = "transcript", Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, MaxLength = 0 };
    private readonly TextBox liveBox = new() { Name = "liveText", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, MaxLength = 0 };
    private readonly TextBox preliminary = new() { Name = "preliminaryReport", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, MaxLength = 0 };
    private readonly OverviewEditor overview = new() { Name = "overview" };
    private readonly ListBox tracks = new() { Name = "tracks", Dock = DockStyle.Fill, IntegralHeight = false };
    private readonly ComboBox speakerBox = new() { Name = "speaker", DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly TextBox speakerName = new() { Name = "speakerName", Width = 200 };
    private readonly ComboBox templateBox = new() { Name = "template", DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
    private readonly MouthLevelControl mouth = new() { Name = "level" };
    private readonly CheckBox diarize = new() { Name = "diarize", Text = "Sprecher trennen", AutoSize = true, Checked = true, Margin = new Padding(0, 12, 16, 0) };
    private readonly CheckBox approvedCheck = new() { Name = "approvedCheck", Text = "ärztlich geprüft", AutoSize = true, Margin = new Padding(16, 12, 8, 0) };
    private readonly Label reportState = new() { Name = "reportState", AutoSize = true, Text = "Befund veraltet · Transkript nach der Auswertung geändert. Bitte Auswertung neu erstellen.", Font = new Font("Segoe UI", 10, FontStyle.Bold) };
    private readonly Label status = new() { Name = "status", AutoSize = true, Text = "Bereit." };
    private readonly Button record = new() { Name = "record", Text = "Aufnahme starten" };
    private readonly Button transcribe = new() { Name = "transcribe", Text = "Aufnahmen transkribieren" };
    private readonly Button generate = new() { Name = "generate", Text = "Auswertung erstellen" };
    private readonly Button approve = new() { Name = "approve", Text = "Freigeben" };
    private readonly Button newRevision = new() { Name = "newRevision", Text = "Neue Revision" };
    private readonly Button rename = new() { Name = "renameSpeaker", Text = "Sprecher umbenennen" };
    /// <summary>
    /// Locked while not idle. Save and about are not in this array, so they stay usable during a
    /// recording.
    /// </summary>
    private readonly Button[] caseButtons;

    /// <summary>
    /// Store arguments fall back to new instances. The handler and the realtime connector are only
    /// passed on to connections, the connection test and the update service.
    /// </summary>
    public MainForm(AiSettingsStore? settingsStore = null, CaseStore? caseStore = null, HttpMessageHandler? handler = null,
        Func<Uri, string, CancellationToken, Task<WebSocket>>? realtimeConnector = null)
    {
        this.settingsStore = settingsStore ?? new AiSettingsStore();
        this.caseStore = caseStore ?? new CaseStore();
        this.handler = handler;
        this.realtimeConnector = realtimeConnector;
        // A failed load does not stop construction: default settings or an empty case take its
        // place, and the message is shown once the window appears. If both loads fail, only the
        // case message survives, because it is assigned second.
        string? startupError = null;
        try { settings = this.settingsStore.Load(); }
        catch (Exception ex) { settings = new AiSettings(); startupError = "KI-Konfiguration konnte nicht geladen werden; es gelten die Standardwerte.\r\n" + ex.Message; }
        try { doc = this.caseStore.LoadLast() ?? new CaseDocument(); }
        catch (Exception ex) { doc = new CaseDocument(); startupError = "Der letzte Fall konnte nicht geöffnet werden.\r\n" + ex.Message; }

        Text = "QUAVARIO · Gesprächsdokumentation";
        Font = new Font("Segoe UI", 10); AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(1200, 800); MinimumSize = new Size(900, 600);
        StartPosition = FormStartPosition.CenterScreen;
        var page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(16, 10, 16, 8) };
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // A height of -1 marks an auto-sized row. Only row 3, the tabs, gets 100 percent, so it
        // takes all the space the other rows leave.
        foreach (var height in new[] { -1, -1, -1, 100, -1 })
            page.RowStyles.Add(height < 0 ? new RowStyle(SizeType.AutoSize) : new RowStyle(SizeType.Percent, height));
        Controls.Add(page);

        Button Make(string name, string text, string icon, bool primary = false)
        {
            var button = new Button { Name = name, Text = text };
            AppTheme.Button(button, icon, primary);
            return button;
        }
        FlowLayoutPanel Row(params Control[] controls)
        {
            var row = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Margin = new Padding(0, 0, 0, 6) };
            row.Controls.AddRange(controls);
            return row;
        }
        var newCase = Make("newCase", "Neuer Fall", "document");
        var openCase = Make("openCase", "Fall öffnen", "folder");
        var save = Make("save", "Speichern", "document");
        var deleteLast = Make("deleteLast", "Letztes Gespräch löschen", "cancel");
        var configuration = Make("settings", "Konfiguration", "settings");
        var about = Make("about", "Über QUAVARIO", "document");
        caseButtons = [newCase, openCase, deleteLast, configuration];
        page.Controls.Add(Row(newCase, openCase, save, deleteLast, configuration, about), 0, 0);

        string[] titles = ["Patienten-ID", "Patientenname", "Geburtsdatum (optional)", "Arzt", "Untersuchung", "Datum"];
        Control[] inputs = [patientId, patientName, birthDate, physician, examination, encounterDate];
        // Six equal columns of 100/6 ≈ 16.7 percent each, with the captions in row 0 and the
        // inputs below them in row 1.
        for (int column = 0; column < titles.Length; column++)
        {
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / titles.Length));
            fields.Controls.Add(new Label { Text = titles[column], AutoSize = true, Margin = new Padding(3, 0, 8, 2) }, column, 0);
            inputs[column].Margin = new Padding(3, 0, 8, 8);
            fields.Controls.Add(inputs[column], column, 1);
        }
        page.Controls.Add(fields, 0, 1);

        AppTheme.Button(record, "record", true);
        AppTheme.Button(transcribe, "play");
        AppTheme.Button(generate, "spark", true);
        AppTheme.Button(approve, "document");
        AppTheme.Button(newRevision, "refresh");
        AppTheme.Button(rename, "settings");
        // The items are ReportTemplate objects, and later code casts SelectedItem back to
        // ReportTemplate. ShowContent sets the selection from the case's template id.
        templateBox.Items.AddRange(ReportTemplates.All.Cast<object>().ToArray());
        templateBox.Margin = new Padding(0, 9, 10, 0);
        page.Controls.Add(Row(record, mouth, transcribe, diarize,
            new Label { Text = "Vorlage", AutoSize = true, Margin = new Padding(0, 12, 6, 0) }, templateBox, generate,
            approvedCheck, approve, newRevision), 0, 2);

        var tabs = new TabControl { Dock = DockStyle.Fill, Name = "tabs" };
        var transcriptPage = new TabPage("Transkript · bearbeitbar");
        var speakerRow = Row(new Label { Text = "Sprecher", AutoSize = true, Margin = new Padding(0, 12, 6, 0) }, speakerBox,
            new Label { Text = "Name", AutoSize = true, Margin = new Padding(10, 12, 6, 0) }, speakerName, rename);
        speakerRow.Dock = DockStyle.Bottom;
        speakerBox.Margin = speakerName.Margin = new Padding(0, 9, 10, 0);
        // The fill control is added before the bottom-docked row, so WinForms docks the row first
        // and the transcript fills what is left.
        transcriptPage.Controls.Add(transcript);
        transcriptPage.Controls.Add(speakerRow);
        var livePage = new TabPage("Live-Text");
        var live = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
        live.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        live.RowStyles.Add(new RowStyle(SizeType.AutoSize)); live.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
        live.RowStyles.Add(new RowStyle(SizeType.AutoSize)); live.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
        live.Controls.Add(new Label { Text = "Live-Text der laufenden Aufnahme", AutoSize = true }, 0, 0);
        live.Controls.Add(liveBox, 0, 1);
        live.Controls.Add(new Label { Text = "Vorläufiger Befund · Live-Auswertung", AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, 0, 2);
        live.Controls.Add(preliminary, 0, 3);
        livePage.Controls.Add(live);
        var reportPage = new TabPage("Befund");
        reportPage.Controls.Add(overview);
        var tracksPage = new TabPage("Aufnahmen");
        tracksPage.Controls.Add(tracks);
        tabs.TabPages.AddRange([transcriptPage, livePage, reportPage, tracksPage]);
        page.Controls.Add(tabs, 0, 3);
        var footer = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 6, 0, 0) };
        footer.Controls.AddRange([reportState, status]);
        page.Controls.Add(footer, 0, 4);
        // Caps both footer labels at the client width minus 60 (at least 200). A height of 0
        // leaves height unlimited, so long status texts wrap instead of running off the window.
        Resize += (_, _) => reportState.MaximumSize = status.MaximumSize = new Size(Math.Max(200, ClientSize.Width - 60), 0);

        newCase.Click += (_, _) => Run(() => { doc = new CaseDocument(); summaries.Clear(); ShowCase(); status.Text = "Neuer Fall angelegt."; });
        openCase.Click += (_, _) => PickCase();
        // ReadCase runs first so typed identity values reach the case. Identity validation comes
        // before Save, so a throw stops the save and Run shows the message.
        save.Click += (_, _) => Run(() => { ReadCase(); doc.ValidateIdentity(false); this.caseStore.Save(doc); status.Text = "Fall gespeichert."; });
        deleteLast.Click += (_, _) =>
        {
            if (MessageBox.Show(this, "Das zuletzt gespeicherte Gespräch mit allen Aufnahmen endgültig löschen?", "QUAVARIO",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // After deletion the window switches to an empty case and drops cached live reports.
            Run(() => { this.caseStore.DeleteLastConversation(); doc = new CaseDocument(); summaries.Clear(); ShowCase(); status.Text = "Letztes Gespräch gelöscht."; });
        };
        configuration.Click += (_, _) =>
        {
            // The connection test uses the candidate settings being edited, with the same
            // connector and handler as real connections.
            using var dialog = new AiSettingsForm(settings, this.settingsStore, (candidate, token) => OpenAiConnectionTest.RunAsync(candidate, token, realtimeConnector, handler));
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // Settings change only on OK. Cached live reports are dropped because they were
            // produced under the previous configuration.
            settings = dialog.Settings;
            summaries.Clear();
        };
        about.Click += (_, _) =>
        {
            // The about dialog gets a fire-and-forget callback; CheckUpdatesAsync handles its own
            // errors and reports them through status and updateStatus.
            using var dialog = new AboutForm(updateStatus, () => _ = CheckUpdatesAsync());
            dialog.ShowDialog(this);
        };
        record.Click += async (_, _) =>
        {
            // The same button stops a running recording, and then a report is generated
            // automatically. Starting needs a valid licence first.
            if (track is not null) { await StopRecordingAsync(true); return; }
            if (await LicenceValidAsync()) await StartRecordingAsync();
        };
        transcribe.Click += async (_, _) => await TranscribeRecordingsAsync();
        generate.Click += async (_, _) => { if (await LicenceValidAsync()) await GenerateReportAsync(); };
        approve.Click += (_, _) => Run(() =>
        {
            ReadCase();
            // Unsaved edits in the report editor go into the case before approval.
            overview.SaveTo(doc.Report);
            doc.Approve(approvedCheck.Checked);
            // An approval that could not be stored is withdrawn, so the window never shows it.
            try { this.caseStore.Save(doc); }
            catch { doc.ApprovedAt = null; doc.ApprovedBy = doc.ApprovalComment = ""; throw; }
            status.Text = $"Revision {doc.Revision} ärztlich freigegeben.";
        });
        newRevision.Click += (_, _) => Run(() =>
        {
            // The next revision is saved before it replaces doc, so a failed save leaves the
            // window on the current revision.
            var next = doc.NewRevision();
            this.caseStore.Save(next);
            doc = next;
            ShowCase();
            status.Text = $"Revision {doc.Revision} angelegt.";
        });
        rename.Click += (_, _) => Run(() =>
        {
            var name = speakerName.Text.Trim();
            if (speakerBox.SelectedIndex < 0 || name.Length == 0)
                throw new InvalidOperationException("Bitte einen Sprecher auswählen und einen Namen eingeben.");
            // The combo index picks the track and speaker. FindIndex turns the track id into the
            // position used in transcript labels, and yields -1 when no track has that id.
            var (trackId, speaker) = speakers[speakerBox.SelectedIndex];
            doc.WorkingTranscript = SpeakerLabels.Rename(doc.WorkingTranscript, doc.AudioTracks.FindIndex(t => t.Id == trackId), speaker, name);
            doc.SpeakerNames[SpeakerLabels.Key(trackId, speaker)] = name;
            // Renaming relabels the transcript, so a report that exists becomes stale. The |=
            // keeps an already stale flag set. The case is not saved here; Run redraws the content
            // with the new name.
            doc.ReportStale |= doc.Report.HasContent;
        });
        transcript.TextChanged += (_, _) =>
        {
            if (loading) return;
            doc.WorkingTranscript = transcript.Text;
            // Only the first edit after a report flips the flag and refreshes the stale banner;
            // later edits skip ApplyState.
            if (doc.Report.HasContent && !doc.ReportStale) { doc.ReportStale = true; ApplyState(); }
        };
        // Every edit in the report editor is written straight into the case's report.
        overview.Edited += (_, _) => overview.SaveTo(doc.Report);
        overview.CopyRequested += title =>
        {
            var value = overview.Value;
            // Any title other than the three named sections copies the current-state section, and
            // a null value there becomes an empty string.
            var text = title switch { "Anamnese" => value.Anamnese, "Befund" => value.Befund, "Therapie" => value.Therapie, _ => value.AktuellerZustand ?? "" };
            // Clipboard.SetText throws on an empty string or when the clipboard is held elsewhere;
            // both cases end in the status message below.
            try { Clipboard.SetText(text, TextDataFormat.UnicodeText); status.Text = title + " kopiert."; }
            catch (Exception) { status.Text = title + " konnte nicht kopiert werden (leer oder Zwischenablage belegt)."; }
        };
        // Peak is scaled to percent, so a peak of 0.42 shows as 42; with no recording the display
        // drops to 0.
        levelTimer.Tick += (_, _) => mouth.Value = (int)((track?.Peak ?? 0) * 100);
        Shown += (_, _) => { if (startupError is not null) ErrorDialog.ShowMessage(this, startupError); };
        FormClosing += async (_, e) =>
        {
            // A running recording is finished and stored before the window closes.
            if (track is null) return;
            // Cancel must be set before the first await, because the form reads it when the
            // handler returns at that await. If a stop is already running, closing is refused.
            // Otherwise the recording is stopped without generating a report, and Close runs
            // again; with track now null it passes.
            e.Cancel = true;
            if (busy) return;
            await StopRecordingAsync(false);
            Close();
        };
        FormClosed += (_, _) => { lifetime.Cancel(); levelTimer.Dispose(); };

        ShowCase();
        AppTheme.Apply(this);
        reportState.ForeColor = Color.Firebrick;
    }

    /// <summary>
    /// ShowContent runs after success and after failure, so the controls always reflect the case as
    /// it now is.
    /// </summary>
    private void Run(Action action)
    {
        try { action(); }
        catch (Exception ex) { ShowError(ex); }
        ShowContent();
    }

    private void ShowError(Exception ex)
    {
        if (IsDisposed) return;
        status.Text = ex.Message;
        var message = ex.Message;
        // When an exception carries the model's answer under "ModelResponse", the dialog shows
        // that answer below the message.
        if (ex.Data["ModelResponse"] is string answer)
            message += "\r\n\r\nAntwort des Modells:\r\n" + answer;
        ErrorDialog.ShowMessage(this, message);
    }

    private void ShowCase()
    {
        loading = true;
        patientId.Text = doc.PatientId;
        patientName.Text = doc.PatientName;
        birthDate.Checked = doc.BirthDate.HasValue;
        // The picker value is set only when a birth date exists. Otherwise the previous value
        // stays but unchecked, and ReadCase reads it back as null.
        if (doc.BirthDate is { } birth) birthDate.Value = birth;
        physician.Text = doc.Physician;
        examination.Text = doc.Examination;
        encounterDate.Value = doc.EncounterDate;
        loading = false;
        ShowContent();
    }

    /// <summary>Everything but the identity fields, which keep what the user typed until the next ReadCase.</summary>
    private void ShowContent()
    {
        loading = true;
        transcript.Text = doc.WorkingTranscript;
        liveBox.Text = doc.LiveDraft;
        overview.LoadReport(doc.Report);
        templateBox.SelectedItem = ReportTemplates.Get(doc.ReportTemplateId);
        tracks.Items.Clear();
        tracks.Items.AddRange(doc.AudioTracks.Cast<object>().ToArray());
        // Turns with a negative speaker are left out. Distinct keeps first-appearance order, so
        // the combo lists speakers in the order they first speak.
        speakers = doc.SpeakerTurns.Where(t => t.Speaker >= 0).Select(t => (t.TrackId, t.Speaker)).Distinct().ToList();
        speakerBox.Items.Clear();
        foreach (var (trackId, speaker) in speakers)
            speakerBox.Items.Add(SpeakerLabels.Marker(doc.AudioTracks.FindIndex(t => t.Id == trackId), speaker) + " · " + SpeakerLabels.Name(doc, trackId, speaker));
        approvedCheck.Checked = doc.IsApproved;
        loading = false;
        ApplyState();
    }

    private void ReadCase()
    {
        doc.PatientId = patientId.Text.Trim();
        doc.PatientName = patientName.Text.Trim();
        doc.BirthDate = birthDate.Checked ? birthDate.Value.Date : null;
        doc.Physician = physician.Text.Trim();
        doc.Examination = examination.Text.Trim();
        doc.EncounterDate = encounterDate.Value.Date;
    }

    /// <summary>An approved case is read-only; a recording or a running job locks the case actions.</summary>
    private void ApplyState()
    {
        if (IsDisposed) return;
        // editable is false once the case is approved; idle needs no running job and no recording.
        bool editable = !doc.IsApproved, idle = !busy && track is null;
        fields.Enabled = editable;
        transcript.ReadOnly = !editable;
        foreach (var editor in Descendants(overview).OfType<RichTextBox>()) editor.ReadOnly = !editable;
        foreach (var button in caseButtons) button.Enabled = idle;
        // Record stays enabled during a recording so it can be stopped, but not while busy.
        record.Enabled = editable && !busy;
        var recordText = track is null ? "Aufnahme starten" : "Aufnahme stoppen";
        if (record.Text != recordText) { record.Text = recordText; AppTheme.Button(record, track is null ? "record" : "stop", true); }
        transcribe.Enabled = generate.Enabled = approve.Enabled = approvedCheck.Enabled = rename.Enabled = editable && idle;
        // A new revision can only be made from an approved case, the only way to edit again after
        // approval.
        newRevision.Enabled = !editable && idle;
        reportState.Visible = doc.ReportStale;
    }

    /// <summary>
    /// Walks the whole control tree depth first, each child before its own children, so the report
    /// editor's nested rich text boxes are all found.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control control) =>
        control.Controls.Cast<Control>().SelectMany(child => Descendants(child).Prepend(child));

    internal void OpenCase(string path)
    {
        doc = caseStore.LoadFile(path);
        summaries.Clear();
        ShowCase();
        status.Text = "Fall geöffnet.";
    }

    private void PickCase()
    {
        // Newest files come first. Describe loads each file to build its line, and an unreadable
        // file shows its name instead of breaking the list. List indices match files indices.
        var files = caseStore.ListFiles().OrderByDescending(File.GetLastWriteTime).ToArray();
        string Describe(string path)
        {
            try
            {
                var found = caseStore.LoadFile(path);
                return $"{found.PatientName} · {found.PatientId} · {found.EncounterDate:dd.MM.yyyy} · Revision {found.Revision}" + (found.IsApproved ? " · freigegeben" : "");
            }
            catch (Exception) { return Path.GetFileName(path) + " · nicht lesbar"; }
        }
        using var picker = new Form { Text = "QUAVARIO · Fall öffnen", Font = Font, ClientSize = new Size(640, 420), StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false };
        var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        list.Items.AddRange(files.Select(Describe).ToArray());
        var open = new Button { Text = "Öffnen", DialogResult = DialogResult.OK };
        AppTheme.Button(open, "folder", true);
        var cancel = new Button { Text = "Abbrechen", DialogResult = DialogResult.Cancel };
        AppTheme.Button(cancel, "cancel");
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(12, 8, 12, 8) };
        buttons.Controls.AddRange([open, cancel]);
        picker.Controls.Add(list);
        picker.Controls.Add(buttons);
        // Setting DialogResult on a modal form closes it, so a double-click acts like Open.
        list.DoubleClick += (_, _) => picker.DialogResult = DialogResult.OK;
        picker.AcceptButton = open; picker.CancelButton = cancel;
        AppTheme.Apply(picker);
        // When nothing is selected, OK opens nothing.
        if (picker.ShowDialog(this) == DialogResult.OK && list.SelectedIndex >= 0)
            Run(() => OpenCase(files[list.SelectedIndex]));
    }

    private async Task<bool> LicenceValidAsync()
    {
        // The window is locked during the check. The finally unlocks it before any exception from
        // ValidateAsync leaves this method.
        busy = true; ApplyState();
        status.Text = "QUAVARIO-Lizenz wird geprüft …";
        LicenseState state;
        try
        {
            using var licence = new LicenseService(new LicenseStore());
            state = await licence.ValidateAsync();
        }
        finally { busy = false; ApplyState(); }
        // The window may have closed while the check ran; then nothing more is shown and the
        // caller gets false.
        if (IsDisposed) return false;
        status.Text = state.Message;
        if (!state.Valid) ErrorDialog.ShowMessage(this, state.Message);
        return state.Valid;
    }

    /// <summary>
    /// Only the OpenAI provider uses the configured model name; every other provider reports with
    /// "gpt-realtime".
    /// </summary>
    private string ReportModel => settings.DefaultProvider == "OpenAI" ? settings.OpenAiModel : "gpt-realtime";

    /// <summary>
    /// Each call builds a fresh connection; callers dispose it with using. The realtime flag is set
    /// only for the "Realtime" provider.
    /// </summary>
    private AiConnection Connection() =>
        new(settings, handler, realtime: settings.DefaultProvider == "Realtime", realtimeConnector: realtimeConnector);

    /// <summary>The recording itself; the licence check stays in front of it in the window.</summary>
    internal async Task StartRecordingAsync()
    {
        var info = new AudioTrackInfo { Device = "Standardmikrofon" };
        // The file name joins the case id and the track id, each as 32 hex digits without dashes
        // (format N), so every recording gets its own wav file.
        info.FilePath = Path.Combine(caseStore.AudioDirectory, $"{doc.Id:N}_{info.Id:N}.wav");
        liveText = "";
        liveBox.Text = preliminary.Text = "";
        // This callback runs on the recognizer's thread. It writes the volatile field, then posts
        // ShowLive to the UI thread. The handle check avoids BeginInvoke before the handle exists
        // or after disposal.
        var text = new DirectProgress<string>(value =>
        {
            liveText = value;
            if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(ShowLive));
        });
        RecordingTrack? started = null;
        try
        {
            // Progress<T> captures the UI synchronization context here, so status updates from the
            // recorder arrive on the UI thread.
            started = new RecordingTrack(info, 0, text, new Progress<string>(value => status.Text = value),
                enableLive: settings.LiveRecognition, medicationPrompt: settings.MedicationHints ? settings.MedicationNames : "",
                speechSettings: settings);
            // The stop is posted to the UI thread. Comparing with started ignores an event from an
            // older recording or one that is already being stopped.
            started.UnexpectedStop += () => BeginInvoke(new Action(async () =>
            {
                if (track == started && !busy) await StopRecordingAsync(false);
            }));
            started.Start();
        }
        catch (Exception ex)
        {
            // A recorder that failed to start is disposed and never becomes the current track, so
            // the case gains no track entry.
            if (started is not null) await started.DisposeAsync();
            ShowError(ex);
            return;
        }
        // The track is recorded in the case only after Start succeeded.
        track = started;
        doc.AudioTracks.Add(info);
        // The template is fixed at recording start; changing the selection later does not affect
        // the live session.
        var template = ((ReportTemplate)templateBox.SelectedItem!).Id;
        // Without live recognition there is no live session, and ShowLive returns at once.
        liveSummary = settings.LiveRecognition ? new LiveSummarySession(async (source, token) =>
        {
            using var connection = Connection();
            return await new LocalReportGenerator().GenerateAsync(source, ReportModel, token, template, connection);
        }) : null;
        levelTimer.Start();
        status.Text = "Aufnahme läuft …";
        ShowContent();
    }

    /// <summary>
    /// Runs on the UI thread through BeginInvoke and returns once the recording has ended. Session
    /// and source are captured before the await, so newer live text arriving meanwhile does not
    /// change what this call reports on.
    /// </summary>
    private async void ShowLive()
    {
        if (track is null || liveSummary is null) return;
        doc.LiveDraft = LiveTextFormatter.Format(liveText);
        liveBox.Text = doc.LiveDraft;
        var session = liveSummary;
        var source = doc.LiveDraft;
        try
        {
            var report = await session.TryUpdateAsync(source);
            if (report is null || IsDisposed) return;
            // The report is stored under its exact source text, so GenerateReportAsync can reuse
            // it while the transcript still equals this live draft.
            summaries.Store(source, settings, report);
            preliminary.Text = report.ToDocumentText();
        }
        catch (Exception ex) { if (!IsDisposed) status.Text = "Vorläufiger Befund nicht möglich: " + ex.Message; }
    }

    private async Task StopRecordingAsync(bool generateReport)
    {
        // Callers reach this only while a recording runs, so track is non-null.
        var current = track!;
        busy = true; ApplyState();
        status.Text = "Aufnahme wird abgeschlossen …";
        levelTimer.Stop();
        mouth.Value = 0;
        // The live summary session is stopped before the recording is finished.
        if (liveSummary is not null) await liveSummary.StopAsync();
        // A failing finish is shown, but the stop continues, so the track is still cleared and the
        // case saved.
        try { await current.FinishAsync(); }
        catch (Exception ex) { ShowError(ex); }
        track = null; liveSummary = null; busy = false;
        // The live text becomes the transcript only if recognition finished cleanly and produced
        // non-blank text. Because liveText is written on the recognizer thread before FinishAsync
        // returns, it is complete here.
        bool complete = current.LiveCompletedSuccessfully && !string.IsNullOrWhiteSpace(liveText);
        if (complete)
        {
            doc.LiveDraft = LiveTextFormatter.Format(liveText);
            AdoptTranscript(doc.LiveDraft, "Live-Erkennung · " + settings.SpeechProvider);
        }
        // The case is saved even when the live text is incomplete, so the new track entry and its
        // wav file path are kept.
        try { ReadCase(); caseStore.Save(doc); }
        catch (Exception ex) { ShowError(ex); }
        ShowContent();
        // With incomplete live text no report is generated; the user is sent to batch
        // transcription.
        if (!complete) { status.Text = "Aufnahme gespeichert. Der Live-Text ist unvollständig: bitte die Aufnahmen transkribieren."; return; }
        status.Text = "Aufnahme gespeichert.";
        if (!generateReport) return;
        status.Text = "Befundauswertung · automatisch nach Aufnahmestopp";
        if (await LicenceValidAsync()) await GenerateReportAsync();
    }

    /// <summary>A new transcript replaces the working text; an edited earlier text is kept as a previous correction.</summary>
    private void AdoptTranscript(string text, string engine)
    {
        // The current working text is kept as a correction only if it is non-blank and differs
        // from the last original. For example, original "A" edited to "A." is kept, while an
        // untouched "A" is not stored twice.
        if (!string.IsNullOrWhiteSpace(doc.WorkingTranscript) && doc.WorkingTranscript != doc.Originals.LastOrDefault()?.Text)
            doc.PreviousCorrections.Add(new TranscriptSnapshot(DateTimeOffset.Now, doc.WorkingTranscript, "Bearbeitete Fassung vor neuer Transkription"));
        doc.WorkingTranscript = text;
        doc.Originals.Add(new TranscriptSnapshot(DateTimeOffset.Now, text, engine));
        doc.TranscriptionComplete = true;
        // The report becomes stale only if one exists; an empty report never shows the stale
        // banner.
        doc.ReportStale = doc.Report.HasContent;
    }

    private async Task TranscribeRecordingsAsync()
    {
        if (doc.AudioTracks.Count == 0) { status.Text = "Dieser Fall enthält keine Aufnahmen."; return; }
        busy = true; ApplyState();
        try
        {
            var progress = new Progress<string>(value => status.Text = value);
            // Deepgram handles each track in one call, with or without speaker separation.
            // Locally, separation runs the diarizer first and then transcribes per speaker turn.
            bool separate = diarize.Checked, deepgram = settings.SpeechProvider == "Deepgram";
            var whisper = new LocalTranscriber(settings.FastTranscription, settings.MedicationHints ? settings.MedicationNames : "");
            var turns = new List<SpeakerTurn>();
            var texts = new List<string>();
            foreach (var info in doc.AudioTracks)
            {
                if (deepgram)
                {
                    using var online = new DeepgramTranscriber(settings);
                    // Deepgram results fill both lists; the separate flag decides below which one
                    // becomes the transcript.
                    var found = await online.TranscribeAsync(info.Id, info.TranscriptionPath, separate, progress, lifetime.Token);
                    turns.AddRange(found);
                    texts.Add(string.Join(Environment.NewLine, found.Select(t => t.Text)));
                }
                else if (separate)
                {
                    // Reading audio is moved to the thread pool to keep the UI responsive.
                    var audio = await Task.Run(() => LocalDiarizer.ReadAudio(info.TranscriptionPath, lifetime.Token));
                    var voices = await new LocalDiarizer().AnalyzeAsync(audio, 0, progress, lifetime.Token);
                    turns.AddRange(await whisper.TranscribeTurnsAsync(info.Id, audio, voices, progress, lifetime.Token));
                }
                else texts.Add(await whisper.TranscribeAsync(info.TranscriptionPath, progress, null, lifetime.Token));
            }
            // Without separation the speaker turns are cleared, so the speaker combo empties after
            // the next ShowContent.
            doc.SpeakerTurns = separate ? turns : [];
            // Separated output gets one formatted line per turn. Otherwise per-track texts are
            // joined with a blank line between them. The engine label reads, for example, "Whisper
            // lokal · Sprechertrennung".
            AdoptTranscript(separate
                    ? string.Join(Environment.NewLine, turns.Select(t => SpeakerLabels.Format(doc, t)))
                    : string.Join(Environment.NewLine + Environment.NewLine, texts),
                (deepgram ? "Deepgram" : "Whisper lokal") + (separate ? " · Sprechertrennung" : ""));
            ReadCase();
            caseStore.Save(doc);
            status.Text = "Aufnahmen transkribiert und gespeichert.";
        }
        catch (Exception ex) { ShowError(ex); }
        finally { busy = false; if (!IsDisposed) ShowContent(); }
    }

    /// <summary>The report generation itself; the licence check stays in front of it in the window.</summary>
    internal async Task GenerateReportAsync()
    {
        busy = true; ApplyState();
        try
        {
            // Identity fields are read first so the report uses current values.
            ReadCase();
            var template = (ReportTemplate)templateBox.SelectedItem!;
            // The case prepares its report source before the working transcript is read as the
            // source.
            doc.PrepareReportSource();
            var source = doc.WorkingTranscript;
            var model = ReportModel;
            status.Text = "Befund wird erstellt …";
            ReportSections report;
            string usage;
            // The cached lookup matches source text, settings, template and model. A hit uses the
            // finished live report, so no request is sent.
            if (summaries.Get(source, settings, template.Id, model) is { } cached)
            {
                report = cached;
                usage = "fertige Live-Auswertung übernommen";
            }
            else
            {
                using var connection = Connection();
                // The warning callback may run off the UI thread, so it posts a non-modal dialog
                // and generation continues.
                report = await new LocalReportGenerator().GenerateAsync(source, model, lifetime.Token, template.Id, connection,
                    warning => BeginInvoke(new Action(() => new ErrorDialog(warning, continuing: true).Show(this))));
                // Usage counts come from the connection that made the requests.
                usage = $"{connection.Requests} Anfragen · {connection.InputTokens} Eingabe-Tokens · {connection.OutputTokens} Ausgabe-Tokens";
            }
            doc.Report = report;
            doc.ReportModel = model;
            doc.ReportTemplateId = template.Id;
            // A freshly generated or adopted report is current, so the stale banner goes away.
            doc.ReportStale = false;
            ShowContent();
            status.Text = $"Befund erstellt ({model}) · {usage}";
        }
        catch (Exception ex) { ShowError(ex); }
        finally { busy = false; ApplyState(); }
    }

    private async Task CheckUpdatesAsync()
    {
        try
        {
            using var updates = new UpdateService(handler);
            status.Text = "Suche nach Updates …";
            var release = await updates.CheckAsync(lifetime.Token);
            // When the release is not newer than the running version, only the status changes.
            if (!UpdateService.IsNewer(release, AppVersion.Number))
            {
                status.Text = updateStatus = $"QUAVARIO ist aktuell ({AppVersion.Display}).";
                return;
            }
            updateStatus = $"Update verfügbar: Version {release.Version} · Build {release.Build}.";
            status.Text = updateStatus;
            if (MessageBox.Show(this, updateStatus + "\r\nJetzt herunterladen und installieren?", "QUAVARIO",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // A new GUID gives each download its own temporary folder.
            var folder = Path.Combine(Path.GetTempPath(), "QUAVARIO-Update-" + Guid.NewGuid().ToString("N"));
            var installer = await updates.DownloadAsync(release, folder, new Progress<int>(percent => status.Text = $"Update wird heruntergeladen … {percent} %"), lifetime.Token);
            status.Text = "Update heruntergeladen · Installation wird gestartet.";
            // UseShellExecute lets the shell launch the downloaded installer.
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // The failure text is kept so the about dialog shows it next time.
            updateStatus = "Updateprüfung fehlgeschlagen: " + ex.Message;
            ShowError(ex);
        }
    }
}
