/*
 * Shows a dialog that collects an e-mail address and license key, prefilled from stored
 * credentials, and checks them online when the user saves. On save the input is checked for format
 * and stored only if it differs from what is saved. A LicenseService built on the same store then
 * runs the check. A valid result closes the dialog with OK, and any other result leaves it open
 * and shows the returned message.
 */
namespace QUAVARIO;

public sealed class LicenseForm : Form {
  public LicenseForm() {
    Text="QUAVARIO-Lizenz"; Font=new Font("Segoe UI",10F); ClientSize=new(600,480); StartPosition=FormStartPosition.CenterParent; MaximizeBox=false; MinimizeBox=false;
    var store=new LicenseStore(); var c=store.LoadCredentials();
    var l=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new(24)}; Controls.Add(l);
    l.Controls.Add(new Label{AutoSize=true,Text="QUAVARIO-Lizenz",Font=new("Segoe UI",18,FontStyle.Bold)});
    l.Controls.Add(new Label{AutoSize=true,MaximumSize=new(540,0),Text="E-Mail und Lizenznummer findest du in deinem Benutzerkonto auf sytezo.de. Die Lizenz ist unabhängig vom KI-Anbieter."});
    l.Controls.Add(new Label{AutoSize=true,Text="E-Mail-Adresse"});var email=new TextBox{Width=520,Text=c?.Email??""};l.Controls.Add(email);
    l.Controls.Add(new Label{AutoSize=true,Text="QUAVARIO-Lizenznummer"});var key=new TextBox{Width=520,Text=c?.Key??"",PlaceholderText="QUAVARIO-XXXX-XXXX-XXXX"};l.Controls.Add(key);
    var status=new Label{AutoSize=true,MaximumSize=new(530,0),Text="Nach erfolgreicher Online-Prüfung bis zu 7 Tage offline nutzbar, höchstens bis zum Lizenzablauf."};l.Controls.Add(status);
    var r=new FlowLayoutPanel{AutoSize=true};var save=new Button{Text="Speichern und prüfen"};AppTheme.Button(save,"check",true);
    var buy=new Button{Text="Benutzerkonto öffnen"};AppTheme.Button(buy,"document",false);buy.Click+=(_,_)=>System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.sytezo.de/profil.php"){UseShellExecute=true});r.Controls.AddRange(new Control[]{save,buy});l.Controls.Add(r);
    var close=new Button{Text="Schließen",DialogResult=DialogResult.Cancel};AppTheme.Button(close,"document",false);l.Controls.Add(close);CancelButton=close;
    // Controls may be gone by the time the awaited check finishes, so each later step checks
    // IsDisposed before touching them.
    save.Click+=async(_,_)=>{
      // The key is upper-cased before validation and storage, so "quavario-ab12-…" and "QUAVARIO-AB12-…"
      // count as the same credentials.
      var requested=new LicenseCredentials(email.Text.Trim(),key.Text.Trim().ToUpperInvariant());
      if(!LicenseService.CredentialsValid(requested)){status.Text="Bitte eine gültige E-Mail-Adresse und QUAVARIO-Lizenznummer eingeben.";return;}
      // Disabling the button keeps a second click from starting an overlapping check while one is
      // pending.
      save.Enabled=false;status.Text="Lizenz wird geprüft …";
      try {
        // SaveCredentials also deletes the cache, so skipping the save for unchanged input keeps
        // an existing cached result.
        if(store.LoadCredentials()!=requested) store.SaveCredentials(requested);
        using var service=new LicenseService(store);
        var result=await service.ValidateAsync();
        if(!IsDisposed) {
          status.Text=result.Message;
          if(result.Valid) DialogResult=DialogResult.OK;
        }
      } catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException) {
        if(!IsDisposed) status.Text="Lizenz konnte nicht gespeichert oder geprüft werden.";
      } finally {
        if(!IsDisposed) save.Enabled=true;
      }
    };
    // The white text is set after Apply, so it is the final foreground colour of the save button.
    AppTheme.Apply(this);save.ForeColor=Color.White;
  }
}
