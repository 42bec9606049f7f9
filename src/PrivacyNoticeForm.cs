namespace QUAVARIO;

/// <summary>
/// Shows the embedded privacy notice. Without consent it only shows the text ("Schließen"); with
/// consent it asks "Zustimmen" (OK) or "Ablehnen" (Cancel).
/// </summary>
public sealed class PrivacyNoticeForm : Form {
    public PrivacyNoticeForm(bool consent = false) {
        Text = "Datenschutzerklärung";
        Font = new Font("Segoe UI", 10F);
        ClientSize = new Size(720, 600);
        MaximizeBox = false;
        MinimizeBox = false;
        // At start-up the consent dialog has no owner window, so it is centred on the screen and
        // shown in the taskbar.
        StartPosition = consent ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
        ShowInTaskbar = consent;

        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(24) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(layout);
        layout.Controls.Add(new Label { Text = "Datenschutzerklärung", AutoSize = true, Font = new Font("Segoe UI", 18, FontStyle.Bold) });
        layout.Controls.Add(new Label { Text = "Stand: " + PrivacyNotice.Version, AutoSize = true, Margin = new Padding(3, 3, 3, 12) });
        // A Windows text box breaks lines only at CR LF.
        layout.Controls.Add(new TextBox {
            Text = PrivacyNotice.Text.Replace("\r\n", "\n").Replace("\n", "\r\n"),
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill
        });

        FlowLayoutPanel buttons = new() { AutoSize = true, Margin = new Padding(0, 12, 0, 0) };
        layout.Controls.Add(buttons);
        Button close;
        if (consent) {
            Button agree = new() { Text = "Zustimmen", DialogResult = DialogResult.OK };
            AppTheme.Button(agree, "check", true);
            close = new() { Text = "Ablehnen", DialogResult = DialogResult.Cancel };
            AppTheme.Button(close, "cancel");
            buttons.Controls.Add(agree);
        } else {
            close = new() { Text = "Schließen", DialogResult = DialogResult.Cancel };
            AppTheme.Button(close, "document");
        }
        buttons.Controls.Add(close);
        // Escape declines or closes; the focus starts on that button so the notice text is not
        // shown fully selected.
        CancelButton = close;
        ActiveControl = close;
        AppTheme.Apply(this);
    }
}
