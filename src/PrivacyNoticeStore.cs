using System.Text.Json;
namespace QUAVARIO;
public sealed class PrivacyNoticeStore(string? directory=null){
 readonly string path=Path.Combine(directory??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"QUAVARIO"),"privacy-notice.json");
 sealed record Acknowledgement(string Version,string Hash,DateTimeOffset AcknowledgedAt);
 /// <summary>
 /// Current only when the recorded version and hash both match the embedded notice; a missing or
 /// unreadable file counts as not acknowledged.
 /// </summary>
 public bool IsCurrent(){try{var a=JsonSerializer.Deserialize<Acknowledgement>(File.ReadAllBytes(path));return a?.Version==PrivacyNotice.Version&&a.Hash==PrivacyNotice.Hash;}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or JsonException){return false;}}
 /// <summary>
 /// Written to a unique temp file and moved over the target, as LicenseStore does.
 /// </summary>
 public void Acknowledge(){Directory.CreateDirectory(Path.GetDirectoryName(path)!);var bytes=JsonSerializer.SerializeToUtf8Bytes(new Acknowledgement(PrivacyNotice.Version,PrivacyNotice.Hash,DateTimeOffset.Now));var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllBytes(temporary,bytes);File.Move(temporary,path,true);}finally{if(File.Exists(temporary))File.Delete(temporary);}}
}
