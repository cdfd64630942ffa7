using System.Security.Cryptography;
using Xunit;

namespace SolnoBex.Tests;

/// <summary>Packaged installers: /verify-package, /update (full, delta, repair) and uninstall.</summary>
public class PackageTests
{
    static Wine.Result Install(string source, string target) =>
        Wine.Run(Wine.Installer, "/silent", "/test", "/target", Wine.Win(target), "/source", Wine.Win(source));

    /// <summary>
    /// setup is a packaged installer; extra switches such as /repair go after the target.
    /// </summary>
    static Wine.Result Update(string setup, string target, params string[] more) =>
        Wine.Run(Wine.Win(setup), ["/update", "/test", "/target", Wine.Win(target), .. more]);

    static string Sha(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>
    /// Sorted relative paths with their hashes; equal snapshots mean no file changed, appeared or
    /// vanished.
    /// </summary>
    static string Snapshot(string folder) => string.Join("\n", Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order()
        .Select(f => Path.GetRelativePath(folder, f) + " " + Sha(f)));

    [Fact]
    public void VerifyPackageFindsTheEmbeddedPackageAndItsDamage()
    {
        var setup = Wine.Package(Wine.AppFolder("2.0.0.0", ("readme.txt", "hello")), "2.0.0.0", Path.Combine(Wine.NewFolder(), "Setup.exe"));
        Assert.Equal(0, Wine.Run(Wine.Win(setup), "/verify-package").Code);

        var bytes = File.ReadAllBytes(setup);
        // The last 16 bytes are a trailer whose first 8 hold the package length. E.g. a
        // 10,000-byte file with a 3,000-byte package has it start at 10,000 - 16 - 3,000 = 6,984.
        var packageStart = bytes.Length - 16 - BitConverter.ToInt64(bytes, bytes.Length - 16);
        // One flipped byte inside the package; the package must be longer than 200 bytes for this
        // to land in it.
        bytes[packageStart + 200] ^= 0xff;
        File.WriteAllBytes(setup, bytes);
        var damaged = Wine.Run(Wine.Win(setup), "/verify-package");
        Assert.Equal(1, damaged.Code);
        Assert.Contains("ERROR", damaged.Log);

        // The plain installer carries no package at all.
        var plain = Wine.Run(Wine.Installer, "/verify-package");
        Assert.Equal(1, plain.Code);
        Assert.Contains("No embedded package", plain.Log);
    }

    [Fact]
    public void UpdateReplacesTheAppAndKeepsRecordsAndModels()
    {
        var target = Path.Combine(Wine.NewFolder(), "T");
        // The model file is only in v1 and must survive the update like user notes.
        Assert.Equal(0, Install(Wine.AppFolder("1.0.0.0", ("only1.txt", "old"), (@"ai\model.gguf", "weights")), target).Code);
        Directory.CreateDirectory(Path.Combine(target, "notes"));
        File.WriteAllText(Path.Combine(target, "notes", "n.md"), "mine");
        var setup = Wine.Package(Wine.AppFolder("2.0.0.0", ("only2.txt", "new")), "2.0.0.0", Path.Combine(Wine.NewFolder(), "Setup.exe"));

        var update = Update(setup, target);

        Assert.Equal(0, update.Code);
        Assert.Equal(File.ReadAllBytes(Wine.App("2.0.0.0")), File.ReadAllBytes(Path.Combine(target, "SYVIREN.exe")));
        Assert.Equal("2.0.0.0", Wine.Version(target));
        // Uninstall.exe is the packaged installer without its package.
        Assert.Equal(File.ReadAllBytes(Wine.Installer), File.ReadAllBytes(Path.Combine(target, "Uninstall.exe")));
        Assert.True(File.Exists(Path.Combine(target, "only2.txt")));
        // A file only v1 shipped is removed by the full update.
        Assert.False(File.Exists(Path.Combine(target, "only1.txt")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(target, "notes", "n.md")));
        Assert.Equal("weights", File.ReadAllText(Path.Combine(target, "ai", "model.gguf")));

        // An installed v3 is not downgraded by the v2 package; the update reports current and
        // leaves it.
        Assert.Equal(0, Install(Wine.AppFolder("3.0.0.0"), target).Code);
        var older = Update(setup, target);
        Assert.Equal(0, older.Code);
        Assert.Contains("already current", older.Log);
        Assert.Equal("3.0.0.0", Wine.Version(target));
    }

    /// <summary>A v1 install with lib.txt and keep.txt, and a delta package folder bringing v2 and a new lib.txt.</summary>
    static (string Target, string Delta) DeltaCase()
    {
        var target = Path.Combine(Wine.NewFolder(), "T");
        Assert.Equal(0, Install(Wine.AppFolder("1.0.0.0", ("lib.txt", "old"), ("keep.txt", "same")), target).Code);
        return (target, Wine.AppFolder("2.0.0.0", ("lib.txt", "new")));
    }

    static string DeltaSetup(string delta, string from, string files)
    {
        // Delta manifest: the build it applies to, and every expected file with its SHA-256.
        File.WriteAllText(Path.Combine(delta, ".lk-delta.json"), "{\"from\":\"" + from + "\",\"files\":{" + files + "}}");
        return Wine.Package(delta, "2.0.0.0", Path.Combine(Wine.NewFolder(), "Setup.exe"));
    }

    [Fact]
    public void DeltaUpdatesOnlyItsFilesAndOnlyFromItsBuild()
    {
        var (target, delta) = DeltaCase();
        // keep.txt is not in the delta; its hash is the one already installed, so it must be left
        // as it is.
        var files = $"\"SYVIREN.exe\":\"{Sha(Path.Combine(delta, "SYVIREN.exe"))}\",\"lib.txt\":\"{Sha(Path.Combine(delta, "lib.txt"))}\",\"keep.txt\":\"{Sha(Path.Combine(target, "keep.txt"))}\"";
        var before = Snapshot(target);
        var wrong = Update(DeltaSetup(delta, "0.9.0.0", files), target);
        Assert.Equal(1, wrong.Code);
        Assert.Contains("This update was made for a different installed build", wrong.Log);
        Assert.Equal(before, Snapshot(target));

        var right = Update(DeltaSetup(delta, "1.0.0.0", files), target);
        Assert.Equal(0, right.Code);
        Assert.Equal("new", File.ReadAllText(Path.Combine(target, "lib.txt")));
        Assert.Equal("same", File.ReadAllText(Path.Combine(target, "keep.txt")));
        Assert.Equal("2.0.0.0", Wine.Version(target));
        // The delta manifest itself is not copied into the install.
        Assert.False(File.Exists(Path.Combine(target, ".lk-delta.json")));
    }

    [Theory]
    [InlineData(@"..\\escape.txt", "0000000000000000000000000000000000000000000000000000000000000000")]
    [InlineData("lib.txt", "not-a-sha256")]
    public void BadDeltaEntriesAreRefusedBeforeCopying(string entry, string hash)
    {
        var (target, delta) = DeltaCase();
        var before = Snapshot(target);
        var run = Update(DeltaSetup(delta, "1.0.0.0", $"\"SYVIREN.exe\":\"{Sha(Path.Combine(delta, "SYVIREN.exe"))}\",\"{entry}\":\"{hash}\""), target);
        Assert.Equal(1, run.Code);
        Assert.Contains("Invalid delta manifest", run.Log);
        Assert.Equal(before, Snapshot(target));
    }

    [Fact]
    public void RepairPutsBackAMissingFile()
    {
        var app = Wine.AppFolder("2.0.0.0", ("extra.txt", "part of the app"));
        var target = Path.Combine(Wine.NewFolder(), "T");
        Assert.Equal(0, Install(app, target).Code);
        File.Delete(Path.Combine(target, "extra.txt"));
        var setup = Wine.Package(app, "2.0.0.0", Path.Combine(Wine.NewFolder(), "Setup.exe"));

        Assert.Equal(0, Update(setup, target, "/repair").Code);
        Assert.Equal("part of the app", File.ReadAllText(Path.Combine(target, "extra.txt")));
    }

    [Fact]
    public void UninstallExeRemovesTheInstallAndKeepsDataUnlessAsked()
    {
        var app = Wine.AppFolder("1.0.0.0");
        // Run once keeping data and once with /remove-data.
        foreach (var removeData in new[] { false, true })
        {
            var target = Path.Combine(Wine.NewFolder(), "T");
            Assert.Equal(0, Install(app, target).Code);
            var data = Wine.DataFolder(target);
            Directory.CreateDirectory(Path.Combine(data, "notes"));
            File.WriteAllText(Path.Combine(data, "notes", "a.md"), "kept");

            var run = Wine.Run(Wine.Win(Path.Combine(target, "Uninstall.exe")),
                ["/uninstall", "/silent", "/target", Wine.Win(target), "/test", .. removeData ? new[] { "/remove-data" } : []]);
            // Waits for the relaunched temporary uninstaller before checking what it removed.
            Wine.WaitForAll();

            Assert.Equal(0, run.Code);
            // The copy runs from TEMP\SolnoBex in a folder of 32 hex digits.
            Assert.Matches(@"relaunch temporary uninstaller C:\\users\\[^\\]+\\Temp\\SolnoBex\\[0-9a-f]{32}\\Uninstall.exe", run.Log);
            Assert.Contains("uninstalled " + Wine.Win(target), run.Log);
            Assert.False(Directory.Exists(target));
            Assert.False(Directory.Exists(Wine.Links(target)));
            Assert.False(Wine.KeyExists(Wine.TestRoot(target)));
            Assert.Equal(!removeData, Directory.Exists(data));
        }
        // A folder without the installer marker is refused and left in place.
        var stranger = Wine.NewFolder();
        var refused = Wine.Run(Wine.Installer, "/uninstall", "/silent", "/test", "/target", Wine.Win(stranger));
        Assert.Equal(1, refused.Code);
        Assert.Contains("This folder has no SYVIREN installer marker", refused.Log);
        Assert.True(Directory.Exists(stranger));
    }
}
