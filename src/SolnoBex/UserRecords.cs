/*
 * Backs up a person's files from the data folder and from an older app folder into a
 * content-addressed vault, and can later put back any of those files that went missing. Capture
 * walks both folders, hashes each chosen file with SHA-256, stores it under objects/<hash>.bin and
 * writes a JSON manifest under snapshots. The returned Snapshot is what RestoreMissing reads.
 * Personal decides which paths in the older app folder count, while the data folder is taken whole
 * except caches and the source folder. Vault and restore folders are created through Normal, which
 * refuses links on the path.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SolnoBex;

/// Recognizes files that can contain the person's own work or memory, independent of where setup
/// put the app or when the file was last changed.
internal static class UserRecords
{
    /// <summary>
    /// Matched against the last path segment only, case-insensitively, so a listed name counts at
    /// any depth.
    /// </summary>
    static readonly string[] PrivateNames = ["settings.json", "startup-state.json", "memory.json",
        "person.md", "self-memory.json", "memos.json", "history.json", "chat-history.json",
        "conversations.json", "files.idx", "google.bin", "task-queue.json", "autonomy.jsonl",
        "lk-sandbox.json", "SYVIREN.log", "SYDEZA.log", "LK3D.log"];
    /// <summary>
    /// Matched against the first segment of a relative path, so everything under such a top-level
    /// folder counts, for example saves/slot1.dat.
    /// </summary>
    static readonly string[] PrivateFolders = ["notes", "note-webview", "together-webview",
        "talk-webview", "talk", "agent", "data", "userdata", "saves", "memories", "backups"];
    /// <summary>
    /// Used only for the data folder: a directory is skipped when any segment of its relative path
    /// is one of these, so both cache and x/Cache are left out.
    /// </summary>
    static readonly string[] CacheFolders = ["setup-cache", "updates", "repair-cache",
        "storage-repair", "cache", "code cache", "gpucache", "shadercache", "dawncache",
        "dawngraphitecache", "crashpad", "browsermetrics"];
    /// <summary>
    /// Takes a path relative to a root, with either separator. True when the last name is listed,
    /// the top folder is listed, or the name ends in .lksave or .jsonl; bin/app.dll gives false,
    /// and an empty string gives false because both segments are empty.
    /// </summary>
    internal static bool Personal(string relative)
    {
        string path = relative.Replace('\\', '/');
        string file = path.Split('/').Last();
        string first = path.Split('/')[0];
        return PrivateNames.Contains(file, StringComparer.OrdinalIgnoreCase) ||
            PrivateFolders.Contains(first, StringComparer.OrdinalIgnoreCase) ||
            file.EndsWith(".lksave", StringComparison.OrdinalIgnoreCase) ||
            file.EndsWith(".jsonl", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Appending a separator keeps C:\data2 from counting as inside C:\data; the root itself is not
    /// inside itself, which is why the source-folder check also tests equality.
    /// </summary>
    static bool Inside(string p, string root) =>
        Path.GetFullPath(p).StartsWith(Path.GetFullPath(root).TrimEnd('\\','/') + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Stamp is the last-write time in UTC ticks; SHA256 is lowercase hex and also names the stored
    /// object.
    /// </summary>
    internal sealed record Entry(string Group, string Relative, long Bytes, long Stamp, string SHA256);
    internal sealed record Snapshot(string DataRoot, string InstallRoot, string Vault, string Manifest, Entry[] Files, int SkippedLinks);
    /// Copy the personal-record files. Reparse points in the data folder or an old app copy
    /// are skipped and counted, so the backup never follows data outside SYVIREN.
    internal static Snapshot? Capture(string dataRoot, string installRoot, string sourceRoot, string backupRoot, string version)
    {
        // Turns I/O, access and security failures into BackupException so the caller sees one
        // message; other exception types pass through unchanged.
        try { return CaptureCore(dataRoot, installRoot, sourceRoot, backupRoot, version); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            throw new BackupException(ex);
        }
    }
    static Snapshot? CaptureCore(string dataRoot, string installRoot, string sourceRoot, string backupRoot, string version)
    {
        var list = new List<Entry>();
        int skipped = 0;
        string vault = Path.Combine(backupRoot, "user-records");
        string objects = Path.Combine(vault, "objects");
        // A vault inside either walked folder could be picked up by the walk and copied into
        // itself.
        if (Inside(vault, dataRoot) || Inside(vault, installRoot))
            throw new IOException("The record backup must be outside the app and data folders.");
        foreach (var source in new[] { (Group: "data", Root: dataRoot), (Group: "legacy", Root: installRoot) })
        {
            if (!Directory.Exists(source.Root)) continue;
            // Explicit stack for a depth-first walk; the root is checked for a link too when it is
            // popped.
            var stack = new Stack<string>(); stack.Push(source.Root);
            while (stack.Count > 0)
            {
                string dir = stack.Pop();
                if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) { skipped++; continue; }
                // The source folder under the data root is not walked at all.
                if (source.Group == "data" && (dir.Equals(sourceRoot, StringComparison.OrdinalIgnoreCase) || Inside(dir, sourceRoot))) continue;
                foreach (string child in Directory.EnumerateDirectories(dir))
                {
                    string childRel = Path.GetRelativePath(source.Root, child);
                    if (source.Group == "data" && childRel.Split(Path.DirectorySeparatorChar).Any(p => CacheFolders.Contains(p, StringComparer.OrdinalIgnoreCase))) continue;
                    // Legacy subfolders are entered only when Personal accepts their relative
                    // path, so for example saves is walked but bin is not.
                    if (source.Group == "legacy" && !Personal(childRel)) continue;
                    stack.Push(child);
                }
                foreach (string file in Directory.EnumerateFiles(dir))
                {
                    var info = new FileInfo(file);
                    string rel = Path.GetRelativePath(source.Root, file);
                    if ((info.Attributes & FileAttributes.ReparsePoint) != 0) { skipped++; continue; }
                    // Model files and runtime lock markers are not personal content.
                    if (info.Extension.Equals(".gguf", StringComparison.OrdinalIgnoreCase) ||
                        new[] { "LOCK", "lockfile", "SingletonLock", "SingletonSocket", "SingletonCookie" }.Contains(info.Name, StringComparer.OrdinalIgnoreCase)) continue;
                    if (source.Group == "legacy" && !Personal(rel)) continue;
                    string sum = ""; long bytes = 0, stamp = 0; bool done = false;
                    // Up to three attempts; the filter on the catch lets the third failure escape
                    // to Capture.
                    for (int attempt = 0; attempt < 3 && !done; attempt++)
                    {
                        try
                        {
                            // Size and time are read before hashing so the check after copying can
                            // tell whether the file changed during the backup.
                            info.Refresh(); bytes = info.Length; stamp = info.LastWriteTimeUtc.Ticks;
                            sum = Hash(file);
                            Normal(objects);
                            string stored = Path.Combine(objects, sum + ".bin");
                            if (File.Exists(stored) && (File.GetAttributes(stored) & FileAttributes.ReparsePoint) != 0)
                                throw new IOException("A personal-record recovery file is a link.");
                            // Identical contents share one object; an existing object is reused
                            // only if its size and hash still match, otherwise it is rewritten.
                            if (!File.Exists(stored) || new FileInfo(stored).Length != bytes || Hash(stored) != sum)
                            {
                                // Copying to a uniquely named part file and then moving it means a
                                // failed copy leaves no half-written object under the hash name.
                                string partial = stored + "." + Guid.NewGuid().ToString("N") + ".part";
                                try
                                {
                                    File.Copy(file, partial);
                                    if (new FileInfo(partial).Length != bytes || Hash(partial) != sum) throw new IOException("Personal records are still changing. Retry after SYVIREN closes.");
                                    File.Move(partial, stored, true);
                                }
                                finally { if (File.Exists(partial)) File.Delete(partial); }
                            }
                            info.Refresh();
                            // If the source changed while it was copied, the recorded hash may not
                            // describe the current file, so the attempt fails and is retried after
                            // a short sleep.
                            if (info.Length != bytes || info.LastWriteTimeUtc.Ticks != stamp)
                                throw new IOException("Personal records are still changing. Retry after SYVIREN closes.");
                            done = true;
                        }
                        catch (IOException) when (attempt < 2) { System.Threading.Thread.Sleep(100); }
                    }
                    if (!done) throw new IOException("The personal-record backup could not finish. The app was not replaced.");
                    list.Add(new Entry(source.Group, rel, bytes, stamp, sum));
                }
            }
        }
        // Finding nothing means no manifest is written and the caller gets null, which
        // RestoreMissing treats as nothing to restore.
        if (list.Count == 0) return null;
        Normal(vault);
        string snapshots = Path.Combine(vault, "snapshots"); Normal(snapshots);
        // UTC time plus a GUID keeps two manifests made in the same second apart.
        string man = Path.Combine(snapshots,
            DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".json");
        var snap = new Snapshot(Path.GetFullPath(dataRoot), Path.GetFullPath(installRoot), vault, man, list.ToArray(), skipped);
        File.WriteAllText(man, JsonSerializer.Serialize(new { Version = version, CreatedUtc = DateTimeOffset.UtcNow, Snapshot = snap }));
        return snap;
    }
    static string Hash(string file)
    {
        // Sharing write and delete lets the hash read files another process still has open for
        // writing.
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1024 * 1024);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
    static void Normal(string dir)
    {
        // Checks the folder and every existing ancestor for a link before creating anything, so
        // the vault or a restore folder cannot be redirected elsewhere.
        for (var parent = new DirectoryInfo(dir); parent != null; parent = parent.Parent)
            if (parent.Exists && (parent.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("A personal-record backup path is a link.");
        Directory.CreateDirectory(dir);
    }
    internal sealed class BackupException(Exception inner)
        : IOException("Your personal records could not be backed up. The update stopped before replacing SYVIREN. Your existing records are kept.", inner)
    {
    }
    /// Restore only missing personal-record files from an exact saved manifest.
    internal static int RestoreMissing(Snapshot? snapshot)
    {
        if (snapshot == null) return 0;
        int restored = 0;
        foreach (var entry in snapshot.Files)
        {
            // Any group other than data or legacy in a manifest is rejected.
            string root = entry.Group == "data" ? snapshot.DataRoot : entry.Group == "legacy" ? snapshot.InstallRoot :
                throw new InvalidDataException("Invalid record group");
            string target = Path.GetFullPath(Path.Combine(root, entry.Relative));
            // The containment check rejects relative paths such as ..\x that would land outside
            // the root, and the 64-hex-digit rule keeps the hash from adding path parts to the
            // object name.
            if (!Inside(target, root) || entry.SHA256.Length != 64 || !entry.SHA256.All(Uri.IsHexDigit))
                throw new InvalidDataException("Invalid personal-record backup path");
            // Existing files are never overwritten; only missing ones are put back.
            if (File.Exists(target)) continue;
            string source = Path.Combine(snapshot.Vault, "objects", entry.SHA256 + ".bin");
            if (!File.Exists(source) || (File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0 ||
                new FileInfo(source).Length != entry.Bytes || Hash(source) != entry.SHA256)
                throw new InvalidDataException("The personal-record recovery file did not match.");
            Normal(Path.GetDirectoryName(target)!);
            // Restored first to a part file beside the target, then moved in without overwrite.
            string partial = target + ".record-restore-" + Guid.NewGuid().ToString("N");
            try
            {
                File.Copy(source, partial);
                if (Hash(partial) != entry.SHA256) throw new InvalidDataException("The personal-record recovery file did not match.");
                // If something created the target in the meantime, that file is kept, finally
                // removes the part file, and the entry is not counted.
                try { File.Move(partial, target); }
                catch (IOException) when (File.Exists(target)) { continue; }
            }
            finally { if (File.Exists(partial)) File.Delete(partial); }
            // Resets the last-write time to the captured stamp, so a restored file carries the
            // time it had at backup.
            File.SetLastWriteTimeUtc(target, new DateTime(entry.Stamp, DateTimeKind.Utc));
            restored++;
        }
        return restored;
    }
}
