/*
 * Shows an error message in a modal, resizable window with a read-only text box and a copy button,
 * and ShowMessage builds one, shows it over its owner and disposes it. The copy action defaults to
 * writing the text to the clipboard as Unicode but can be replaced through the constructor. The
 * continuing flag only changes the lead sentence.
 */
namespace QUAVARIO;

/// <summary>Scrollable error window whose text can be copied.</summary>
public sealed class ErrorDialog : Form
{
    public ErrorDialog(string message, Action<string>? copyText = null, bool continuing = false)
    {
        Text = "QUAVARIO · Fehlermeldung";
        StartPosition = FormStartPosition.CenterParent; Font = new("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi; ClientSize = new(760, 430); MinimumSize = new(520, 320); ShowInTaskbar = false;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(18), ColumnCount = 1, RowCount = 3 };
        layout.ColumnStyles.Add(new(SizeType.Percent, 100));
        // Only the middle row stretches, so resizing the window enlarges the details box while the
        // label and buttons keep their natural height.
        layout.RowStyles.Add(new(SizeType.AutoSize)); layout.RowStyles.Add(new(SizeType.Percent, 100)); layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.Controls.Add(new Label { Text = continuing ? "Die Auswertung läuft weiter. Dieses Fenster muss dafür nicht geschlossen werden." : "Die Verarbeitung konnte nicht abgeschlossen werden.", AutoSize = true, Margin = new(0, 0, 0, 12) });
        var details = new TextBox { Name = "errorDetails", Text = message, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = true, Dock = DockStyle.Fill, MaxLength = 0 };
        layout.Controls.Add(details);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        var copy = new Button { Text = "Fehler kopieren", Name = "copyError" };
        AppTheme.Button(copy, "copy", true);
        copy.Click += (_, _) => {
            // If copying throws, the text is selected and focused so the user can copy it by hand.
            try { (copyText ?? (value => Clipboard.SetText(value, TextDataFormat.UnicodeText)))(details.Text); copy.Text = "Fehler kopiert"; }
            catch { copy.Text = "Bitte im Textfeld Strg+C verwenden"; details.Focus(); details.SelectAll(); }
        };
        var close = new Button { Text = "Schließen", DialogResult = DialogResult.OK };
        AppTheme.Button(close, "cancel", false);
        close.Click += (_, _) => Close();
        buttons.Controls.AddRange([copy, close]);
        layout.Controls.Add(buttons);
        // Close handles both Enter and Escape.
        Controls.Add(layout); AcceptButton = close; CancelButton = close;
        AppTheme.Apply(this); copy.ForeColor = System.Drawing.Color.White;
    }

    public static void ShowMessage(IWin32Window owner, string message)
    {
        // A form shown with ShowDialog is not disposed on closing, so the using declaration
        // releases it after the dialog returns.
        using var dialog = new ErrorDialog(message);
        dialog.ShowDialog(owner);
    }
}
