using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// Every run shares one Wine prefix, its %TEMP%\SolnoBex.log and HKCU, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolnoBex.Tests;

/// <summary>
/// Starts the published installer under the Windows stand-in (stubs/windows.sh) as a user would,
/// and reads what it leaves: files, the log, the registry.
/// </summary>
internal static class Wine
{
    internal static readonly string Root = FindRoot(AppContext.BaseDirectory);
    internal static readonly string Installer = Path.Combine(Root, "publish", "SolnoBex.exe");
    static readonly string Prefix = Environment.GetEnvironmentVariable("SOLNOBEX_WINEPREFIX") is { Length: > 0 } prefix ? prefix
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".solnobex-wine");
    internal static readonly string Temp = Path.Combine(Prefix, "drive_c", "users", Environment.UserName, "Temp");
    internal static readonly string LocalAppData = Path.Combine(Prefix, "drive_c", "users", Environment.UserName, "AppData", "Local");
    static readonly string LogFile = Path.Combine(Temp, "SolnoBex.log");
    static readonly Dictionary<string, string> Apps = new();

    internal sealed record Result(int Code, string Output, long Mark)
    {
        /// <summary>What the installer logged since the run began.</summary>
        internal string Log
        {
            get
            {
                var bytes = File.Exists(LogFile) ? File.ReadAllBytes(LogFile) : [];
                return Encoding.UTF8.GetString(bytes, (int)Math.Min(Mark, bytes.Length), (int)Math.Max(0, bytes.Length - Mark));
            }
        }
    }

    static string FindRoot(string folder) =>
        File.Exists(Path.Combine(folder, "stubs", "windows.sh")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/'))!);

    /// <summary>The Windows spelling of a Linux path: C:\ inside the prefix, Z:\ elsewhere.</summary>
    internal static string Win(string path)
    {
        var drive = Path.Combine(Prefix, "drive_c") + "/";
        return (path.StartsWith(drive) ? @"C:\" + path[drive.Length..] : "Z:" + path).Replace('/', '\\');
    }

    internal static Result Run(string exe, params string[] args) => Start(exe, args);

    /// <summary>Output goes to a file, not a pipe, or Wine's helpers would hold the reader (HOST.md).</summary>
    internal static Result Start(string exe, string[] args, bool window = false, Dictionary<string, string>? environment = null)
    {
        long mark = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
        var output = Path.GetTempFileName();
        var start = new ProcessStartInfo("bash") { UseShellExecute = false };
        foreach (var argument in new[] { "-c", "\"$@\" >\"$0\" 2>&1 </dev/null", output, Path.Combine(Root, "stubs", "windows.sh") }
            .Concat(window ? ["--window"] : []).Append(exe).Concat(args))
            start.ArgumentList.Add(argument);
        foreach (var (name, value) in environment ?? []) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        if (!process.WaitForExit(TimeSpan.FromMinutes(5))) { process.Kill(true); throw new TimeoutException(exe + " " + string.Join(' ', args)); }
        return new Result(process.ExitCode, File.ReadAllText(output), mark);
    }

    /// <summary>Waits until every program of the prefix has ended, e.g. a relaunched Uninstall.exe.</summary>
    internal static void WaitForAll() => Start("--wait", []);

    internal static string? Registry(string key, string name)
    {
        var query = Run("reg", "query", key, "/v", name);
        if (query.Code != 0) return null;
        var line = query.Output.Split('\n').FirstOrDefault(l => l.TrimStart().StartsWith(name + " "));
        return line?.Split("REG_SZ", 2)[1].Trim();
    }

    internal static bool KeyExists(string key) => Run("reg", "query", key).Code == 0;

    /// <summary>A fresh folder under the prefix's %TEMP%.</summary>
    internal static string NewFolder()
    {
        var folder = Path.Combine(Temp, "solnobex-tests", Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>The app stand-in built with this FileVersion, in a folder of its own.</summary>
    internal static string App(string version)
    {
        lock (Apps)
        {
            if (Apps.TryGetValue(version, out var built)) return built;
            var folder = Path.Combine(NewFolder(), "app");
            Shell(Path.Combine(Root, "stubs", "syviren-app", "build.sh"), version, folder);
            return Apps[version] = Path.Combine(folder, "SYVIREN.exe");
        }
    }

    /// <summary>An app folder holding the stand-in of this version and the given files.</summary>
    internal static string AppFolder(string version, params (string Relative, string Text)[] files)
    {
        var folder = Path.Combine(NewFolder(), "source");
        Directory.CreateDirectory(folder);
        File.Copy(App(version), Path.Combine(folder, "SYVIREN.exe"));
        foreach (var (relative, text) in files)
        {
            var path = Path.Combine(folder, relative.Replace('\\', '/'));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }
        return folder;
    }

    /// <summary>Through the package maker stand-in: with installer set, a packaged copy of SolnoBex.exe.</summary>
    internal static string Package(string folder, string version, string path, bool installer = true)
    {
        Shell("python3", new[] { Path.Combine(Root, "stubs", "make-package.py"), folder, version, path }.Concat(installer ? [Installer] : []).ToArray());
        return path;
    }

    internal static void Shell(string program, params string[] args)
    {
        var start = new ProcessStartInfo(program) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in args) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var errors = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, program + ": " + errors.Result);
    }

    /// <summary>The per-target id that test runs use for their registry root and link folder.</summary>
    internal static string TestId(string target) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Win(target).ToUpperInvariant())))[..16];

    internal static string TestRoot(string target) => @"HKCU\Software\SolnoBexTest\" + TestId(target);

    internal static string Links(string target) => Path.Combine(Path.GetDirectoryName(target)!, ".SolnoBexTestLinks-" + TestId(target));

    internal static string DataFolder(string target) => Path.Combine(Path.GetDirectoryName(target)!, ".SolnoBexTestData-" + TestId(target));

    internal static string Version(string target) =>
        System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(target, ".lk-install.json"))).RootElement.GetProperty("Version").GetString()!;
}

/// <summary>
/// The update server stand-in: a static file server (python3 -m http.server) on 127.0.0.1, serving
/// a folder with latest.json and the package the package maker wrote.
/// </summary>
internal sealed class UpdateServer : IDisposable
{
    internal readonly string Folder = Wine.NewFolder();
    readonly int port;
    readonly Process process;

    internal UpdateServer()
    {
        using (var probe = new TcpListener(System.Net.IPAddress.Loopback, 0)) { probe.Start(); port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port; }
        var start = new ProcessStartInfo("python3") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "-m", "http.server", "--bind", "127.0.0.1", port.ToString(), "--directory", Folder }) start.ArgumentList.Add(argument);
        process = Process.Start(start)!;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        for (var wait = 0; ; wait++)
        {
            try { using var client = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) when (wait < 100) { Thread.Sleep(100); }
        }
    }

    internal Dictionary<string, string> Environment => new() { ["SOLNOBEX_UPDATE_SERVER"] = $"http://127.0.0.1:{port}/latest.json" };

    /// <summary>Serves this folder's app as the latest package.</summary>
    internal void Serve(string app, string version) => Wine.Package(app, version, Path.Combine(Folder, "SYVIREN.package"), installer: false);

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
        process.Dispose();
    }
}
