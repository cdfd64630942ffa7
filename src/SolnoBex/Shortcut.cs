using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace SolnoBex;

/// <summary>
/// .lnk files through the shell's ShellLink object.
/// </summary>
internal static class Shortcut
{
    /// <summary>
    /// ShellLink's class id; new ShellLink() creates the shell object through COM.
    /// </summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    class ShellLink { }

    /// <summary>
    /// The methods must stay in this order, which is the interface's slot order; reordering or
    /// dropping one would call the wrong slot.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int size, IntPtr data, uint flags);
        void GetIDList(out IntPtr list);
        void SetIDList(IntPtr list);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int size);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder directory, int size);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int size);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int command);
        void SetShowCmd(int command);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int size, out int icon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int icon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(IntPtr window, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }

    internal static void Create(string link, string target, string workingDirectory)
    {
        // The link's folder is created first so Save has a place to write; the null-forgiving
        // assumes link has a folder part.
        Directory.CreateDirectory(Path.GetDirectoryName(link)!);
        var shell = (IShellLinkW)new ShellLink();
        try
        {
            // Only path and working directory are set; the link uses the shell defaults for
            // everything else.
            shell.SetPath(target);
            shell.SetWorkingDirectory(workingDirectory);
            ((IPersistFile)shell).Save(link, true);
        }
        finally { Marshal.ReleaseComObject(shell); }
    }

    /// <summary>
    /// Null for a missing or unreadable link.
    /// </summary>
    internal static string? Target(string link)
    {
        if (!File.Exists(link)) return null;
        try
        {
            var shell = (IShellLinkW)new ShellLink();
            try
            {
                ((IPersistFile)shell).Load(link, 0);
                // 32768 characters holds the longest extended-length Windows path.
                var path = new StringBuilder(32768);
                shell.GetPath(path, path.Capacity, IntPtr.Zero, 0);
                // An empty path counts as unreadable, the same as a missing link.
                return path.Length == 0 ? null : path.ToString();
            }
            finally { Marshal.ReleaseComObject(shell); }
        }
        catch (Exception ex) when (ex is COMException or IOException or UnauthorizedAccessException) { return null; }
    }
}
