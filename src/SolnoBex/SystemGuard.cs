/*
 * Checks whether this machine can run or install SYVIREN, combining Windows memory data, CPU and
 * OS facts, and drive space into one yes-or-no message. Inspect works out how many bytes the
 * install and temporary drives need, then hands every figure to Evaluate, whose rules run in a
 * fixed order. An empty string means the machine passes. Require turns a non-empty message into an
 * exception, and Verify runs Evaluate through Sample against fixed cases, logging each one.
 */
using System.Runtime.InteropServices;

namespace SolnoBex;

static class SystemGuard
{
	const long GiB = 1073741824;

	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool GlobalMemoryStatusEx(ref Memory memory);

	/// <summary>
	/// Field order and widths follow the Win32 MEMORYSTATUSEX layout, so Total is the installed
	/// physical memory in bytes.
	/// </summary>
	struct Memory
	{
		public uint Length, Load;
		public ulong Total, Available, PageTotal, PageAvailable, VirtualTotal, VirtualAvailable, Extended;
	}

	/// <summary>
	/// Returns the message for the first rule that fails, so a 32-bit machine with too little RAM
	/// reports only the 64-bit error.
	/// </summary>
	internal static string Evaluate(ulong ram, bool x64, int cores, int build,
		long targetFree, long targetNeed, long tempFree, long tempNeed, bool sameDrive)
	{
		if (!x64) return "SYVIREN needs 64-bit Windows.";
		if (build < 19041) return "SYVIREN needs Windows 10 version 2004 or newer.";
		// Exactly 4 GiB fails. The self-check "above 4 GB" shows 4 GiB plus one byte passes.
		if (ram <= 4UL << 30) return "More than 4 GB of RAM is needed. 8 GB or more is recommended.";
		if (cores < 2) return "SYVIREN needs at least two CPU threads.";
		// When both drives are the same, the temporary need is added to the install need. With the
		// Sample defaults, 10 + 20 = 30, so 29 bytes free fails and 30 passes.
		var neededTarget = checked(targetNeed + (sameDrive ? tempNeed : 0));
		if (targetFree < neededTarget) return $"Not enough space on the install drive. {neededTarget / (double)GiB:0.0} GB free is needed.";
		if (!sameDrive && tempFree < tempNeed) return $"Not enough space on the temporary drive. {tempNeed / (double)GiB:0.0} GB free is needed.";
		return "";
	}

	internal static string Inspect(Options o, bool extracting)
	{
		if (o.Uninstall) return "";
		// GlobalMemoryStatusEx requires Length to hold the struct size before the call.
		Memory status = new() { Length = (uint)Marshal.SizeOf<Memory>() };
		if (!GlobalMemoryStatusEx(ref status)) return "Windows memory information could not be read.";
		var files = extracting && o.Package != null ? o.Package.Files() :
			Directory.Exists(o.Source) ? Directory.EnumerateFiles(o.Source, "*", SearchOption.AllDirectories)
				.Select(p => (Name: Path.GetRelativePath(o.Source, p), Size: new FileInfo(p).Length)).ToArray() : [];
		// Summed before model assets are added, so the temporary-space need covers only the
		// packaged or source files.
		var sourceBytes = files.Sum(f => f.Size);
		var needsModels = extracting && o.Package != null ? o.Package.NeedsModels() : RequiredAssets.Needed(o.Source);
		// A model is appended only if no existing entry shares its name, compared
		// case-insensitively.
		if (needsModels)
			files = [..files, ..RequiredAssets.Models.Where(a => !files.Any(f => f.Name.Equals(a.Name, StringComparison.OrdinalIgnoreCase)))
				.Select(a => (a.Name, a.Size))];
		long target=0,tempTarget=0;
		foreach (var f in files)
		{
			var destination = Path.GetFullPath(Path.Combine(o.Target, f.Name));
			// Rejects any entry whose resolved path falls outside the target folder, such as one
			// containing "..".
			if (!destination.StartsWith(Path.GetFullPath(o.Target).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
				throw new InvalidDataException("Invalid package path");
			var current = File.Exists(destination) ? new FileInfo(destination).Length : 0;
			// Only growth is counted. Replacing a 5-byte file with an 8-byte one adds 3, and
			// shrinking a file adds 0.
			target = checked(target + Math.Max(0, f.Size - current));
			// Keeps the largest single overwritten size, min(current, new), as room for a file
			// being replaced.
			tempTarget = Math.Max(tempTarget, Math.Min(current, f.Size));
		}
		// Both needs include a quarter-GiB margin. Temporary space is needed only when extracting.
		long targetNeed = checked(target + tempTarget + GiB / 4), tempNeed = extracting ? checked(sourceBytes + GiB / 4) : 0;
		var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(o.Target))!);
		var temp = new DriveInfo(Path.GetPathRoot(Path.GetTempPath())!);
		var result = Evaluate(status.Total, Environment.Is64BitOperatingSystem, Environment.ProcessorCount,
			Environment.OSVersion.Version.Build, drive.AvailableFreeSpace, targetNeed, temp.AvailableFreeSpace, tempNeed,
			drive.Name.Equals(temp.Name, StringComparison.OrdinalIgnoreCase));
		SetupLog.Write($"system RAM={status.Total} cores={Environment.ProcessorCount} targetNeed={targetNeed} tempNeed={tempNeed} result={result}");
		return result;
	}

	internal static void Require(Options o, bool extracting)
	{
		var error = Inspect(o, extracting); if (error.Length > 0) throw new InvalidOperationException(error);
	}

	internal static int Verify()
	{
		int failures = 0, count = 0;
		// Counts every check and logs each as PASS or FAIL.
		void Check(bool ok, string name) { count++; if (!ok) failures++; SetupLog.Write((ok ? "PASS " : "FAIL ") + name); }
		Check(Sample() == "", "supported machine");
		Check(Sample(4UL << 30).Length > 0, "4 GB rejected");
		Check(Sample(3UL << 30).Length > 0, "3 GB rejected");
		Check(Sample(4UL << 30 | 1) == "", "above 4 GB");
		Check(Sample(x64: false).Length > 0, "32-bit rejected");
		Check(Sample(cores: 1).Length > 0, "one thread rejected");
		Check(Sample(build: 18363).Length > 0, "old Windows rejected");
		Check(Sample(targetFree: 29).Length > 0, "combined storage rejected");
		Check(Sample(targetFree: 30) == "", "combined storage boundary");
		Check(Sample(sameDrive: false, targetFree: 10, targetNeed: 10, tempNeed: 20, tempFree: 19).Length > 0, "separate temp rejected");
		Check(Sample(sameDrive: false, targetFree: 10, targetNeed: 10, tempNeed: 20, tempFree: 20) == "", "separate drives boundary");
		// Runs the real Inspect, which returns before reading any hardware data because Uninstall
		// is set.
		Check(Inspect(new Options { Uninstall = true }, true) == "", "uninstall unrestricted");
		SetupLog.Write($"SYSTEM CHECKS {count} failures={failures}");
		// Returns 1 if any check failed, otherwise 0.
		return failures != 0 ? 1 : 0;
	}

	/// <summary>
	/// The defaults describe a machine that passes every rule, so each call changes only the value
	/// under test.
	/// </summary>
	internal static string Sample(ulong ram = 8UL << 30, bool x64 = true, int cores = 4, int build = 26100,
		long targetFree = 100, long targetNeed = 10, long tempFree = 100, long tempNeed = 20, bool sameDrive = true) =>
		Evaluate(ram, x64, cores, build, targetFree, targetNeed, tempFree, tempNeed, sameDrive);
}
