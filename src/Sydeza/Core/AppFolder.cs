/*
 * Finds the per-user data folder under local application data, preferring the SYVIREN folder over
 * the older Sydeza one, and brings the old folder's contents across. Local picks a folder once and
 * caches it. CarryOldFolder moves or merges the old folder and then pins the cache to the new one.
 * Both use the same lock and cache, so calling CarryOldFolder changes what Local returns
 * afterwards. During a merge, files already in the new folder are never overwritten, and the old
 * folder is renamed aside only once every one of its files has a counterpart.
 */
namespace Sydeza.Core;
using System.IO;
using System.Text.Json.Nodes;

public static class AppFolder
{
    private const String Was = "Sydeza", Now = "SYVIREN", Settings = "settings.json";
    private static readonly Object gate = new();
    private static String? folder;

    public static String Local
    {
        get
        {
            lock (gate)
            {
                if (folder is not null) { return folder; }
                var home = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var now = Path.Combine(home, Now);
                var was = Path.Combine(home, Was);
                // The old folder wins only when the new one lacks settings.json and the old one
                // has it; when neither has it, the new folder is used.
                var chosen = File.Exists(Path.Combine(now, Settings)) || !File.Exists(Path.Combine(was, Settings)) ? now : was;
                Directory.CreateDirectory(chosen);
                folder = chosen;
                return chosen;
            }
        }
    }

    public static void CarryOldFolder(Action<String>? log = null)
    {
        lock (gate)
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var now = Path.Combine(home, Now);
            var was = Path.Combine(home, Was);
            // Clearing the cache makes the next read of Local choose again.
            if (!Directory.Exists(was)) { folder = null; return; }
            try
            {
                // If the new folder does not exist, one rename carries everything; otherwise the
                // two folders are merged file by file.
                if (!Directory.Exists(now)) { Directory.Move(was, now); log?.Invoke("app folder: " + was + " is now " + now); }
                else { CopyOver(was, now); log?.Invoke("app folder: what was in " + was + " is now in " + now); SetAside(was, log); }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // A failed move or merge falls back to copying, and a failure here is only logged.
                try
                {
                    CopyOver(was, now);
                    log?.Invoke("app folder: " + was + " could not be moved (" + ex.GetType().Name + "); its files are in " + now);
                    SetAside(was, log);
                }
                catch (Exception more) { log?.Invoke("app folder: " + more.GetType().Name + " " + more.Message); }
            }
            // This runs after every path above, so Local then always returns the new folder.
            Directory.CreateDirectory(now);
            folder = now;
        }
    }

    private static void SetAside(String was, Action<String>? log)
    {
        var now = Path.Combine(Path.GetDirectoryName(was)!, Now);
        foreach (var file in Directory.GetFiles(was, "*", SearchOption.AllDirectories))
        {
            // Any old file with no match in the new folder stops the rename, and the old folder
            // stays in place.
            if (!File.Exists(Path.Combine(now, Path.GetRelativePath(was, file)))) { return; }
        }
        var keep = was + ".old";
        // Tries Sydeza.old, then Sydeza.old2 up to Sydeza.old49; if that name is also taken, the
        // move fails and is logged.
        for (var number = 2; Directory.Exists(keep) && number < 50; number++) { keep = was + ".old" + number; }
        try { Directory.Move(was, keep); log?.Invoke("app folder: the old " + was + " is kept as " + keep); }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { log?.Invoke("app folder: " + was + " left where it is (" + ex.GetType().Name + ")"); }
    }

    internal static JsonObject? ReadObject(String path)
    {
        // A missing file, unreadable text, invalid JSON or a non-object root all give null.
        try { return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null; }
        catch { return null; }
    }

    private static void CarryStartupState(String was, String now)
    {
        var old = ReadObject(Path.Combine(was, Settings));
        if (old is null) { return; }
        var newSettings = ReadObject(Path.Combine(now, Settings));
        var path = Path.Combine(now, "startup-state.json");
        var state = ReadObject(path) ?? new JsonObject();
        var oldSaysConfirmed = IsTrue(old, "LanguageConfirmed") || IsTrue(old, "OnboardingComplete") || IsTrue(old, "TutorialSeen");
        if (!IsTrue(state, "LanguageConfirmed") && oldSaysConfirmed)
        {
            // The language comes from the new settings if they also show confirmation, else from
            // the old ones, and falls back to "auto".
            var saying = IsTrue(newSettings, "LanguageConfirmed") || IsTrue(newSettings, "OnboardingComplete") || IsTrue(newSettings, "TutorialSeen") ? newSettings : old;
            state["AppLanguage"] = saying?["AppLanguage"]?.DeepClone() ?? (JsonNode)"auto";
            state["LanguageConfirmed"] = true;
        }
        if (IsTrue(old, "TutorialSeen")) { state["TutorialSeen"] = true; }
        // Nothing is written unless at least one flag ends up set.
        if (!IsTrue(state, "LanguageConfirmed") && !IsTrue(state, "TutorialSeen")) { return; }
        Directory.CreateDirectory(now);
        // The state is written to a temporary file first, so a partial write never replaces an
        // existing state file.
        var temp = path + ".tmp";
        File.WriteAllText(temp, state.ToJsonString());
        File.Move(temp, path, true);
    }

    /// <summary>
    /// Only a JSON boolean true counts; a string "true", a missing key or a null object give false.
    /// </summary>
    internal static Boolean IsTrue(JsonObject? value, String key) => value?[key] is JsonValue flag && flag.TryGetValue<Boolean>(out var answer) && answer;

    private static void CopyOver(String was, String now)
    {
        if (!Directory.Exists(was)) { return; }
        // Because this runs before the copy loop, the old folder's startup-state.json is skipped
        // if this step wrote one.
        CarryStartupState(was, now);
        foreach (var file in Directory.GetFiles(was, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(now, Path.GetRelativePath(was, file));
            if (File.Exists(destination)) { continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // A file that fails to copy is skipped, and SetAside then keeps the old folder.
            try { File.Copy(file, destination); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }
    }
}
