/*
 * Installs, updates and uninstalls an app in one per-user target folder. It records the installed
 * files in a JSON marker and creates shortcuts and an HKCU uninstall entry. The constructor
 * resolves paths and validates the target, and it throws before any work when the target is
 * unacceptable. Install and Uninstall each hold a lock file in the target's parent folder for
 * their whole run and stop the running app before touching files. Install reads the previous
 * marker before overwriting it, and that marker decides which old files are kept or deleted. Test
 * mode redirects registry keys and shortcut folders under roots keyed by a hash of the target
 * path.
 */
using System.IO.Compression;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SolnoBex;

sealed class InstallEngine
{
    readonly Options o;
    /// <summary>
    /// Receives (bytes done, bytes total, current name); Install calls it per copied buffer, per
    /// skipped file and per download step, ending with (total,total,"done").
    /// </summary>
    readonly Action<(long Done,long Total,string Name)> progress;
    /// <summary>
    /// Asked before closing a running app interactively; returning false cancels the operation with
    /// OperationCanceledException.
    /// </summary>
    readonly Func<string,bool> confirm;
    /// <summary>
    /// Both are full paths with any trailing separator removed, which every "target+\" containment
    /// check below relies on.
    /// </summary>
    readonly string target, source;
    /// <summary>
    /// First 16 hex digits of the SHA-256 of the upper-cased target path, so the same folder typed
    /// in a different case gets the same id, lock file and test roots.
    /// </summary>
    readonly string testId;
    readonly string testRoot;
    /// <summary>
    /// A sibling of the target folder that holds test-mode Start Menu and Desktop shortcuts, so
    /// test runs never touch the real ones.
    /// </summary>
    readonly string shortcutRoot;
    /// <summary>
    /// Kept as given; ValidateTarget normalises a copy only for the overlap check.
    /// </summary>
    readonly string dataPath;
    /// <summary>
    /// Run and StartupApproved values and the Uninstall key are all under HKCU and pass through
    /// RegPath, so test mode redirects them too.
    /// </summary>
    const string RunPath=@"Software\Microsoft\Windows\CurrentVersion\Run",ApprovedPath=@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run",UninstallPath=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\LK",MarkerName=".lk-install.json";
    public InstallEngine(Options options,Action<(long Done,long Total,string Name)> onProgress,Func<string,bool> onConfirm)
    {
        o=options;progress=onProgress;confirm=onConfirm;
        // Trimming turns a drive root such as C:\ into C:, which ValidateTarget then rejects as
        // the root itself.
        target=Path.GetFullPath(o.Target).TrimEnd(Path.DirectorySeparatorChar);source=Path.GetFullPath(o.Source).TrimEnd(Path.DirectorySeparatorChar);
        testId=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(target.ToUpperInvariant())))[..16];
        testRoot=@"Software\SolnoBexTest\"+testId;
        shortcutRoot=Path.Combine(Path.GetDirectoryName(target)!,".SolnoBexTestLinks-"+testId);
        dataPath=o.DataFolder;
        // Validation runs in the constructor, so every instance, including one used only to
        // uninstall, has a checked target.
        ValidateTarget();
    }

    /// <summary>
    /// In test mode every HKCU path is moved under a per-target test root with the leading
    /// Software\ dropped, e.g. Software\Microsoft\...\Run becomes
    /// Software\SolnoBexTest\&lt;id&gt;\Microsoft\...\Run.
    /// </summary>
    string RegPath(string normal)=>o.Test?testRoot+@"\"+normal.Replace(@"Software\",""):normal;
    string StartMenuDir=>o.Test?Path.Combine(shortcutRoot,"StartMenu"):Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),@"Microsoft\Windows\Start Menu\Programs");
    string DesktopDir=>o.Test?Path.Combine(shortcutRoot,"Desktop"):Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    string StartLink=>Path.Combine(StartMenuDir,"SYVIREN.lnk");
    string DesktopLink=>Path.Combine(DesktopDir,"SYVIREN.lnk");
    /// <summary>
    /// Legacy shortcut names; they are only deleted when they open something inside the target.
    /// </summary>
    string OldStartLink=>Path.Combine(StartMenuDir,"LK.lnk");
    string OldDesktopLink=>Path.Combine(DesktopDir,"LK.lnk");
    string MarkerPath=>Path.Combine(target,MarkerName);

    /// <summary>
    /// Returns the Sydeza.exe path whenever SYVIREN.exe is absent, even if Sydeza.exe does not
    /// exist either, so callers still check File.Exists.
    /// </summary>
    static string AppPath(string folder)=>File.Exists(Path.Combine(folder,"SYVIREN.exe"))?Path.Combine(folder,"SYVIREN.exe"):Path.Combine(folder,"Sydeza.exe");

    void ValidateTarget()
    {
        // Rejects very short paths (fewer than 8 characters, e.g. C:\Apps) and a bare drive root.
        if(target.Length<8||Path.GetPathRoot(target)!.TrimEnd(Path.DirectorySeparatorChar).Equals(target,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Unsafe install target");
        // The Windows, Program Files and System folders and everything beneath them are refused;
        // the trailing backslash keeps C:\Windows2 from matching C:\Windows.
        foreach(string p in new[]{Environment.GetFolderPath(Environment.SpecialFolder.Windows),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.System)})
        if(target.Equals(p,StringComparison.OrdinalIgnoreCase)||target.StartsWith(p.TrimEnd('\\')+@"\",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Protected install target");
        // Overlap in either direction with the package folder is refused for install and update;
        // uninstall skips this because it does not copy from the source.
        if(!o.Uninstall&&(target.Equals(source,StringComparison.OrdinalIgnoreCase)||target.StartsWith(source+@"\",StringComparison.OrdinalIgnoreCase)||source.StartsWith(target+@"\",StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("The install location overlaps the package folder. Choose a separate location with Browse, such as "+Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","SYVIREN")+". Do not install inside the folder containing the extracted package.");
        string dataTarget=Path.GetFullPath(dataPath).TrimEnd(Path.DirectorySeparatorChar);
        // The data folder is normalised here the same way as target, so C:\x\data\ and C:\x\data
        // compare equal.
        if(!o.Uninstall&&(target.Equals(dataTarget,StringComparison.OrdinalIgnoreCase)||target.StartsWith(dataTarget+@"\",StringComparison.OrdinalIgnoreCase)||dataTarget.StartsWith(target+@"\",StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Choose an install folder separate from SYVIREN's notes and download cache, such as LocalAppData/Programs/LK.");
        // Test installs must live under the temp folder so the whole run stays disposable.
        if(o.Test&&!target.StartsWith(Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\')+@"\",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Test target must be under TEMP");
        // Only the target itself is checked here; EnsureNormalDirectory checks every ancestor once
        // Install or LockTarget runs.
        if(Directory.Exists(target)&&(File.GetAttributes(target)&FileAttributes.ReparsePoint)!=0) throw new InvalidOperationException("Target is a reparse point");
    }

    /// <summary>
    /// Depth-first walk using an explicit stack; it yields lazily, so a reparse point throws only
    /// when enumeration reaches it, and the order is unsorted (Install sorts afterwards).
    /// </summary>
    static IEnumerable<(string Path,string Relative)> SourceFiles(string root)
    {
        var stack=new Stack<string>();stack.Push(root);
        while(stack.Count>0){string d=stack.Pop();if((File.GetAttributes(d)&FileAttributes.ReparsePoint)!=0) throw new InvalidOperationException("Source contains a reparse point");
        foreach(string x in Directory.EnumerateDirectories(d)) stack.Push(x);
        foreach(string f in Directory.EnumerateFiles(d)){if((File.GetAttributes(f)&FileAttributes.ReparsePoint)!=0) throw new InvalidOperationException("Source contains a reparse point");yield return(f,Path.GetRelativePath(root,f));}}
    }

    /// <summary>
    /// Creates the missing parts of path one level at a time, then checks every existing ancestor
    /// up to the drive root for reparse points.
    /// </summary>
    static void EnsureNormalDirectory(string path)
    {
        var missing=new Stack<string>();
        string? p=path;
        // Walks upward and stacks each missing folder; for C:\a\b\c with only C:\a present, the
        // stack holds C:\a\b on top of C:\a\b\c, so creation runs from the top down.
        for(;!string.IsNullOrEmpty(p)&&!Directory.Exists(p);p=Path.GetDirectoryName(p)) missing.Push(p);
        if(p is not null&&Directory.Exists(p)&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0) throw new InvalidOperationException("Destination contains a reparse point");
        while(missing.Count>0) Directory.CreateDirectory(missing.Pop());
        // This second pass re-checks the whole chain after creation, including folders that
        // already existed above the first existing one.
        string cursor=path;
        while(cursor is not null)
        {
            if(Directory.Exists(cursor)&&(File.GetAttributes(cursor)&FileAttributes.ReparsePoint)!=0) throw new InvalidOperationException("Destination contains a reparse point");
            string? above=Path.GetDirectoryName(cursor);
            // Stops at the root, where GetDirectoryName would return null.
            if(cursor==Path.GetPathRoot(cursor)) break;
            cursor=above!;
        }
    }

    /// <summary>
    /// A missing destination or a different length returns false without hashing; only equal-length
    /// files are compared by SHA-256 of their full contents.
    /// </summary>
    static bool SameFile(string from,string to)
    {
        var a=new FileInfo(from);var b=new FileInfo(to);if(!b.Exists||a.Length!=b.Length) return false;
        using FileStream fa=File.OpenRead(from),fb=File.OpenRead(to);return SHA256.HashData(fa).SequenceEqual(SHA256.HashData(fb));
    }

    /// <summary>
    /// Returns "install" (full copy), "update" (newer or unknown version) or "current" (nothing to
    /// do); Install skips all work on "current".
    /// </summary>
    public string InstallDisposition()
    {
        var marker=ReadMarker();string installedExe=AppPath(target);
        // Without a valid marker, an installed exe and a source SYVIREN.exe, nothing can be compared,
        // so a full install is done.
        if(marker is null||!File.Exists(installedExe)||!File.Exists(Path.Combine(source,"SYVIREN.exe"))) return "install";
        // A Sydeza.exe install is always upgraded regardless of version.
        if(Path.GetFileName(installedExe).Equals("Sydeza.exe",StringComparison.OrdinalIgnoreCase)) return "update";
        // Prefers the version from package info, then the exe's file version, then "", which fails
        // to parse and leads to "update".
        var newVersion=o.Package?.Info.Version??FileVersionInfo.GetVersionInfo(Path.Combine(source,"SYVIREN.exe")).FileVersion??"";
        // Example: marker 1.2.0 and incoming 1.3.0 gives "update"; 1.3.0 and 1.2.0 gives
        // "current", so an older package never downgrades.
        if(Version.TryParse(marker.Version,out var installed)&&Version.TryParse(newVersion,out var incoming))
        {
            if(installed>incoming) return "current";
            if(installed<incoming) return "update";
            // Equal versions reinstall only for a repair request or when a file listed in the
            // marker is missing or resolves outside the target.
            if(o.Repair||marker.Files.Any(rel=>Path.IsPathRooted(rel)||!Path.GetFullPath(Path.Combine(target,rel)).StartsWith(target+@"\",StringComparison.OrdinalIgnoreCase)||!File.Exists(Path.Combine(target,rel))))
                return "install";
            return "current";
        }
        // Any unparsable version on either side falls through to an update.
        return "update";
    }

    /// <summary>
    /// Checks an optional delta manifest and returns its relative-path-to-hash map, or null for a
    /// full package; Install then uses the map's keys as the installed file list.
    /// </summary>
    Dictionary<string,string>? ValidateDelta()
    {
        string manifestPath=Path.Combine(source,".lk-delta.json");
        if(!File.Exists(manifestPath)) return null;
        // A delta package is refused outside update mode.
        if(!o.Update) throw new InvalidOperationException("This package is only for updating an existing SYVIREN installation.");
        using var json=JsonDocument.Parse(File.ReadAllText(manifestPath));
        // The installed version comes from the marker, else from the installed exe's file version,
        // else "", and must exactly equal the manifest's "from" string.
        string from=json.RootElement.GetProperty("from").GetString()??"",installed=ReadMarker()?.Version??(File.Exists(AppPath(target))?FileVersionInfo.GetVersionInfo(AppPath(target)).FileVersion??"":"");
        if(from!=installed) throw new InvalidOperationException("This update was made for a different installed build. Use the full update package.");
        var files=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        foreach(var item in json.RootElement.GetProperty("files").EnumerateObject())
        {
            // Manifest names use forward slashes; they are converted before the containment check.
            string rel=item.Name.Replace('/',Path.DirectorySeparatorChar);string hash=item.Value.GetString()??"";string candidate=Path.GetFullPath(Path.Combine(target,rel));
            // Each entry must be relative, contain no colon, stay inside the target and carry a
            // 64-digit hex hash.
            if(Path.IsPathRooted(rel)||rel.Contains(':')||!candidate.StartsWith(target+@"\",StringComparison.OrdinalIgnoreCase)||hash.Length!=64||!hash.All(Uri.IsHexDigit)) throw new InvalidDataException("Invalid delta manifest");
            string changed=Path.GetFullPath(Path.Combine(source,rel));
            if(!changed.StartsWith(source+@"\",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid delta source");
            // A listed file is checked against its package copy when shipped, otherwise against
            // the copy already installed, so every listed file must be present in one of the two
            // with the given hash.
            string baseFile=File.Exists(changed)?changed:candidate;
            if(!File.Exists(baseFile)||(File.GetAttributes(baseFile)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("An update base file is missing: "+rel);
            using var baseStream=File.OpenRead(baseFile);
            if(!Convert.ToHexString(SHA256.HashData(baseStream)).Equals(hash,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("An update base file changed: "+rel);
            files.Add(rel,hash);
        }
        // The app itself must always be listed, since Install verifies the copied SYVIREN.exe at
        // the end.
        if(!files.ContainsKey("SYVIREN.exe")) throw new InvalidDataException("Missing app in delta manifest");
        SetupLog.Write("delta base verified "+from+" files="+files.Count);return files;
    }

    /// <summary>
    /// The lock file sits in the target's parent and is opened with FileShare.None, so a second
    /// install or uninstall for the same target fails with IOException until the first one disposes
    /// the stream.
    /// </summary>
    FileStream LockTarget()
    {
        string parent=Path.GetDirectoryName(target)!;
        // The parent is created and checked first, because the lock file is created inside it.
        EnsureNormalDirectory(parent);
        try{return new FileStream(Path.Combine(parent,".SYVIREN-install-"+testId+".lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
        catch(IOException){throw new InvalidOperationException("Another SYVIREN setup or uninstall is using this location. Let it finish, then retry, or choose a different install location with Browse.");}
    }

    /// <summary>
    /// Runs the whole install under the lock: disposition check, package and delta validation,
    /// stopping the app, backing up personal records, copying, downloading assets, pruning stale
    /// files, restoring records, verifying the exe, then writing the marker, uninstaller, shortcuts
    /// and registry.
    /// </summary>
    public void Install()
    {
        using var installLock=LockTarget();
        // Checked under the lock so two setups cannot both decide to install.
        if(InstallDisposition()=="current"){SetupLog.Write("already current; installation skipped");return;}
        if(!Directory.Exists(source)||!File.Exists(Path.Combine(source,"SYVIREN.exe"))) throw new FileNotFoundException("The package must contain LK\\SYVIREN.exe");
        // The copied app's version is what goes into the marker and the registry, not the package
        // info version used by InstallDisposition.
        string version=FileVersionInfo.GetVersionInfo(Path.Combine(source,"SYVIREN.exe")).FileVersion ?? throw new InvalidDataException("The downloaded app has no version information.");
        // ToArray forces the source walk, so a reparse point in the package aborts before anything
        // changes; personal records and the delta manifest are never copied over the user's files.
        var filesToCopy=SourceFiles(source).Where(x=>!x.Relative.Equals(".lk-delta.json",StringComparison.OrdinalIgnoreCase)&&!UserRecords.Personal(x.Relative)).OrderBy(x=>x.Relative,StringComparer.OrdinalIgnoreCase).ToArray();
        // The delta is validated before the app is stopped or any file written, so a mismatched
        // delta leaves the install untouched.
        var deltaBase=ValidateDelta();
        SystemGuard.Require(o,false);
        StopRunningApp();
        progress((0,1,SYVIREN.Product.ProductLanguage.Text("Saving your personal records…",o.Language)));
        // Backups go in a sibling of the data folder, a separate per-target folder in test mode,
        // and are tagged with the new version.
        var records=UserRecords.Capture(dataPath,target,source,Path.Combine(Path.GetDirectoryName(dataPath)!,o.Test?"SYVIREN-TestBackups-"+testId:"SYVIREN-Backups"),version);
        SetupLog.Write("personal records protected files="+(records?.Files.Length??0)+" manifest="+(records?.Manifest??"none"));
        // Total starts as the package size; skipped files still add their size so the bar reaches
        // the end.
        long total=filesToCopy.Sum(x=>new FileInfo(x.Path).Length),done=0;
        // Read before copying, because the old file list decides what is kept or deleted after the
        // new files land.
        var oldMarker=ReadMarker();
        EnsureNormalDirectory(target);
        foreach(var item in filesToCopy)
        {
            string from=item.Path,relative=item.Relative;
            // The resolved destination must stay inside the target, so no package path can escape
            // it.
            string to=Path.GetFullPath(Path.Combine(target,relative));if(!to.StartsWith(target+@"\",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Invalid package path");
            EnsureNormalDirectory(Path.GetDirectoryName(to)!);
            if(File.Exists(to)&&(File.GetAttributes(to)&FileAttributes.ReparsePoint)!=0) throw new InvalidOperationException("Destination contains a reparse point");
            long size=new FileInfo(from).Length;
            // Unchanged files are skipped after a full hash compare; a skipped file still counts
            // as done.
            if(SameFile(from,to))
            {
                SetupLog.Write("skip unchanged file "+relative+" bytes="+size.ToString());done+=size;progress((done,total,relative));
                continue;
            }
            // Copying into a .lkcopy sibling and moving it over the destination means a failed
            // copy never leaves a half-written file under the real name.
            string tempDestination=to+".lkcopy";
            try
            {
                using(var input=new FileStream(from,FileMode.Open,FileAccess.Read,FileShare.Read,1024*1024))
                using(var output=new FileStream(tempDestination,FileMode.Create,FileAccess.Write,FileShare.None,1024*1024))
                {
                    var buffer=new byte[1024*1024];int read;while((read=input.Read(buffer))>0){output.Write(buffer,0,read);done+=read;progress((done,total,relative));}
                }
                File.Move(tempDestination,to,overwrite:true);
            }
            finally
            {
                // Runs after a successful move too, when the temp file no longer exists, and
                // removes a partial copy after a failure.
                if(File.Exists(tempDestination)) File.Delete(tempDestination);
            }
            SetupLog.Write("copy "+relative+" bytes="+size.ToString());
        }
        // With a delta, the manifest keys (including unchanged files not shipped in the package)
        // become the new file list; otherwise every copied relative path does.
        var current=(deltaBase?.Keys??filesToCopy.Select(x=>x.Relative)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if(RequiredAssets.Needed(source))
        {
            // The two-hour timeout applies to the whole client, which serves every model download
            // below.
            using var web=new HttpClient{Timeout=TimeSpan.FromHours(2)};web.DefaultRequestHeaders.UserAgent.ParseAdd("SYVIREN-Setup/0.4.1");
            bool bigCard=RequiredAssets.BigCard();
            SetupLog.Write("graphics card for the 9B: "+(bigCard?"yes":"no -- the 9B is not downloaded"));
            // Large models are only wanted when RequiredAssets.BigCard() returns true.
            var wanted=RequiredAssets.Models.Where(a=>bigCard||!RequiredAssets.Large(a)).ToArray();
            // a model a previous card wanted but this one doesn't: leave it, and forget it, or the app
            // would say done and then ask for it again
            foreach(var unwanted in RequiredAssets.Models.Except(wanted))
            if(File.Exists(Path.Combine(target,unwanted.Name))) current.Add(unwanted.Name);
            // Download sizes are added to the total before the first transfer so progress stays
            // monotonic.
            total+=wanted.Sum(a=>a.Size);foreach(var asset in wanted)
            {
                string dest=Path.GetFullPath(Path.Combine(target,asset.Name));if(!dest.StartsWith(target+@"\",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid asset target");
                EnsureNormalDirectory(Path.GetDirectoryName(dest)!);
                // start snapshots the byte count so the callback's n is reported as an offset
                // within this asset; afterwards done advances by the declared size, not by the
                // bytes reported.
                long start=done;
                RequiredAssets.Transfer(web,asset,dest,n=>progress((start+n,total,"Downloading AI · "+Path.GetFileName(asset.Name)))).GetAwaiter().GetResult();
                done+=asset.Size;current.Add(asset.Name);
            }
        }
        // Old .gguf files, update.json and personal files that still exist are carried into the
        // new list, so the pruning below never deletes them.
        if(oldMarker is not null)
        foreach(string old in oldMarker.Files.Where(x=>!current.Contains(x)&&(x.EndsWith(".gguf",StringComparison.OrdinalIgnoreCase)||x.Equals("update.json",StringComparison.OrdinalIgnoreCase)||UserRecords.Personal(x))))
        {
            string candidate=Path.Combine(target,old);
            if(File.Exists(candidate)) current.Add(old);
        }
        // When the new list has no ai\cuda\ files, existing ones from the old marker are kept;
        // separators are normalised because marker entries may use either slash.
        if(oldMarker is not null&&!current.Any(x=>x.Replace('/','\\').StartsWith(@"ai\cuda\",StringComparison.OrdinalIgnoreCase)))
            foreach(string old in oldMarker.Files.Where(x=>x.Replace('/','\\').StartsWith(@"ai\cuda\",StringComparison.OrdinalIgnoreCase)))
                if(File.Exists(Path.Combine(target,old))) current.Add(old);
        // Whatever the old marker listed and the new list lacks is deleted, except personal
        // records and paths that resolve outside the target.
        if(oldMarker is not null)
            foreach(string old in oldMarker.Files.Where(x=>!current.Contains(x)))
            {
                if(UserRecords.Personal(old)) continue;
                string delete=Path.GetFullPath(Path.Combine(target,old));
                if(delete.StartsWith(target+@"\",StringComparison.OrdinalIgnoreCase)&&File.Exists(delete)){File.Delete(delete);SetupLog.Write("remove stale "+old);}
            }
        // Restoration runs after pruning so a record removed during the update comes back.
        int restored=UserRecords.RestoreMissing(records);
        SetupLog.Write("personal records restored missing="+restored);
        if(!File.Exists(Path.Combine(target,"SYVIREN.exe"))) throw new FileNotFoundException("The copied app is missing. Check Windows Security protection history.",Path.Combine(target,"SYVIREN.exe"));
        // The installed exe must hash-match the package exe before the marker is rewritten.
        if(!SameFile(from:Path.Combine(source,"SYVIREN.exe"),to:Path.Combine(target,"SYVIREN.exe"))) throw new InvalidDataException("The copied app differs from the verified source. Installation was not marked complete.");
        // Installed files are replaced/removed; user data and caches stay under their configured folder.
        SetupLog.Write("user data and active download cache kept at "+dataPath);
        // An update of a folder with no marker copies files only: no marker, uninstaller,
        // shortcuts or registry entry are written.
        if(o.Update&&oldMarker is null)
        {
            // user/working folder, no record of us installing here: don't claim ownership
            SetupLog.Write("updated a folder the setup didn't install: files only, version="+version+" files="+filesToCopy.Length);
        }
        else
        {
        // The marker stores the version and the sorted file list; the next run's ReadMarker and
        // pruning depend on it.
        File.WriteAllText(MarkerPath,JsonSerializer.Serialize(new Marker(version,current.Order().ToArray())));
        // The uninstaller is written after the marker, which Uninstall requires to exist.
        EmbeddedPackage.CopyInstaller(Path.Combine(target,"Uninstall.exe"));
        MakeShortcuts();WriteUninstallRegistry(version,total);
        SetupLog.Write((o.Update?"updated":"installed")+" version="+version+" files="+filesToCopy.Length);
        }
        progress((total,total,"done"));
        // Test runs never launch the app.
        if(o.Launch&&!o.Test){Process.Start(new ProcessStartInfo(Path.Combine(target,"SYVIREN.exe")){UseShellExecute=true,WorkingDirectory=target});SetupLog.Write("launch SYVIREN.exe");}
    }

    /// <summary>
    /// Returns null when the marker is missing, unreadable, has no files, or lists a blank, rooted
    /// or escaping path; callers treat null as "no prior install".
    /// </summary>
    Marker? ReadMarker()
    {
        try{if(!File.Exists(MarkerPath)) return null;var m=JsonSerializer.Deserialize<Marker>(File.ReadAllText(MarkerPath));return m?.Files is null||m.Files.Length==0||m.Files.Any(rel=>string.IsNullOrWhiteSpace(rel)||Path.IsPathRooted(rel)||!Path.GetFullPath(Path.Combine(target,rel)).StartsWith(target+@"\",StringComparison.OrdinalIgnoreCase))?null:m;}
        catch{return null;}
    }

    /// <summary>
    /// Matches by process name and then by exact executable path, so the same app running from
    /// another folder is left alone; processes whose module cannot be read are excluded.
    /// </summary>
    Process[] RunningApp()
    {
        if(o.Test) return [];
        string[] expected=[Path.Combine(target,"SYVIREN.exe"),Path.Combine(target,"Sydeza.exe")];
        return Process.GetProcessesByName("SYVIREN").Concat(Process.GetProcessesByName("Sydeza")).DistinctBy(p=>p.Id).Where(p=>
        {try{return expected.Any(exe=>p.MainModule?.FileName.Equals(exe,StringComparison.OrdinalIgnoreCase)==true);}catch{return false;}}).ToArray();
    }

    /// <summary>
    /// In update mode closing is automatic: wait for the launching process, poll, send a quit
    /// command, poll again, then kill the process tree. Otherwise the user is asked before a
    /// graceful quit and again before a force close.
    /// </summary>
    void StopRunningApp()
    {
        if(o.Update)
        {
            // Waits up to 60 s for the process named by AfterPid; a process that has already
            // exited throws here and is ignored.
            if(o.AfterPid>0)try{using var setupParent=Process.GetProcessById(o.AfterPid);setupParent.WaitForExit(60000);}catch{}
            // Polls up to 20 times at 500 ms, about 10 s, for the app to exit on its own.
            for(int wait=0;wait<20&&RunningApp().Length>0;wait++) Thread.Sleep(500);
            if(RunningApp().Length>0)
            {
                string app=AppPath(target);
                try{var si=new ProcessStartInfo(app,"--cmd quit");si.UseShellExecute=false;si.CreateNoWindow=true;si.WorkingDirectory=target;
                    using var quit=Process.Start(si);quit?.WaitForExit(5000);}
                catch{/* not responding */}
                // After the quit command, polls up to 30 times (about 15 s) before killing the
                // tree.
                for(int wait=0;wait<30&&RunningApp().Length>0;wait++) Thread.Sleep(500);
                foreach(var old in RunningApp()){try{old.Kill(true);old.WaitForExit(5000);}catch{}}
                SetupLog.Write("update: the app had to be closed");
            }
            // Helper processes under the target are given about 10 s, then killed individually.
            for(int wait=0;wait<20&&Children().Length>0;wait++) Thread.Sleep(500);
            foreach(var child in Children()){try{child.Kill();child.WaitForExit(3000);}catch{}}
            return;
        }
        var running=RunningApp();if(running.Length==0) return;
        if(!confirm("SYVIREN is running from this install folder. Close it to continue?")) throw new OperationCanceledException("SYVIREN is running");
        // Unlike the update path, a failure to start the quit command here is not caught and
        // propagates.
        using(var quit=Process.Start(new ProcessStartInfo(AppPath(target),"--cmd quit"){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=target})) quit?.WaitForExit(5000);
        for(int wait=0;wait<30&&RunningApp().Length>0;wait++) Thread.Sleep(500);
        running=RunningApp();if(running.Length==0){SetupLog.Write("app quit gracefully");return;}
        if(!confirm("SYVIREN did not close. Force close it?")) throw new OperationCanceledException("SYVIREN remained running");
        // Force close kills only the matched processes, not their process trees.
        foreach(var p in running){p.Kill();p.WaitForExit(5000);}SetupLog.Write("app force closed after confirmation");
    }
    /// <summary>
    /// Matches LK and llama-server processes whose executable is anywhere under the target,
    /// including subfolders.
    /// </summary>
    Process[] Children()
    {
        if(o.Test) return [];
        string root=target+Path.DirectorySeparatorChar;
        return Process.GetProcessesByName("LK").Concat(Process.GetProcessesByName("llama-server")).Where(p=>
        {try{return p.MainModule?.FileName.StartsWith(root,StringComparison.OrdinalIgnoreCase)==true;}catch{return false;}}).ToArray();
    }

    /// <summary>
    /// The Start Menu shortcut is always (re)created. On update a Desktop shortcut is recreated
    /// only if a legacy Desktop link pointed here; on install the Desktop option decides, and
    /// unchecking it removes an existing link into this target.
    /// </summary>
    void MakeShortcuts()
    {
        string app=Path.Combine(target,"SYVIREN.exe");
        // Computed before RemoveOldShortcuts deletes the legacy links it looks at.
        bool oldDesktop=OpensHere(OldDesktopLink)||OpensHere(Path.Combine(DesktopDir,"Two of Us.lnk"));
        Shortcut.Create(StartLink,app,target);SetupLog.Write("shortcut "+StartLink);
        if(o.Update)
        {
            if(oldDesktop){Shortcut.Create(DesktopLink,app,target);SetupLog.Write("shortcut "+DesktopLink);}
        }
        else if(o.DesktopShortcut){Shortcut.Create(DesktopLink,app,target);SetupLog.Write("shortcut "+DesktopLink);}
        else if(OpensHere(DesktopLink)){File.Delete(DesktopLink);SetupLog.Write("remove desktop shortcut "+DesktopLink);}
        RemoveOldShortcuts();
    }
    /// <summary>
    /// True only when the link resolves inside the target folder; a link with no readable target
    /// counts as false.
    /// </summary>
    bool OpensHere(string link)=>Shortcut.Target(link)?.StartsWith(target+@"\",StringComparison.OrdinalIgnoreCase)==true;
    void RemoveOldShortcuts()
    {
        // Delete failures are logged rather than thrown, so a locked legacy link does not fail the
        // install or uninstall.
        foreach(string old in new[]{OldStartLink,OldDesktopLink,Path.Combine(StartMenuDir,"Two of Us.lnk"),Path.Combine(DesktopDir,"Two of Us.lnk")})
        if(OpensHere(old)){try{File.Delete(old);SetupLog.Write("remove old shortcut "+old);}catch(Exception ex){SetupLog.Write("old shortcut left "+old+": "+ex.Message);}}
    }

    /// <summary>
    /// Writes the Add/Remove Programs entry and reads two values back to confirm the write took
    /// effect.
    /// </summary>
    void WriteUninstallRegistry(string version,long bytes)
    {
        using var key=Registry.CurrentUser.CreateSubKey(RegPath(UninstallPath),true)??throw new InvalidOperationException("Registry unavailable");
        string uninstaller=Path.Combine(target,"Uninstall.exe");
        key.SetValue("DisplayName","SYVIREN",RegistryValueKind.String);key.SetValue("DisplayVersion",version,RegistryValueKind.String);key.SetValue("Publisher","SYVIREN",RegistryValueKind.String);
        key.SetValue("InstallLocation",target,RegistryValueKind.String);key.SetValue("DisplayIcon",Path.Combine(target,"SYVIREN.exe")+",0",RegistryValueKind.String);
        string testArg=o.Test?" /test":"";
        // Both uninstall commands pass the target explicitly and carry /test in test mode, so the
        // entry uninstalls the same folder the same way.
        key.SetValue("UninstallString","\""+uninstaller+"\" /uninstall /target \""+target+"\""+testArg,RegistryValueKind.String);
        key.SetValue("QuietUninstallString","\""+uninstaller+"\" /uninstall /silent /target \""+target+"\""+testArg,RegistryValueKind.String);
        // Size is in KB rounded up and includes downloaded models: 1,500,000 bytes gives
        // (1,500,000+1,023)/1,024 = 1,465.
        key.SetValue("EstimatedSize",(int)Math.Clamp((bytes+1023)/1024,0,int.MaxValue),RegistryValueKind.DWord);
        key.SetValue("NoModify",1,RegistryValueKind.DWord);key.SetValue("NoRepair",1,RegistryValueKind.DWord);
        if(!string.Equals(key.GetValue("InstallLocation") as string,target,StringComparison.OrdinalIgnoreCase)||
           !string.Equals(key.GetValue("DisplayVersion") as string,version,StringComparison.Ordinal))
            throw new InvalidOperationException("Registry write verification failed");
        SetupLog.Write(@"registry write HKCU\"+RegPath(UninstallPath));
    }

    /// <summary>
    /// Undoes an install in order: lock, stop the app, optionally delete data, remove shortcuts and
    /// registry entries, verify the uninstall key is gone, delete the target, then remove a
    /// temporary self-copy.
    /// </summary>
    public void Uninstall()
    {
        using var installLock=LockTarget();
        // Only the marker file's existence is required here; its contents are not validated.
        if(!File.Exists(MarkerPath)) throw new InvalidOperationException("This folder has no SYVIREN installer marker");
        StopRunningApp();
        // Data is deleted only on request and with the same reparse-point refusal as the target.
        if(o.RemoveData){SafeDelete(dataPath);SetupLog.Write(@"remove data "+dataPath);}else SetupLog.Write(@"keep data "+dataPath);
        if(OpensHere(StartLink)){File.Delete(StartLink);SetupLog.Write(@"remove shortcut "+StartLink);}
        if(OpensHere(DesktopLink)){File.Delete(DesktopLink);SetupLog.Write(@"remove shortcut "+DesktopLink);}
        RemoveOldShortcuts();
        // Missing keys and values are ignored, so running uninstall twice does not fail here.
        using(var run=Registry.CurrentUser.OpenSubKey(RegPath(RunPath),true))foreach(string name in new[]{"SYVIREN","Sydeza LK"})run?.DeleteValue(name,false);
        using(var approved=Registry.CurrentUser.OpenSubKey(RegPath(ApprovedPath),true))foreach(string name in new[]{"SYVIREN","Sydeza LK"})approved?.DeleteValue(name,false);
        Registry.CurrentUser.DeleteSubKeyTree(RegPath(UninstallPath),false);
        // The syviren: handler is removed only when its command points into this target, so another
        // install's registration stays.
        using(var proto=Registry.CurrentUser.OpenSubKey(RegPath(@"Software\Classes\syviren\shell\open\command")))
        {var pointed=proto?.GetValue(null) as string;if(pointed is not null&&pointed.Contains(target,StringComparison.OrdinalIgnoreCase)){proto!.Dispose();Registry.CurrentUser.DeleteSubKeyTree(RegPath(@"Software\Classes\syviren"),false);SetupLog.Write("registry remove syviren: address");}}
        // The uninstall key must be gone before any files are deleted.
        if(Registry.CurrentUser.OpenSubKey(RegPath(UninstallPath))is not null) throw new InvalidOperationException("Registry delete verification failed");
        // In test mode the whole per-target test root goes, including anything redirected under
        // it.
        if (o.Test) Registry.CurrentUser.DeleteSubKeyTree(testRoot, false);
        SetupLog.Write(@"registry remove HKCU\"+RegPath(UninstallPath)+", Run, StartupApproved");
        // The lock file lives in the parent, so deleting the target does not conflict with the
        // held lock.
        SafeDelete(target);if(o.Test) SafeDelete(shortcutRoot);SetupLog.Write("uninstalled "+target);
        if(o.FromTemp) SelfDeleteTemporaryCopy();
    }

    /// <summary>
    /// Removes a temporary uninstaller copy and its folder; a running executable usually cannot
    /// delete itself, so failures are swallowed and CleanOldTemporaryUninstallers removes the copy
    /// later.
    /// </summary>
    static void SelfDeleteTemporaryCopy()
    {
        string installer=Path.GetFullPath(Environment.ProcessPath!);
        string tempRoot=Path.GetFullPath(Path.Combine(Path.GetTempPath(),"SolnoBex"));
        string directory=Path.GetDirectoryName(installer)!;
        // Self-deletion is limited to a %TEMP%\SolnoBex\<32-hex guid>\Uninstall.exe layout, so it
        // never removes an installer elsewhere.
        if(!string.Equals(Path.GetDirectoryName(directory),tempRoot,StringComparison.OrdinalIgnoreCase)||
            !Guid.TryParseExact(Path.GetFileName(directory),"N",out _)||
            !string.Equals(Path.GetFileName(installer),"Uninstall.exe",StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Temporary uninstaller is outside SolnoBex temp folder");
        try{File.Delete(installer);}catch(IOException){}catch(UnauthorizedAccessException){}
        // Directory.Delete is non-recursive, so the folder goes only if Uninstall.exe was its last
        // entry.
        if(!File.Exists(installer)){SetupLog.Write("removed temporary self "+installer);Directory.Delete(directory);return;}
        SetupLog.Write("temporary uninstaller remains locked; next setup cleans it: "+directory);
    }

    /// <summary>
    /// Removes leftover temporary uninstaller folders under %TEMP%\SolnoBex, skipping the current
    /// process's own copy and any copy written in the last ten minutes, which may still be running.
    /// </summary>
    internal static void CleanOldTemporaryUninstallers()
    {
        string tempRoot=Path.GetFullPath(Path.Combine(Path.GetTempPath(),"SolnoBex"));
        if(!Directory.Exists(tempRoot)||(File.GetAttributes(tempRoot)&FileAttributes.ReparsePoint)!=0) return;
        foreach(string directory in Directory.EnumerateDirectories(tempRoot))
        {
            if(!Guid.TryParseExact(Path.GetFileName(directory),"N",out _)) continue;
            if(!string.Equals(Path.GetDirectoryName(Path.GetFullPath(directory)),tempRoot,StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                if((File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0) continue;
                string installer=Path.Combine(directory,"Uninstall.exe");
                if(string.Equals(installer,Environment.ProcessPath,StringComparison.OrdinalIgnoreCase)||!File.Exists(installer)||File.GetLastWriteTimeUtc(installer)>DateTime.UtcNow.AddMinutes(-10)) continue;
                // Only folders holding exactly one entry, the uninstaller, are removed.
                if((File.GetAttributes(installer)&FileAttributes.ReparsePoint)!=0||Directory.EnumerateFileSystemEntries(directory).Count()!=1) continue;
                File.Delete(installer);Directory.Delete(directory,false);
            }
            catch(IOException){}catch(UnauthorizedAccessException){}
        }
    }
    /// <summary>
    /// Deletes depth-first and refuses a reparse point at any level; an earlier sibling may already
    /// be gone when the refusal throws. A missing path is ignored.
    /// </summary>
    static void SafeDelete(string path){if(!Directory.Exists(path))return;if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0) throw new InvalidOperationException("Refusing to delete a reparse point");
    foreach(string child in Directory.EnumerateDirectories(path))SafeDelete(child);foreach(string child in Directory.EnumerateFiles(path))
{if((File.GetAttributes(child)&FileAttributes.ReparsePoint)!=0) throw new InvalidOperationException("Refusing to delete a reparse point");File.Delete(child);} Directory.Delete(path);}

    /// <summary>
    /// Copies the running executable to %TEMP%\SolnoBex\&lt;32-hex guid&gt;\Uninstall.exe, the only
    /// layout SelfDeleteTemporaryCopy accepts, and starts it with /from-temp and the same flags;
    /// returns 0 without waiting.
    /// </summary>
    public static int RelaunchUninstaller(Options o)
    {
        string tempRoot=Path.Combine(Path.GetTempPath(),"SolnoBex");Directory.CreateDirectory(tempRoot);
        string temp=Path.Combine(tempRoot,Guid.NewGuid().ToString("N"));Directory.CreateDirectory(temp);
        string copy=Path.Combine(temp,"Uninstall.exe");File.Copy(Environment.ProcessPath!,copy);
        var si=new ProcessStartInfo(copy){UseShellExecute=false,CreateNoWindow=true};
        // ArgumentList quotes each value, so a target path with spaces arrives as one argument.
        foreach(string a in new[]{"/uninstall","/target",o.Target,"/from-temp"})si.ArgumentList.Add(a);
        if(o.Silent)si.ArgumentList.Add("/silent");
        if(o.Test)si.ArgumentList.Add("/test");
        if(o.RemoveData)si.ArgumentList.Add("/remove-data");
        SetupLog.Write("relaunch temporary uninstaller "+copy);Process.Start(si);return 0;
    }

    /// <summary>
    /// Serialised as .lk-install.json with Version and Files properties; Files holds paths relative
    /// to the target.
    /// </summary>
    sealed record Marker(string Version,string[] Files);
}
