/*
 * Parses installer switches and carries out an install or uninstall, either silently or through a
 * setup window, appending each step to a log file in the temp folder. Main first handles the
 * self-check switches, then builds Options, decides whether the files come from the embedded
 * package or from the server, and calls Run. Run prepares prerequisites, asks the engine for its
 * disposition, and installs or uninstalls. RequiredAssets describes the large model downloads,
 * checks graphics memory, and resumes and hash-checks transfers, and its Verify method tests those
 * rules against an in-memory HTTP fixture. SetupErrors turns exceptions into user-facing advice.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using Sydeza.Core;
using SYVIREN.Product;

namespace SolnoBex;

/// <summary>
/// Holds the parsed switches and is disposable because it may own an open download file stream.
/// </summary>
internal sealed class Options : IDisposable
{
    /// <summary>
    /// Dispose closes this stream and clears the field, so calling Dispose again does nothing.
    /// </summary>
    internal FileStream? DownloadLease;
    /// <summary>
    /// Parse may replace this default with the registered install location when no /target is
    /// given.
    /// </summary>
    public string Target { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "LK");
    internal string DataFolder
    {
        get
        {
            // Outside test mode, data goes to the shared local app folder. Test runs instead get a
            // folder next to the target that is unique to that target.
            if (!Test) return AppFolder.Local;
            string full = Path.GetFullPath(Target).TrimEnd(Path.DirectorySeparatorChar);
            // The path is made absolute, stripped of a trailing separator and upper-cased before
            // hashing, so "C:\T\LK\" and "c:\t\lk" give the same 16-hex-character suffix and so
            // share the folder C:\T\.SolnoBexTestData-<hash>.
            string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(full.ToUpperInvariant()))).Substring(0, 16);
            return Path.Combine(Path.GetDirectoryName(full)!, ".SolnoBexTestData-" + hash);
        }
    }
    public string Source { get; set; } = Path.Combine(AppContext.BaseDirectory, "LK");
    public string Language { get; set; } = "auto";
    public bool Launch { get; set; } = true;
    public bool FetchLatest { get; set; }
    public bool Silent { get; set; }
    public bool Test { get; set; }
    public bool Uninstall { get; set; }
    public bool DesktopShortcut { get; set; }
    public bool RemoveData { get; set; }
    public bool FromTemp { get; set; }
    public bool Update { get; set; }
    public bool Repair { get; set; }
    public int AfterPid { get; set; }
    public EmbeddedPackage? Package { get; set; }

    public void Dispose()
    {
        DownloadLease?.Dispose();
        DownloadLease = null;
    }

    public static Options Parse(string[] args)
    {
        var o = new Options();
        // A copy run under the name Uninstall.exe uninstalls even without the /uninstall switch.
        o.Uninstall = string.Equals(Path.GetFileName(Environment.ProcessPath), "Uninstall.exe", StringComparison.OrdinalIgnoreCase);
        for (int i = 0; i < args.Length; i++)
        {
            // Switches are matched case-insensitively and applied in order. Because of this,
            // "/silent /launch" leaves Launch on while "/launch /silent" turns it off.
            switch (args[i].ToLowerInvariant())
            {
                case "/language": o.Language = Require(args, ref i); break;
                case "/target": o.Target = Require(args, ref i); break;
                case "/source": o.Source = Require(args, ref i); break;
                case "/silent": o.Silent = true; o.Launch = false; break;
                case "/test": o.Test = true; break;
                case "/uninstall": o.Uninstall = true; break;
                case "/desktop": o.DesktopShortcut = true; break;
                case "/launch": o.Launch = true; break;
                case "/remove-data": o.RemoveData = true; break;
                case "/from-temp": o.FromTemp = true; break;
                case "/update": o.Update = true; break;
                case "/repair": o.Repair = true; break;
                // A non-numeric /after value becomes 0 instead of causing an error.
                case "/after": o.AfterPid = int.TryParse(Require(args, ref i), out var pid) ? pid : 0; break;
                default: throw new ArgumentException("Unknown option: " + args[i]);
            }
        }
        // This is checked against the raw arguments because Target always has a default, so it
        // cannot show whether the user supplied one.
        if (o.Test && !args.Any(a => a.Equals("/target", StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException("/test requires /target");
        // These overrides run after the loop, so they win over switch order. With "/update /test",
        // Update sets Launch and then Test clears it.
        if (o.Update) { o.Silent = true; o.Launch = true; }
        if (o.Test) o.Launch = false;
        // Without an explicit target, the registered install location is reused, but only if it
        // still holds the .lk-install.json marker.
        if (!o.Test && !args.Any(a => a.Equals("/target", StringComparison.OrdinalIgnoreCase)))
        {
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\LK");
            if (k?.GetValue("InstallLocation") is string p && File.Exists(Path.Combine(p, ".lk-install.json")))
                o.Target = p;
        }
        return o;
    }

    /// <summary>
    /// Moves the index onto the value so the main loop skips it, and throws when the switch is the
    /// last argument.
    /// </summary>
    private static string Require(string[] args, ref int i)
    {
        if (++i >= args.Length) throw new ArgumentException("Missing option value");
        return args[i];
    }
}

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // Each self-check switch must be the only argument. Routing is checked before the
            // cleanup of old temporary uninstallers, and the other checks run after it.
            if (args.AsSpan().SequenceEqual(["/verify-routing"])) return VerifyRouting();
            InstallEngine.CleanOldTemporaryUninstallers();
            if (args.Length == 1 && args[0] == "/verify-assets") return RequiredAssets.Verify();
            if (args.Length == 1 && args[0] == "/verify-system") return SystemGuard.Verify();
            if (args.Length == 1 && args[0] == "/verify-package")
            {
                using var p = EmbeddedPackage.Open(Environment.ProcessPath!) ?? throw new InvalidDataException("No embedded package");
                p.Verify();
                return 0;
            }
            if (args.Length == 1 && args[0] == "/verify-bootstrap")
            {
                // Runs the server bootstrap path with progress reports discarded. The using
                // statement releases any download stream it leaves open.
                using var proof = new Options { FetchLatest = true };
                Bootstrap.Prepare(proof, _ => { });
                return 0;
            }
            if (args.Length == 2 && args[0] == "/render-ui")
            {
                ApplicationConfiguration.Initialize();
                return SetupForm.Render(args[1]);
            }
            using var o = Options.Parse(args);
            // The embedded package is opened only for update or test runs that do not name
            // /source. Uninstalls and plain installs get null.
            using var package = o.Uninstall ||
                (!(o.Update || o.Test) || args.Any(a => a.Equals("/source", StringComparison.OrdinalIgnoreCase)))
                ? null : EmbeddedPackage.Open(Environment.ProcessPath!);
            o.Package = package;
            // A local /source is refused unless the run is an uninstall, an update or a test.
            if (!o.Uninstall && !o.Update && !o.Test && args.Any(a => a.Equals("/source", StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("Local source is only allowed for isolated tests or verified updates.");
            o.FetchLatest = UseServer(o, args);
            // When the server supplies the files, the package is detached from Options so Run does
            // not extract it, though the using statement still disposes it.
            if (o.FetchLatest) o.Package = null;
            SetupLog.Write("start " + (o.Uninstall ? "uninstall" : "install") + " test=" + o.Test + " target=" + o.Target);
            // When FromTemp is set this step is skipped, and otherwise an uninstaller located
            // inside the target folder hands off to RelaunchUninstaller and returns its result.
            if (o.Uninstall && !o.FromTemp && IsInside(Environment.ProcessPath!, o.Target)) return InstallEngine.RelaunchUninstaller(o);
            // A silent run reports no progress, answers every confirmation with false and returns
            // 0. Any exception goes to the catch block, which returns 1.
            if (o.Silent) { Run(o, _ => { }, _ => false); return 0; }
            ApplicationConfiguration.Initialize();
            Application.Run(new SetupForm(o));
            // The exit code is whatever Environment.ExitCode holds once the window closes.
            return Environment.ExitCode;
        }
        catch (Exception ex)
        {
            SetupLog.Write("ERROR " + ex);
            // After a failed update, the options are parsed again and the installed app is
            // restarted if its executable and marker file exist. This recovery has its own try
            // block because parsing or starting the app can also fail.
            if (args.Any(a => a.Equals("/update", StringComparison.OrdinalIgnoreCase)))
                try
                {
                    var u = Options.Parse(args);
                    string exe = Path.Combine(Path.GetFullPath(u.Target), "SYVIREN.exe");
                    if (!u.Test && File.Exists(exe) && File.Exists(Path.Combine(u.Target, ".lk-install.json")))
                    {
                        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = u.Target });
                        SetupLog.Write("update failed; restarted the installed app");
                    }
                }
                catch (Exception recover) { SetupLog.Write("update recovery: " + recover.Message); }
            // Only interactive runs show a dialog, and silent, update and self-check runs just log
            // the error and return 1.
            if (!args.Any(a => a.Equals("/silent", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("/update", StringComparison.OrdinalIgnoreCase) ||
                a.StartsWith("/verify-", StringComparison.OrdinalIgnoreCase)))
                MessageBox.Show(ProductLanguage.Text("Setup could not finish. See %TEMP%\\SolnoBex.log.", ProductLanguage.SystemCode) + "\n" +
                    ProductLanguage.Text(ex.Message, ProductLanguage.SystemCode), "SYVIREN", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// The steps of an install or uninstall, shared by silent runs and the window.
    /// </summary>
    internal static void Run(Options o, Action<(long Done, long Total, string Name)> progress, Func<string, bool> confirm)
    {
        Bootstrap.Prepare(o, progress);
        var engine = new InstallEngine(o, progress, confirm);
        if (o.Uninstall) engine.Uninstall();
        else
        {
            // Any disposition other than "current" first checks system requirements and, when a
            // package is attached, extracts it and points Source at the extracted files.
            if (engine.InstallDisposition() != "current")
            {
                SystemGuard.Require(o, o.Package is not null);
                if (o.Package is not null) o.Source = o.Package.Extract();
            }
            // A new engine is built here so that it reads the Source value set by the extraction
            // above.
            new InstallEngine(o, progress, confirm).Install();
        }
        SetupLog.Write("complete");
    }

    /// <summary>
    /// Uninstalls and updates never fetch from the server, and test runs fetch only when no /source
    /// is given. Every other run fetches, so for a plain install with "/source old" this returns
    /// true.
    /// </summary>
    internal static bool UseServer(Options o, string[] args)
    {
        if (o.Uninstall || o.Update) return false;
        if (o.Test) return !args.Any(a => a.Equals("/source", StringComparison.OrdinalIgnoreCase));
        return true;
    }

    /// <summary>
    /// Each tuple pairs options and arguments with the expected routing result. The first mismatch
    /// returns 1, and the cases must stay consistent with UseServer.
    /// </summary>
    private static int VerifyRouting()
    {
        (Options Options, string[] Args, bool Server)[] cases =
        {
            (new Options(), Array.Empty<string>(), true),
            (new Options { Source = AppContext.BaseDirectory }, Array.Empty<string>(), true),
            (new Options { Test = true }, Array.Empty<string>(), true),
            (new Options(), new[] { "/source", "old" }, true),
            (new Options { Test = true }, new[] { "/source", "fixture" }, false),
            (new Options { Uninstall = true }, Array.Empty<string>(), false),
            (new Options { Update = true }, new[] { "/source", "verified-server-package" }, false)
        };
        foreach (var (option, arguments, server) in cases) if (UseServer(option, arguments) != server) return 1;
        Console.WriteLine("ROUTING " + cases.Length + " PASS / 0 FAIL");
        return 0;
    }

    private static bool IsInside(string path, string folder)
    {
        // A separator is appended to the folder so that "C:\Apps\LK2\x.exe" is not treated as
        // inside "C:\Apps\LK". The comparison ignores case.
        string p = Path.GetFullPath(path), f = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return p.StartsWith(f, StringComparison.OrdinalIgnoreCase);
    }
}

internal static class SetupLog
{
    private static readonly object Gate = new();
    public static readonly string FilePath = Path.Combine(Path.GetTempPath(), "SolnoBex.log");
    /// <summary>
    /// The lock serializes appends from concurrent callers, and write failures are swallowed so
    /// that logging can never stop setup.
    /// </summary>
    public static void Write(string line) { lock (Gate) try { File.AppendAllText(FilePath, DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz") + " " + line + Environment.NewLine); } catch { } }
}

internal static class RequiredAssets
{
    /// <summary>
    /// Name is relative to the install folder, Size is the exact byte length, and Sha256 is the
    /// expected digest in hex.
    /// </summary>
    internal sealed record Asset(string Name, long Size, string Sha256, string Url);
    internal static readonly Asset[] Models =
    {
        new("ai\\MiMo-V2.6-Distill-Qwen-9B-IQ4_XS.gguf", 5227304480, "eccfbc188e71dec8350fbdd5af898d2a50691ac67e077327c52baa9da1e91d90", "https://huggingface.co/bartowski/MiMo-V2.6-Distill-Qwen-9B-GGUF/resolve/4371da10c84fb26da3592d4cf312d24aa82b7b65/MiMo-V2.6-Distill-Qwen-9B-IQ4_XS.gguf"),
        new("ai\\mmproj-Qwen3.5-9B-F16.gguf", 918166080, "f70dc3509053962b0d0d3ee8a7eacebf5d60aa560cad78254ae8698516ae029f", "https://huggingface.co/unsloth/Qwen3.5-9B-GGUF/resolve/3885219b6810b007914f3a7950a8d1b469d598a5/mmproj-F16.gguf"),
        new("ai\\Qwen3.5-4B-UD-Q5_K_XL.gguf", 3250869408, "b4c36a8e14a80c21bcab5a067ce342b2e70e28f60b4aa95ad12203fa17b87426", "https://huggingface.co/unsloth/Qwen3.5-4B-GGUF/resolve/e87f176479d0855a907a41277aca2f8ee7a09523/Qwen3.5-4B-UD-Q5_K_XL.gguf"),
        new("ai\\mmproj-Qwen3.5-4B-F16.gguf", 672423616, "cd88edcf8d031894960bb0c9c5b9b7e1fea6ebee02b9f7ce925a00d12891f864", "https://huggingface.co/unsloth/Qwen3.5-4B-GGUF/resolve/e87f176479d0855a907a41277aca2f8ee7a09523/mmproj-F16.gguf")
    };
    /// <summary>
    /// Model assets are required only when the source folder ships ai\install_assets.json.
    /// </summary>
    internal static bool Needed(string source) => File.Exists(Path.Combine(source, "ai", "install_assets.json"));
    /// <summary>
    /// Entries whose name contains "9B" are the large set, which covers the first two models in the
    /// list.
    /// </summary>
    internal static bool Large(Asset a) => a.Name.Contains("9B", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Returns true only if Bootstrap reports a card, the memory query finishes within 8 seconds,
    /// and at least one output line parses as an integer above 8704. Any failure, including a
    /// timeout (which kills the process), gives false.
    /// </summary>
    internal static bool BigCard()
    {
        if (!Bootstrap.Nvidia()) return false;
        try
        {
            string tool = Path.Combine(Environment.SystemDirectory, "nvidia-smi.exe");
            using var p = Process.Start(new ProcessStartInfo(File.Exists(tool) ? tool : "nvidia-smi", "--query-gpu=memory.total --format=csv,noheader,nounits")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true
            });
            if (p is null) return false;
            // The output is read in full before waiting, so the process cannot block on a full
            // redirected pipe.
            string output = p.StandardOutput.ReadToEnd();
            if (!p.WaitForExit(8000)) { try { p.Kill(); } catch { } return false; }
            // The query prints one line per card and any single card is enough, so the lines
            // "8192" and "12288" together give true.
            return output.Split('\n').Any(l => int.TryParse(l.Trim(), out int memory) && memory > 8704);
        }
        catch { return false; }
    }
    internal static bool Matches(string path, long size, string hash)
    {
        // The size is compared before hashing, so a mismatch skips reading gigabytes. A reparse
        // point throws rather than hashing whatever the link points to.
        if (!File.Exists(path) || new FileInfo(path).Length != size) return false;
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Asset is a reparse point");
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).Equals(hash, StringComparison.OrdinalIgnoreCase);
    }
    internal static async Task Transfer(HttpClient client, Asset asset, string path, Action<long>? progress = null)
    {
        string download = path + ".download", partial = path + ".part";
        // A leftover .download file is moved to .part only when no .part exists, so the fetch can
        // continue from it, which the resume check in Verify exercises.
        if (File.Exists(download) && !File.Exists(partial))
        {
            if ((File.GetAttributes(download) & FileAttributes.ReparsePoint) != 0) throw new IOException("Download is a reparse point");
            File.Move(download, partial);
        }
        var result = await Downloads.Fetch(client, new[] { asset.Url }, path, asset.Size, asset.Sha256,
            CancellationToken.None, progress, true);
        // A failed fetch becomes an InvalidOperationException, whose message SetupErrors.Advice
        // shows unchanged.
        if (!result.Success) throw new InvalidOperationException(result.Message);
        SetupLog.Write("model downloaded and verified " + asset.Name);
    }

    /// <summary>
    /// Serves a fixed byte array. It honours the start of a Range request with a 206 reply and a
    /// Content-Range header, and when ignore is set it always returns the whole body with 200.
    /// </summary>
    private sealed class Fixture : HttpMessageHandler
    {
        private readonly byte[] _bytes;
        private readonly bool _ignore;
        public Fixture(byte[] bytes, bool ignore) { _bytes = bytes; _ignore = ignore; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // For the 23-byte fixture and a range starting at 5, the body is bytes 5 to 22 and the
            // header reads "5-22/23".
            long offset = _ignore ? 0 : request.Headers.Range?.Ranges.FirstOrDefault()?.From ?? 0;
            var content = new ByteArrayContent(_bytes[(int)offset..]);
            if (offset > 0) content.Headers.ContentRange = new ContentRangeHeaderValue(offset, _bytes.Length - 1, _bytes.Length);
            return Task.FromResult(new HttpResponseMessage(offset > 0 ? System.Net.HttpStatusCode.PartialContent : System.Net.HttpStatusCode.OK) { Content = content });
        }
    }
    internal static int Verify()
    {
        // A unique scratch folder keeps runs apart, and the finally block deletes it whether the
        // checks pass or fail.
        string directory = Path.Combine(Path.GetTempPath(), "SYVIREN-assets-check-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        int count = 0;
        // Counts and logs each check and throws on the first failure, which skips the remaining
        // checks and makes Verify return 1.
        void Check(bool ok, string label)
        {
            count++;
            SetupLog.Write((ok ? "PASS " : "FAIL ") + label);
            if (!ok) throw new Exception(label);
        }
        try
        {
            byte[] bytes = Encoding.UTF8.GetBytes("actual transfer fixture");
            string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
            var asset = new Asset("fixture.bin", bytes.Length, hash, "https://fixture.test/model");
            async Task<bool> Download(string name, Asset a, bool ignore = false)
            {
                using var client = new HttpClient(new Fixture(bytes, ignore));
                try { await Transfer(client, a, Path.Combine(directory, name)); return true; } catch { return false; }
            }
            Check(Download("fresh", asset).GetAwaiter().GetResult(), "asset transfer completes");
            Check(File.ReadAllBytes(Path.Combine(directory, "fresh")).SequenceEqual(bytes), "download bytes match");
            var timestamp = File.GetLastWriteTimeUtc(Path.Combine(directory, "fresh"));
            // A second transfer to a path that already holds the verified file must succeed
            // without rewriting it, so the write time stays the same.
            Check(Download("fresh", asset).GetAwaiter().GetResult() && File.GetLastWriteTimeUtc(Path.Combine(directory, "fresh")) == timestamp,
                "unchanged verified model reused");
            // The first 5 bytes are left behind as a .download file, so the transfer must pick up
            // from offset 5 and still produce the full, correct file.
            File.WriteAllBytes(Path.Combine(directory, "resume.download"), bytes[..5]);
            Check(Download("resume", asset).GetAwaiter().GetResult(), "partial download resumes");
            File.WriteAllBytes(Path.Combine(directory, "ignored.download"), bytes[..5]);
            // Here the server ignores the range and sends everything from offset 0, and the
            // transfer must still end with the correct bytes.
            Check(Download("ignored", asset, true).GetAwaiter().GetResult(), "ignored range restarts safely");
            File.WriteAllText(Path.Combine(directory, "bad"), "original");
            // A mismatched expected hash must fail and leave the existing file's contents
            // untouched.
            Check(!Download("bad", asset with { Sha256 = new string('0', 64) }).GetAwaiter().GetResult() &&
                File.ReadAllText(Path.Combine(directory, "bad")) == "original", "wrong hash preserves existing file");
            // An expected size of 2 is smaller than the 23-byte body, so the transfer must fail
            // without creating the file.
            Check(!Download("big", asset with { Size = 2 }).GetAwaiter().GetResult() && !File.Exists(Path.Combine(directory, "big")), "oversize body rejected");
            Check(!Download("http", asset with { Url = "http://fixture.test/model" }).GetAwaiter().GetResult(), "non-HTTPS rejected");
            SetupLog.Write("ASSET CHECKS " + count + " failures=0");
            return 0;
        }
        catch (Exception ex)
        {
            SetupLog.Write("ASSET CHECK FAIL " + ex);
            return 1;
        }
        finally { Directory.Delete(directory, true); }
    }
}

internal static class SetupErrors
{
    /// <summary>
    /// The first matching arm wins, so BackupException keeps its own message. Only the three listed
    /// native codes get the policy advice, and other native errors, ArgumentException and anything
    /// unlisted fall through to Downloads.Advice.
    /// </summary>
    internal static string Advice(Exception error) => error switch
    {
        UserRecords.BackupException => error.Message,
        FileNotFoundException file => "A required local installation file is missing. This path is a folder on this PC, not a download address. Retry with the latest installer. If Windows removed the file, check Protection history in Windows Security. File: " + (file.FileName ?? file.Message),
        DirectoryNotFoundException folder => "The local installation folder disappeared. Retry with the latest installer. Folder: " + folder.Message,
        UnauthorizedAccessException => "Windows denied access to the installation folder. Choose a folder you can write to and check Windows Security protection history or your organization's policy. " + error.Message,
        Win32Exception native when native.NativeErrorCode is 225 or 577 or 1260 =>
            "Windows or an organization policy blocked this executable. Check Protection history or ask your administrator. " + native.Message,
        InvalidOperationException or InvalidDataException => error.Message,
        _ => Downloads.Advice(error)
    };
}
