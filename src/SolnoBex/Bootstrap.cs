using System.Text.Json.Nodes;
using Sydeza.Core;

namespace SolnoBex;

/// <summary>
/// Gets the latest package from the update server before a normal install.
/// </summary>
internal static class Bootstrap
{
    /// <summary>
    /// The manifest address; the environment variable points a run at another server.
    /// </summary>
    internal const string UpdateServer = "https://updates.syviren.com/setup/latest.json", ServerVariable = "SOLNOBEX_UPDATE_SERVER";

    internal static bool Nvidia() => File.Exists(Path.Combine(Environment.SystemDirectory, "nvcuda.dll"));

    /// <summary>
    /// Only when o.FetchLatest: reads the manifest (version, size, sha256, package address relative
    /// to the manifest), fetches the package into the data folder's setup-cache, and points Source
    /// at its verified, extracted files. The fetched file stays leased until o is disposed.
    /// </summary>
    internal static void Prepare(Options o, Action<(long Done, long Total, string Name)> progress)
    {
        if (!o.FetchLatest) return;
        var manifestAddress = new Uri(Environment.GetEnvironmentVariable(ServerVariable) is { Length: > 0 } address ? address : UpdateServer);
        using var http = new HttpClient { Timeout = TimeSpan.FromHours(2) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("SYVIREN-Setup/0.4.1");
        var manifest = JsonNode.Parse(http.GetStringAsync(manifestAddress).GetAwaiter().GetResult()) as JsonObject
            ?? throw new InvalidDataException("The update server's manifest is invalid.");
        string version = (string?)manifest["version"] ?? "", hash = (string?)manifest["sha256"] ?? "";
        long size = (long?)manifest["size"] ?? 0;
        var packageAddress = new Uri(manifestAddress, (string?)manifest["package"] ?? "").ToString();
        SetupLog.Write("bootstrap manifest " + manifestAddress + " version=" + version + " size=" + size);
        var path = Path.Combine(o.DataFolder, "setup-cache", "SYVIREN.package");
        var name = "SYVIREN " + version;
        var result = Downloads.Fetch(http, [packageAddress], path, size, hash, CancellationToken.None, done => progress((done, size, name)))
            .GetAwaiter().GetResult();
        SetupLog.Write("bootstrap download " + result.Code + ": " + result.Message);
        if (!result.Success) throw new InvalidOperationException(result.Message);
        o.DownloadLease = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var package = EmbeddedPackage.Open(path) ?? throw new InvalidDataException("The downloaded file is not a SYVIREN package.");
        o.Source = package.Extract();
    }
}
