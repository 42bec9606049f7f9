/*
 * Builds a fixed-size modal About dialog. A top-down, scrolling panel stacks the embedded logo,
 * the version label, the caller-supplied update status text and three buttons, in that order. The
 * update button closes the dialog first and then invokes the caller's callback. The privacy button
 * opens a nested modal notice owned by this dialog. The close button is also the form's
 * CancelButton, so Escape dismisses the dialog as well. The theme is applied once, after every
 * control has been added.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace QUAVARIO;

public sealed class AboutForm : Form {
    public AboutForm(string updateStatus, Action checkUpdates) {
        Text = "Über QUAVARIO";
        ClientSize = new Size(560, 580);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        Font = new Font("Segoe UI", 10F);

        FlowLayoutPanel panel = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(24) };
        Controls.Add(panel);

        using Stream logoStream = typeof(AboutForm).Assembly.GetManifestResourceStream("QUAVARIO.Assets.AboutLogo.png") ?? throw new InvalidDataException("Das QUAVARIO-Logo fehlt.");
        using Image logoSource = Image.FromStream(logoStream);
        // The logo is copied into a new Bitmap because the resource stream and the decoded source
        // image are both disposed when the constructor returns. A GDI+ image loaded from a stream
        // needs that stream to stay open.
        PictureBox picture = new() {
            Image = new Bitmap(logoSource),
            Size = new Size(180, 180),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent
        };
        // Disposing a PictureBox does not dispose its Image, so the copied bitmap is released here
        // together with the control.
        picture.Disposed += (_, _) => picture.Image?.Dispose();
        panel.Controls.Add(picture);
        panel.Controls.Add(new Label { Text = AppVersion.Display, AutoSize = true, Margin = new Padding(3, 3, 3, 12) });
        panel.Controls.Add(new Label { Text = "Medizinische Gesprächsdokumentation\nSytezo · www.sytezo.example", AutoSize = true });
        panel.Controls.Add(new Label { Text = updateStatus, AutoSize = true, MaximumSize = new Size(460, 0), Margin = new Padding(3, 14, 3, 8) });
        Button update = new() { Text = "Nach Updates suchen" };
        AppTheme.Button(update, "refresh");
        update.Click += (_, _) => {
            Close();
            checkUpdates();
        };
        panel.Controls.Add(update);
        Button privacy = new() { Text = "Datenschutzerklärung", Name = "showPrivacy" };
        AppTheme.Button(privacy, "document");
        privacy.Click += (_, _) => {
            using var dialog = new PrivacyNoticeForm();
            _ = dialog.ShowDialog(this);
        };
        panel.Controls.Add(privacy);
        Button close = new() { Text = "Schließen", DialogResult = DialogResult.Cancel };
        AppTheme.Button(close, "document");
        panel.Controls.Add(close);
        CancelButton = close;
        AppTheme.Apply(this);
    }
}
