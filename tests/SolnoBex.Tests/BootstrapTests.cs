using System.Text.Json.Nodes;
using Xunit;

namespace SolnoBex.Tests;

/// <summary>Installs that fetch the latest package from the update server stand-in.</summary>
public class BootstrapTests
{
    /// <summary>Through a packaged installer carrying v1: what the server serves is installed, not the embedded package.</summary>
    [Fact]
    public void TestInstallFetchesTheLatestPackage()
    {
        using var server = new UpdateServer();
        var target = Path.Combine(Wine.NewFolder(), "T");
        // The installer carries v1, so a v2 result later can only come from the server.
        var setup = Wine.Package(Wine.AppFolder("1.0.0.0"), "1.0.0.0", Path.Combine(Wine.NewFolder(), "Setup.exe"));
        string[] install = ["/silent", "/test", "/target", Wine.Win(target)];

        // First round: the served package is also v1, and a copy of it must be left in the data
        // folder's setup-cache.
        server.Serve(Wine.AppFolder("1.0.0.0"), "1.0.0.0");
        Assert.Equal(0, Wine.Start(setup, install, environment: server.Environment).Code);
        Assert.Equal(File.ReadAllBytes(Wine.App("1.0.0.0")), File.ReadAllBytes(Path.Combine(target, "SYVIREN.exe")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(server.Folder, "SYVIREN.package")),
            File.ReadAllBytes(Path.Combine(Wine.DataFolder(target), "setup-cache", "SYVIREN.package")));

        // Second round: the server moves to v2 while the same v1 installer runs again.
        server.Serve(Wine.AppFolder("2.0.0.0"), "2.0.0.0");
        Assert.Equal(0, Wine.Start(setup, install, environment: server.Environment).Code);
        Assert.Equal("2.0.0.0", Wine.Version(target));
        Assert.Equal(File.ReadAllBytes(Wine.App("2.0.0.0")), File.ReadAllBytes(Path.Combine(target, "SYVIREN.exe")));
    }

    [Fact]
    public void VerifyBootstrapNeedsAMatchingPackageAndAServer()
    {
        Dictionary<string, string> environment;
        // The environment outlives the server so the last run points at an address nobody answers.
        using (var server = new UpdateServer())
        {
            environment = server.Environment;
            server.Serve(Wine.AppFolder("1.0.0.0"), "1.0.0.0");
            Assert.Equal(0, Wine.Start(Wine.Installer, ["/verify-bootstrap"], environment: environment).Code);

            var manifest = Path.Combine(server.Folder, "latest.json");
            var wrong = JsonNode.Parse(File.ReadAllText(manifest))!;
            // A digest of the right length that does not match the served package, so only the
            // hash check can reject it.
            wrong["sha256"] = new string('0', 64);
            File.WriteAllText(manifest, wrong.ToJsonString());
            var mismatch = Wine.Start(Wine.Installer, ["/verify-bootstrap"], environment: environment);
            Assert.Equal(1, mismatch.Code);
            Assert.Contains("bootstrap download verification", mismatch.Log);
        }
        // The server is disposed here; the request fails and is logged as ERROR followed by the
        // exception.
        var stopped = Wine.Start(Wine.Installer, ["/verify-bootstrap"], environment: environment);
        Assert.Equal(1, stopped.Code);
        Assert.Contains("ERROR System.Net.Http.HttpRequestException", stopped.Log);
    }

    /// <summary>As a user runs it: no /test, no /target; the real per-user folder, HKCU entry and link.</summary>
    [Fact]
    public void NormalInstallAndUninstallUseTheUsersOwnPlaces()
    {
        using var server = new UpdateServer();
        server.Serve(Wine.AppFolder("1.0.0.0"), "1.0.0.0");
        var target = Path.Combine(Wine.LocalAppData, "Programs", "LK");
        // Roaming is reached from LocalAppData through "..", the standard per-user Start Menu.
        var link = Path.Combine(Wine.LocalAppData, "..", "Roaming", "Microsoft", "Windows", "Start Menu", "Programs", "SYVIREN.lnk");
        const string entry = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\LK";

        Assert.Equal(0, Wine.Start(Wine.Installer, ["/silent"], environment: server.Environment).Code);
        Assert.Equal(File.ReadAllBytes(Wine.App("1.0.0.0")), File.ReadAllBytes(Path.Combine(target, "SYVIREN.exe")));
        Assert.Equal(Wine.Win(target), Wine.Registry(entry, "InstallLocation"));
        Assert.True(File.Exists(link));

        var quiet = Wine.Registry(entry, "QuietUninstallString")!;
        // The quiet uninstall runs Uninstall.exe with the install folder named explicitly, both
        // quoted for spaces.
        Assert.Equal("\"" + Wine.Win(Path.Combine(target, "Uninstall.exe")) + "\" /uninstall /silent /target \"" + Wine.Win(target) + "\"", quiet);
        Assert.Equal(0, Wine.Run(Wine.Win(Path.Combine(target, "Uninstall.exe")), "/uninstall", "/silent").Code);
        // The uninstaller relaunches a temporary copy; removal is only checked once every Wine
        // process has ended.
        Wine.WaitForAll();
        Assert.False(Directory.Exists(target));
        Assert.Null(Wine.Registry(entry, "InstallLocation"));
        Assert.False(File.Exists(link));
    }
}
