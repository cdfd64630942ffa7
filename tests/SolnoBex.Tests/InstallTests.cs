using System.Text;
using Xunit;

namespace SolnoBex.Tests;

/// <summary>Silent installs from a folder, personal records and the self-checks.</summary>
public class InstallTests
{
    /// <summary>
    /// Test installs write their uninstall entry under TestRoot instead of the real HKCU key.
    /// </summary>
    static string Uninstall(string target) => Wine.TestRoot(target) + @"\Microsoft\Windows\CurrentVersion\Uninstall\LK";

    /// <summary>A .lnk holds its target path; Wine's shell writes it in the link's path fields.</summary>
    static bool PointsInto(string link, string target)
    {
        var bytes = File.ReadAllBytes(link);
        var path = Wine.Win(target) + @"\SYVIREN.exe";
        // The path is searched as single-byte text and as UTF-16 read from even and from odd byte
        // offsets, since a wide string may start at either.
        return Encoding.Latin1.GetString(bytes).Contains(path, StringComparison.OrdinalIgnoreCase) ||
            Encoding.Unicode.GetString(bytes).Contains(path, StringComparison.OrdinalIgnoreCase) ||
            Encoding.Unicode.GetString(bytes, 1, bytes.Length - 1).Contains(path, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void SilentInstallFromFolderKeepsPersonalRecordsAndSkipsWhenCurrent()
    {
        // The app ships its own settings.json, which must not replace the user's.
        var source = Wine.AppFolder("1.0.0.0", (@"lib\data.txt", "shipped"), ("settings.json", "{\"shipped\":true}"));
        var target = Path.Combine(Wine.NewFolder(), "T");
        Directory.CreateDirectory(Path.Combine(target, "notes"));
        File.WriteAllText(Path.Combine(target, "notes", "a.md"), "my note");
        // User files placed before the install; both must come out unchanged.
        File.WriteAllText(Path.Combine(target, "settings.json"), "{\"mine\":true}");

        var run = Wine.Run(Wine.Installer, "/silent", "/test", "/target", Wine.Win(target), "/source", Wine.Win(source), "/desktop");

        Assert.Equal(0, run.Code);
        Assert.Equal(File.ReadAllBytes(Path.Combine(source, "SYVIREN.exe")), File.ReadAllBytes(Path.Combine(target, "SYVIREN.exe")));
        Assert.Equal("shipped", File.ReadAllText(Path.Combine(target, "lib", "data.txt")));
        Assert.True(File.Exists(Path.Combine(target, "Uninstall.exe")));
        var marker = File.ReadAllText(Path.Combine(target, ".lk-install.json"));
        Assert.Contains("\"1.0.0.0\"", marker);
        // JSON escapes the backslash, so lib\data.txt is stored as lib\\data.txt in the marker.
        Assert.Contains(@"lib\\data.txt", marker);
        Assert.Contains("SYVIREN.exe", marker);
        Assert.Equal("my note", File.ReadAllText(Path.Combine(target, "notes", "a.md")));
        Assert.Equal("{\"mine\":true}", File.ReadAllText(Path.Combine(target, "settings.json")));
        Assert.True(PointsInto(Path.Combine(Wine.Links(target), "StartMenu", "SYVIREN.lnk"), target));
        Assert.True(PointsInto(Path.Combine(Wine.Links(target), "Desktop", "SYVIREN.lnk"), target));
        Assert.Equal(Wine.Win(target), Wine.Registry(Uninstall(target), "InstallLocation"));
        Assert.Equal("1.0.0.0", Wine.Registry(Uninstall(target), "DisplayVersion"));
        Assert.Contains("installed version=1.0.0.0", run.Log);

        // The same version again, without /desktop: nothing is copied and the run still succeeds.
        var again = Wine.Run(Wine.Installer, "/silent", "/test", "/target", Wine.Win(target), "/source", Wine.Win(source));
        Assert.Equal(0, again.Code);
        Assert.Contains("already current; installation skipped", again.Log);
    }

    /// <summary>A silent test install to this target (Windows spelling) exits 1 and logs the reason.</summary>
    static void Refused(string target, string source, string says)
    {
        var run = Wine.Run(Wine.Installer, "/silent", "/test", "/target", target, "/source", Wine.Win(source));
        Assert.Equal(1, run.Code);
        Assert.Contains(says, run.Log);
    }

    [Fact]
    public void TestTargetOutsideTempIsRefused() => Refused(@"C:\SolnoBexOutsideTemp\T", Wine.AppFolder("1.0.0.0"), "Test target must be under TEMP");

    [Theory]
    [InlineData("/verify-routing", "ROUTING 7 PASS / 0 FAIL")]
    [InlineData("/verify-system", "SYSTEM CHECKS 12 failures=0")]
    [InlineData("/verify-assets", "ASSET CHECKS 8 failures=0")]
    public void SelfChecksPass(string check, string says)
    {
        var run = Wine.Run(Wine.Installer, check);
        Assert.Equal(0, run.Code);
        Assert.Contains(says, run.Output + run.Log);
    }

    [Fact]
    public void UnsafeOverlappingOrReparseTargetsAreRefused()
    {
        var source = Wine.AppFolder("1.0.0.0");
        // A short path at the drive root is refused as unsafe.
        Refused(@"C:\x", source, "Unsafe install target");
        Refused(Wine.Win(Path.Combine(source, "inside")), source, "overlaps the package folder");
        // The refusal comes before anything is created inside the package folder.
        Assert.False(Directory.Exists(Path.Combine(source, "inside")));
        // Wine shows a Unix symbolic link as a reparse point.
        var elsewhere = Directory.CreateDirectory(Path.Combine(Wine.NewFolder(), "elsewhere")).FullName;
        var link = Path.Combine(Wine.NewFolder(), "T");
        Directory.CreateSymbolicLink(link, elsewhere);
        Refused(Wine.Win(link), source, "Target is a reparse point");
        // Nothing was written through the link into its destination.
        Assert.Empty(Directory.EnumerateFileSystemEntries(elsewhere));
    }
}
