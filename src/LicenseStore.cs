/*
 * Keeps credentials and a cache as two files in a per-user folder, each JSON-serialized and
 * encrypted with DPAPI for the current user. A missing, undecryptable or malformed file reads back
 * as default. Saving credentials deletes the cache first.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace QUAVARIO;
public sealed class LicenseStore(string? directory=null){
 readonly string folder=directory??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"QUAVARIO");
 T? Read<T>(string name){var p=Path.Combine(folder,name);if(!File.Exists(p))return default;try{return JsonSerializer.Deserialize<T>(ProtectedData.Unprotect(File.ReadAllBytes(p),null,DataProtectionScope.CurrentUser));}catch(Exception ex)when(ex is CryptographicException or JsonException){return default;}}
 /// <summary>
 /// Bytes go to a uniquely named temporary file that then replaces the target in one move, so a
 /// failed write leaves the old file intact. The finally block removes the temporary file if the
 /// move did not happen.
 /// </summary>
 void Write<T>(string name,T value){Directory.CreateDirectory(folder);var bytes=ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(value),null,DataProtectionScope.CurrentUser);var target=Path.Combine(folder,name);var temporary=target+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllBytes(temporary,bytes);File.Move(temporary,target,true);}finally{if(File.Exists(temporary))File.Delete(temporary);}}
 public LicenseCredentials? LoadCredentials()=>Read<LicenseCredentials>("license-credentials.dat");
 public LicenseCache? LoadCache()=>Read<LicenseCache>("license-cache.dat");
 public void SaveCredentials(LicenseCredentials credentials){ClearCache();Write("license-credentials.dat",credentials);}
 public void SaveCache(LicenseCache cache)=>Write("license-cache.dat",cache);
 public void ClearCache(){var cache=Path.Combine(folder,"license-cache.dat");if(File.Exists(cache))File.Delete(cache);}
}
