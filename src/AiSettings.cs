/*
 * Holds the dictation and AI configuration, persists it as JSON per Windows user, and lets the
 * user edit it in a dialog. Secrets are kept only in encrypted Base64 form via the Windows data
 * protection API, and clear-text accessors are excluded from serialization. AiSettingsStore
 * validates on both load and save. The save path writes through a temporary file. AiSettingsForm
 * edits a copy of the settings, rebuilds a candidate through Collect for both the connection test
 * and saving, and only replaces its Settings after the store has written the file successfully.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QUAVARIO;

public sealed class AiSettings
{
    public string DefaultProvider { get; set; } = "Realtime";
    public string SpeechProvider { get; set; } = "Realtime";
    public bool LiveRecognition { get; set; } = true;
    public bool DeepgramEurope { get; set; } = true;
    /// <summary>
    /// Base64 of data encrypted with DataProtectionScope.CurrentUser; an empty string means no key
    /// is stored.
    /// </summary>
    public string ProtectedDeepgramKey { get; set; } = "";
    public bool MedicationHints { get; set; } = true;
    public string MedicationNames { get; set; } = MedicationVocabulary.Defaults;
    public string LocalModel { get; set; } = "quavario-summary";
    public string LocalServerUrl { get; set; } = "http://127.0.0.1:1234/v1/";
    public string ProtectedLocalToken { get; set; } = "";
    public bool FastTranscription { get; set; }
    public string OpenAiModel { get; set; } = "gpt-4.1";
    public bool Europe { get; set; } = true;
    public string ProtectedApiKey { get; set; } = "";

    /// <summary>
    /// Excluded from JSON so only the encrypted form reaches disk; reading decrypts on every
    /// access, and decryption under another Windows account or machine fails with an exception.
    /// </summary>
    [JsonIgnore]
    public string DeepgramKey
    {
        get => ProtectedDeepgramKey.Length == 0
            ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(ProtectedDeepgramKey), null, DataProtectionScope.CurrentUser));
        // Blank input clears the stored key instead of encrypting an empty value; other input is
        // trimmed before encryption.
        set => ProtectedDeepgramKey = string.IsNullOrWhiteSpace(value)
            ? "" : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value.Trim()), null, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// Returns an empty prompt when hints are off, so callers need no separate check of
    /// MedicationHints.
    /// </summary>
    public string SpeechPrompt() => MedicationHints ? MedicationVocabulary.BuildPrompt(MedicationNames) : "";

    [JsonIgnore]
    public string LocalToken
    {
        get => ProtectedLocalToken.Length == 0
            ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(ProtectedLocalToken), null, DataProtectionScope.CurrentUser));
        set => ProtectedLocalToken = string.IsNullOrWhiteSpace(value)
            ? "" : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value.Trim()), null, DataProtectionScope.CurrentUser));
    }

    public Uri LocalBaseAddress()
    {
        if (!Uri.TryCreate(LocalServerUrl.Trim(), UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https") || uri.UserInfo.Length > 0 ||
            uri.Query.Length > 0 || uri.Fragment.Length > 0 ||
            uri.AbsolutePath.TrimEnd('/') is not ("" or "/v1"))
            throw new InvalidDataException("LM-Studio-Adresse als http(s)://Rechner:Port oder http(s)://Rechner:Port/v1 eingeben, ohne Zugangsdaten oder Zusatzparameter.");
        // Listen-on-all host addresses describe a server binding, not a reachable machine, so the
        // user must enter a concrete host.
        if (uri.Host is "0.0.0.0" or "[::]")
            throw new InvalidDataException("Bitte die konkrete IP-Adresse oder den Namen des LM-Studio-Rechners angeben.");
        // The path is normalized to "/v1/" with a trailing slash, so relative request paths
        // resolve beneath v1 instead of replacing it.
        return new UriBuilder(uri) { Path = "/v1/" }.Uri;
    }

    [JsonIgnore]
    public string ApiKey
    {
        get => ProtectedApiKey.Length == 0
            ? ""
            : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(ProtectedApiKey), null, DataProtectionScope.CurrentUser));
        set => ProtectedApiKey = string.IsNullOrWhiteSpace(value)
            ? ""
            : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value.Trim()), null, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// A shallow clone is enough here, because every property is a bool or an immutable string;
    /// changing the copy never affects the original.
    /// </summary>
    public AiSettings Copy() => (AiSettings)MemberwiseClone();

    /// <summary>
    /// Coerces the settings to the providers the dialog offers. Any default other than "OpenAI",
    /// for example "Local", becomes "Realtime". Speech is forced to Realtime with live recognition
    /// on. This mutates the instance.
    /// </summary>
    public void ApplyAvailableProviders()
    {
        if (DefaultProvider != "OpenAI") DefaultProvider = "Realtime";
        SpeechProvider = "Realtime";
        LiveRecognition = true;
    }

    /// <summary>
    /// Normalizes the instance through ApplyAvailableProviders before checking, so calling Validate
    /// can change a loaded or edited object. Failures are reported as InvalidDataException.
    /// </summary>
    public void Validate()
    {
        ApplyAvailableProviders();
        if (SpeechProvider is not ("Local" or "Deepgram" or "Realtime"))
            throw new InvalidDataException("Ungültiger Anbieter für die Spracherkennung.");
        // The prompt is discarded; the call matters only for any exception it raises on the
        // medication list.
        _ = MedicationVocabulary.BuildPrompt(MedicationNames);
        if (DefaultProvider is not ("Local" or "OpenAI" or "Realtime"))
            throw new InvalidDataException("Ungültige Standard-KI.");
        if (SpeechProvider == "Realtime" && !LiveRecognition)
            throw new InvalidDataException("GPT-Realtime benötigt die Live-Erkennung.");
        if (string.IsNullOrWhiteSpace(OpenAiModel))
            throw new InvalidDataException("Bitte den OpenAI-Modellnamen angeben.");
        // Decrypts the key to check it. The setter already trimmed the ends, so this rejects
        // whitespace inside the key.
        if (ApiKey.Any(char.IsWhiteSpace))
            throw new InvalidDataException("Der API-Key darf keine Leerzeichen oder Zeilenumbrüche enthalten.");
    }
}

public sealed class AiSettingsStore
{
    public string FilePath { get; }
    public AiSettingsStore(string? path = null)
    {
        // Without an explicit path, the file lives in the per-user local application data folder,
        // matching the CurrentUser encryption scope of the secrets.
        FilePath = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "QUAVARIO", "ki-einstellungen.json");
    }

    public AiSettings Load()
    {
        // A missing file is not an error; first start gets the property defaults.
        if (!File.Exists(FilePath)) return new AiSettings();
        // A file containing JSON null deserializes to null and is reported as an empty
        // configuration. Malformed JSON throws from the serializer instead.
        var settings = JsonSerializer.Deserialize<AiSettings>(File.ReadAllText(FilePath))
            ?? throw new InvalidDataException("KI-Konfiguration ist leer.");
        settings.Validate();
        return settings;
    }

    public void Save(AiSettings settings)
    {
        // Validation runs before any disk access, so settings that fail it are never written.
        settings.Validate();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
        // The GUID makes the temporary name unique, so concurrent saves do not write the same temp
        // file.
        string temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
            // Moving over the target with overwrite replaces the file in one step, so readers see
            // either the old or the new JSON, never a half-written one.
            File.Move(temporary, FilePath, true);
        }
        finally
        {
            // The temp file still exists only if writing or moving failed; it is removed and the
            // exception continues to the caller.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}

public sealed class AiSettingsForm : Form
{
    public AiSettings Settings { get; private set; }
    private readonly TextBox key = new() { UseSystemPasswordChar = true, Dock = DockStyle.Fill, Name = "openAiKey" };
    private readonly TextBox model = new() { Dock = DockStyle.Fill, Name = "openAiModel" };
    private readonly ComboBox region = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Name = "openAiRegion" };
    private readonly ComboBox defaultProvider = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly CheckBox medicationHints = new() { Text = "Medikamentennamen als Erkennungshilfe verwenden", AutoSize = true };
    /// <summary>
    /// Kept outside Settings so the vocabulary editor's result survives until Collect copies it
    /// into the candidate.
    /// </summary>
    private string medicationNames;

    public AiSettingsForm(AiSettings current, AiSettingsStore store,
        Func<AiSettings, CancellationToken, Task<OpenAiConnectionResult>>? connectionTester = null)
    {
        // Edits a normalized copy, so cancelling leaves the caller's object untouched.
        Settings = current.Copy();
        Settings.ApplyAvailableProviders();
        medicationNames = current.MedicationNames;
        Text = "QUAVARIO · Konfiguration";
        Font = new Font("Segoe UI", 10); AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(680, 720); MinimumSize = new Size(580, 540);
        StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
        // The upper row scrolls with the form content; the auto-sized lower row keeps the save and
        // cancel buttons visible at all times.
        var page = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2
        };
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(page);
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Name = "configurationScroll" };
        page.Controls.Add(scroll, 0, 0);
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(24), ColumnCount = 1, RowCount = 0, GrowStyle = TableLayoutPanelGrowStyle.AddRows
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        scroll.Controls.Add(root);

        // Appends one auto-sized row per control, so the order of Add calls below is the on-screen
        // order.
        void Add(Control c) { c.Margin = new Padding(0, 0, 0, 9); root.RowCount++; root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.Controls.Add(c, 0, root.RowCount - 1); }
        void Hint(string text) => Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(585, 0) });
        var title = new Label { Text = "OpenAI & QUAVARIO", UseMnemonic = false, AutoSize = true, Font = new Font("Segoe UI", 19, FontStyle.Bold) };
        Add(title);
        var privacy = new Button { Text = "Datenschutzerklärung", Name = "showPrivacy" }; AppTheme.Button(privacy, "document", false);
        Add(privacy);
        privacy.Click += (_, _) => { using var dialog = new PrivacyNoticeForm(false); dialog.ShowDialog(this); };
        var licence = new Button { Text = "QUAVARIO-Lizenz …" }; AppTheme.Button(licence, "settings", false);
        Add(licence);
        licence.Click += (_, _) => { using var dialog = new LicenseForm(); dialog.ShowDialog(this); };

        var openAiKeyLink = new LinkLabel
        {
            Text = "OpenAI-API-Key erstellen oder verwalten ↗", AutoSize = true, Name = "openAiKeyLink"
        };
        openAiKeyLink.Links.Add(0, openAiKeyLink.Text.Length, "https://platform.openai.com/api-keys");
        openAiKeyLink.LinkClicked += (_, e) =>
        {
            try
            {
                // Opens the link through the shell so the default browser handles it; if that
                // fails, the catch tells the user to open the address manually.
                Process.Start(new ProcessStartInfo((string)e.Link!.LinkData!) { UseShellExecute = true });
            }
            catch
            {
                MessageBox.Show(this, "Bitte https://platform.openai.com/api-keys im Browser öffnen.", "QUAVARIO");
            }
        };
        Add(openAiKeyLink);
        Hint("OpenAI · API-Key");
        // Shows the decrypted current key, so a key the current account cannot decrypt throws
        // here.
        key.Text = current.ApiKey;
        Add(key);
        Hint("Verschlüsselt für dieses Windows-Benutzerkonto gespeichert. Auf einem anderen Rechner den Key erneut eingeben.");
        Hint("OpenAI · Endpunkt / Projektregion");
        region.Items.AddRange(new object[] { "Standard · api.openai.com", "Europa · eu.api.openai.com (freigeschaltetes Projekt)" });
        // Europe selects the second entry, index 1.
        region.SelectedIndex = current.Europe ? 1 : 0;
        Add(region);
        Hint("Die Region muss zum API-Projekt des Keys passen. Bei einem zweiten Rechner dieselbe Einstellung wie am funktionierenden Rechner wählen. QUAVARIO wechselt die Region niemals automatisch.");
        Hint("Befundauswertung · automatisch nach Aufnahmestopp oder manuell");
        defaultProvider.Items.AddRange(new object[] { "OpenAI · GPT-Realtime", "OpenAI · Textmodell" });
        // Index 1 maps to "OpenAI" and index 0 to "Realtime", the same mapping Collect uses when
        // reading it back.
        defaultProvider.SelectedIndex = Settings.DefaultProvider == "OpenAI" ? 1 : 0;
        Add(defaultProvider);
        var modelLabel = new Label { Text = "OpenAI · Textmodell-ID", AutoSize = true };
        Add(modelLabel);
        model.Text = current.OpenAiModel;
        Add(model);
        defaultProvider.SelectedIndexChanged += (_, _) =>
            model.Visible = modelLabel.Visible = defaultProvider.SelectedIndex == 1;
        // Applies the initial visibility, because the event handler above only fires on later
        // changes.
        model.Visible = modelLabel.Visible = defaultProvider.SelectedIndex == 1;
        Hint("Spracherkennung: OpenAI gpt-live-transcribe · Live aktiv. QUAVARIO schreibt nur mit und antwortet nicht. Nach dem Stoppen wird der Live-Text ausgewertet.");
        var test = new Button { Text = "OpenAI-Verbindung testen", Name = "testOpenAi" }; AppTheme.Button(test, "refresh", false);
        Add(test);
        var status = new Label
        {
            Text = "Noch nicht getestet. Der Test sendet keine Aufnahme und keinen Patiententext.",
            AutoSize = true, MaximumSize = new Size(585, 0), Name = "connectionStatus"
        };
        Add(status);
        medicationHints.Checked = current.MedicationHints;
        Add(medicationHints);
        var summary = new Label { Text = medicationNames, AutoSize = true, MaximumSize = new Size(585, 0) };
        Add(summary);
        var editVocabulary = new Button { Text = "Medikamentenliste durchsuchen …" }; AppTheme.Button(editVocabulary, "document", false);
        Add(editVocabulary);
        editVocabulary.Click += (_, _) =>
        {
            using var editor = new MedicationVocabularyForm(medicationNames);
            if (editor.ShowDialog(this) == DialogResult.OK)
            {
                medicationNames = editor.Vocabulary;
                summary.Text = medicationNames;
            }
        };
        Hint("OpenAI erhält Audio zur Spracherkennung und Text zur Befundauswertung. API-Nutzung wird separat abgerechnet.");

        var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(24, 8, 10, 12) };
        var save = new Button { Text = "Konfiguration speichern" }; AppTheme.Button(save, "settings", true);
        var cancel = new Button { Text = "Abbrechen", DialogResult = DialogResult.Cancel };
        AppTheme.Button(cancel, "cancel", false);
        actions.Controls.AddRange(new Control[] { save, cancel });
        page.Controls.Add(actions, 0, 1);

        // Cancelled and disposed when the form closes, so a connection test still running receives
        // cancellation.
        var lifetime = new CancellationTokenSource();
        void ResizeHintsToAvailableWidth()
        {
            // Keeps wrapped labels inside the padded column. For example, a root client width of
            // 660 gives 660 - 48 - 20 = 592. The Math.Max floor of 100 prevents zero or negative
            // widths while the form is tiny.
            int width = Math.Max(100, root.ClientSize.Width - root.Padding.Horizontal - 20);
            foreach (Label hintLabel in root.Controls.OfType<Label>())
                if (hintLabel.MaximumSize.Width != width)
                    hintLabel.MaximumSize = new Size(width, 0);
        }

        root.SizeChanged += (_, _) => ResizeHintsToAvailableWidth();
        Shown += (_, _) => ResizeHintsToAvailableWidth();
        FormClosed += (_, _) => { lifetime.Cancel(); lifetime.Dispose(); };
        // Guards against starting a second test, and keeps change events raised during a test from
        // overwriting its status.
        bool testing = false;
        void InvalidateTest(object? sender, EventArgs e)
        {
            if (!testing) status.Text = "Einstellungen geändert · Verbindung erneut testen.";
        }

        AiSettings Collect()
        {
            // Starts from Settings rather than the controls alone, so values the dialog does not
            // show, such as the local server fields, carry over unchanged.
            var next = Settings.Copy();
            next.ApiKey = key.Text;
            next.Europe = region.SelectedIndex == 1;
            next.OpenAiModel = model.Text.Trim();
            next.DefaultProvider = defaultProvider.SelectedIndex == 1 ? "OpenAI" : "Realtime";
            next.ApplyAvailableProviders();
            next.MedicationHints = medicationHints.Checked;
            next.MedicationNames = medicationNames;
            // Can throw. Both the test and save handlers catch this and show a message instead of
            // closing.
            next.Validate();
            return next;
        }

        key.TextChanged += InvalidateTest;
        region.SelectedIndexChanged += InvalidateTest;
        defaultProvider.SelectedIndexChanged += InvalidateTest;
        model.TextChanged += InvalidateTest;
        test.Click += async (_, _) =>
        {
            if (testing) return;
            testing = true;
            // Inputs are locked so the candidate being tested matches what the fields show until
            // the test ends.
            test.Enabled = save.Enabled = key.Enabled = region.Enabled =
                defaultProvider.Enabled = model.Enabled = false;
            status.Text = "Spracherkennung und Auswertungszugang werden geprüft …";
            try
            {
                var candidate = Collect();
                // A supplied tester replaces the real network test; otherwise OpenAiConnectionTest
                // runs with the dialog's lifetime token.
                var result = await (connectionTester?.Invoke(candidate, lifetime.Token)
                    ?? OpenAiConnectionTest.RunAsync(candidate, lifetime.Token));
                // The form may have been closed while awaiting, so controls are touched only if it
                // is not disposed.
                if (!IsDisposed)
                {
                    status.Text = result.Message;
                    status.ForeColor = result.Success ? Color.DarkGreen : Color.Firebrick;
                }
            }
            catch (Exception)
            {
                if (!IsDisposed)
                {
                    status.Text = "Test nicht möglich. API-Key und Modellnamen prüfen.";
                    status.ForeColor = Color.Firebrick;
                }
            }
            finally
            {
                testing = false;
                if (!IsDisposed)
                    test.Enabled = save.Enabled = key.Enabled =
                    region.Enabled = defaultProvider.Enabled = model.Enabled = true;
            }
        };
        // Settings is replaced only after the store has written the file; a failed save keeps the
        // dialog open with the previous Settings.
        save.Click += (_, _) =>
        {
            try
            {
                var next = Collect();
                store.Save(next);
                Settings = next;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception)
            {
                ErrorDialog.ShowMessage(this, "Konfiguration konnte nicht gespeichert werden. API-Key, Modell und Schreibzugriff prüfen.");
            }
        };
        AcceptButton = save; CancelButton = cancel;
        AppTheme.Apply(this);
        // Assigned after AppTheme.Apply, so this is the last color written to the save button.
        save.ForeColor = Color.White;
    }
}
