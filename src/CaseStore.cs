/*
 * Stores case documents as JSON files, each encrypted with Windows DPAPI for the current user, in
 * one root folder. Save holds an exclusive lock file, rejects a stale StorageVersion, refuses to
 * overwrite an approved revision with one at or below it, and writes through a temp file. An
 * approved document also gets a write-once copy per revision. The id of the last saved case goes
 * into last.txt, which LoadLast reads to reopen that case and DeleteLastConversation reads to
 * remove its files and recordings.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QUAVARIO;

public sealed class CaseStore
{
    public CaseStore(string? root = null)
    {
        // Directory.CreateDirectory does nothing for folders that already exist, so constructing
        // the store repeatedly is harmless.
        Root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUAVARIO", "Faelle");
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(AudioDirectory);
    }

    public string Root { get; }

    public string AudioDirectory => Path.Combine(Root, "Audio");

    /// <summary>
    /// The "N" format is 32 hex digits without hyphens; DeleteLastConversation finds a case's files
    /// by this same prefix.
    /// </summary>
    public string FilePath(Guid id) => Path.Combine(Root, id.ToString("N") + ".quavario");

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// CurrentUser scope without entropy means only the same Windows account can decrypt these
    /// files.
    /// </summary>
    private static byte[] Encode(CaseDocument doc) => ProtectedData.Protect(
        JsonSerializer.SerializeToUtf8Bytes(doc, Json),
        optionalEntropy: null,
        DataProtectionScope.CurrentUser);

    private static CaseDocument Decode(string path)
    {
        byte[] bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
        CaseDocument doc = JsonSerializer.Deserialize<CaseDocument>(bytes, Json)
            ?? throw new InvalidDataException("Leerer Fall.");
        // A file that decrypts and parses but has any schema version other than 1 is rejected.
        if (doc.SchemaVersion != 1) throw new InvalidDataException("Unbekannte Dateiversion.");
        return doc;
    }

    public void Save(CaseDocument doc)
    {
        // FileShare.None makes a concurrent Save or DeleteLastConversation on the same root fail
        // with IOException instead of waiting; the lock lasts until the method returns.
        using var gate = new FileStream(Path.Combine(Root, ".write.lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        string dest = FilePath(doc.Id);
        CaseDocument? existing = File.Exists(dest) ? Decode(dest) : null;
        // Optimistic concurrency: if a document was loaded at version 3 and another window has
        // since saved version 4, this save throws and nothing is written.
        if (existing is not null && existing.StorageVersion != doc.StorageVersion)
            throw new IOException("Der Fall wurde in einem anderen Fenster geändert. Bitte neu öffnen; nichts wurde überschrieben.");

        // Once the stored copy is approved, only a higher revision may be saved: with approved
        // revision 2 stored, revision 2 is rejected and revision 3 accepted.
        if (existing?.IsApproved == true && doc.Revision <= existing.Revision)
            throw new InvalidOperationException("Freigegebene Fassungen sind schreibgeschützt. Bitte eine neue Revision erstellen.");

        // Kept so the catch block can undo the in-memory increment and a retry still passes the
        // version check.
        long previousStorageVersion = doc.StorageVersion;
        doc.StorageVersion++;
        doc.UpdatedAt = DateTimeOffset.Now;
        string tmp = dest + "." + Guid.NewGuid().ToString("N") + ".tmp";
        string? createdApprovalPath = null;
        try
        {
            byte[] bytes = Encode(doc);

            if (doc.IsApproved)
            {
                string approvalPath = Path.Combine(Root, $"{doc.Id:N}.freigabe-{doc.Revision}.quavario");
                if (File.Exists(approvalPath))
                {
                    // The stored approval is given the new version and timestamp so the comparison
                    // differs only in content; an identical re-save passes.
                    var approved = Decode(approvalPath);
                    approved.StorageVersion = doc.StorageVersion;
                    approved.UpdatedAt = doc.UpdatedAt;
                    if (JsonSerializer.Serialize(approved, Json) != JsonSerializer.Serialize(doc, Json))
                        throw new IOException("Für diese Revision existiert bereits eine andere Freigabe.");
                }
                else
                {
                    // CreateNew never overwrites; the path is recorded only after the open
                    // succeeds, so the catch block deletes only a file this call created.
                    using var create = new FileStream(approvalPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                    createdApprovalPath = approvalPath;
                    create.Write(bytes);
                    create.Flush(flushToDisk: true);
                }
            }

            using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write))
            {
                stream.Write(bytes);
                // Flushing to disk before the rename puts the new bytes on disk before they
                // replace the destination.
                stream.Flush(flushToDisk: true);
            }
            // File.Replace keeps the previous version as a .bak next to the case file.
            if (File.Exists(dest)) File.Replace(tmp, dest, dest + ".bak");
            else File.Move(tmp, dest);
            // Recording the last case is best effort, because the case itself is already saved at
            // this point.
            try { File.WriteAllText(Path.Combine(Root, "last.txt"), doc.Id.ToString("N"), Encoding.UTF8); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        catch
        {
            doc.StorageVersion = previousStorageVersion;
            if (createdApprovalPath is not null) File.Delete(createdApprovalPath);
            throw;
        }
        finally
        {
            // Removes the temp file whenever the replace or move did not consume it.
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }

    public CaseDocument Load(Guid id) => Decode(FilePath(id));

    public void DeleteLastConversation()
    {
        using var gate = new FileStream(Path.Combine(Root, ".write.lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        string last = Path.Combine(Root, "last.txt");
        if (!File.Exists(last)) return;
        if (!Guid.TryParse(File.ReadAllText(last), out Guid id))
            throw new InvalidDataException("Der Verweis auf das letzte Gespräch ist ungültig. Die Bereinigung konnte nicht durchgeführt werden.");

        string prefix = id.ToString("N");
        foreach (string recording in Directory.EnumerateFiles(AudioDirectory, prefix + "_*", SearchOption.TopDirectoryOnly))
        {
            string nameWithoutExtension = Path.GetFileNameWithoutExtension(recording);
            string extension = Path.GetExtension(recording);
            // Only recordings named "<id>_<32-hex guid>" with a .wav or .mp3 extension are
            // deleted; other files with the prefix stay.
            if (Guid.TryParseExact(nameWithoutExtension[(prefix.Length + 1)..], "N", out _) &&
                (extension.Equals(".wav", StringComparison.OrdinalIgnoreCase) ||
                 extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase)))
                File.Delete(recording);
        }

        foreach (string caseFile in Directory.EnumerateFiles(Root, prefix + ".*", SearchOption.TopDirectoryOnly))
        {
            string name = Path.GetFileName(caseFile);
            // Covers the case file, its backup, every approval copy and leftover temp files from
            // Save.
            bool caseState = name == prefix + ".quavario" ||
                             name == prefix + ".quavario.bak" ||
                             (name.StartsWith(prefix + ".freigabe-", StringComparison.Ordinal) && name.EndsWith(".quavario", StringComparison.Ordinal)) ||
                             (name.StartsWith(prefix + ".quavario.", StringComparison.Ordinal) && name.EndsWith(".tmp", StringComparison.Ordinal));
            if (caseState) File.Delete(caseFile);
        }
        // Deleted last, so if an earlier deletion throws, the reference remains and the cleanup
        // can run again.
        File.Delete(last);
    }

    public CaseDocument? LoadLast()
    {
        string last = Path.Combine(Root, "last.txt");
        // A missing or unparsable reference yields null, but a referenced case file that is
        // missing still throws in Load.
        if (!File.Exists(last) || !Guid.TryParse(File.ReadAllText(last), out Guid id)) return null;
        return Load(id);
    }

    public CaseDocument LoadFile(string path) => Decode(path);

    /// <summary>
    /// The pattern also matches the per-revision approval copies.
    /// </summary>
    public IEnumerable<string> ListFiles() => Directory.EnumerateFiles(Root, "*.quavario");
}
