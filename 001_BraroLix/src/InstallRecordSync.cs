/*
 * Refreshes the SHA-256 hashes that the install record stores for the two updater-managed
 * executables, so the record matches the files now on disk. Sync reads the record from the given
 * folder and gives up, returning false, if it is missing, over 1 MiB, not valid JSON, not marked
 * as the "Belrevan" product, or has no Files array. It then rewrites the Sha256 of each matching
 * entry in place in the parsed document. It writes the file back only if at least one hash
 * changed, and returns true only then.
 */
namespace BraroLix;

internal static class InstallRecordSync
{
    internal const string RecordName = "belrevan-install.json";
    private const long MaximumRecordBytes = 1024 * 1024;

    internal static readonly string[] UpdaterManagedFiles = { "BraroLix.exe", "RenraDor.exe" };

    internal static bool Sync(string appDirectory)
    {
        var recordPath = Path.Combine(appDirectory, RecordName);
        // The size cap stops an oversized record from being read fully into memory.
        if (!File.Exists(recordPath) || new FileInfo(recordPath).Length > MaximumRecordBytes) return false;
        System.Text.Json.Nodes.JsonNode? document;
        try { document = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(recordPath)); }
        catch (System.Text.Json.JsonException) { return false; }
        // The kind check comes first because GetValue<string> would throw on a number or an
        // object; a top level or entry that is not an object has no properties to read.
        if ((document as System.Text.Json.Nodes.JsonObject)?["Product"]?.GetValueKind() != System.Text.Json.JsonValueKind.String || document["Product"]!.GetValue<string>() != "Belrevan") return false;
        if (document["Files"] is not System.Text.Json.Nodes.JsonArray files) return false;

        var changed = false;
        foreach (var entry in files)
        {
            if ((entry as System.Text.Json.Nodes.JsonObject)?["RelativePath"]?.GetValueKind() != System.Text.Json.JsonValueKind.String) continue;
            var relative = entry["RelativePath"]!.GetValue<string>();
            // Only the names in UpdaterManagedFiles, compared ignoring case, are rehashed; other
            // listed files keep their recorded hash.
            if (!UpdaterManagedFiles.Any(name => name.Equals(relative, StringComparison.OrdinalIgnoreCase))) continue;
            var path = Path.Combine(appDirectory, relative);
            if (!File.Exists(path)) continue;
            string currentHash;
            try
            {
                // Sharing read, write and delete lets the file be hashed while another process
                // still holds it open; an IOException skips the entry unchanged.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                currentHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
            } catch (IOException) { continue; }
            // A missing or non-string Sha256 becomes empty, which never equals a 64-character
            // hash, so it is always filled in.
            var recordedHash = entry["Sha256"]?.GetValueKind() == System.Text.Json.JsonValueKind.String ? entry["Sha256"]!.GetValue<string>() : "";
            if (string.Equals(recordedHash, currentHash, StringComparison.OrdinalIgnoreCase)) continue;
            entry["Sha256"] = currentHash;
            changed = true;
        }
        if (!changed) return false;
        // The GUID-named temp file sits beside the record, so the Move replaces the record in one
        // step.
        var tempPath = recordPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(tempPath, document.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            File.Move(tempPath, recordPath, overwrite: true);
        }
        finally
        {
            // After a successful Move the temp file no longer exists; after a failed write this
            // removes the partial file while the exception still propagates.
            try { File.Delete(tempPath); } catch { }
        }
        return true;
    }
}
