/*
 * The Interception keyboard/mouse driver, which lets effects press keys that games reading raw
 * input still see. InputDriver.State tells whether it is missing, installed but waiting for a
 * restart, or running. InterceptionInstaller runs the driver's own command-line installer
 * (install-interception.exe /install), which the user gets from the driver's publisher; nothing
 * is downloaded. It is looked for, in this order, beside the program, in an "Interception" folder
 * beside the program (and that folder's "command line installer" subfolder, as the driver's
 * archive unpacks), and in the data folder.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Lanlevan.Core.Configuration;

namespace Lanlevan.Core.Interop;

public enum DriverState
{
    /// <summary>The driver's files are not on this PC.</summary>
    NotInstalled,
    /// <summary>Installed, but Windows has not loaded it yet: it starts after a restart.</summary>
    Pending,
    /// <summary>Loaded and usable.</summary>
    Installed,
}

public static class InputDriver
{
    /// <summary>Where the driver stands now: its keyboard driver file, then its first device.</summary>
    public static DriverState State
    {
        get
        {
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "keyboard.sys");
            if (!File.Exists(file)) return DriverState.NotInstalled;
            // The driver makes \\.\interception00 and up once it is loaded.
            var device = CreateFile(@"\\.\interception00", 0, 3, 0, 3, 0, 0);
            if (device == -1) return DriverState.Pending;
            CloseHandle(device);
            return DriverState.Installed;
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateFileW")]
    private static extern nint CreateFile(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
}

public static class InterceptionInstaller
{
    private const string Installer = "install-interception.exe";

    /// <summary>The places the installer is looked for, in order.</summary>
    private static IEnumerable<string> Candidates()
    {
        var here = AppContext.BaseDirectory;
        yield return Path.Combine(here, Installer);
        yield return Path.Combine(here, "Interception", Installer);
        yield return Path.Combine(here, "Interception", "command line installer", Installer);
        yield return Path.Combine(LanlevanPaths.DataDirectory, Installer);
    }

    /// <summary>
    /// Runs the installer as administrator (Windows asks) and waits for it; throws with the reason
    /// when it is not found, is declined or fails. The driver then starts after a restart.
    /// </summary>
    public static async Task InstallAsync()
    {
        var installer = Candidates().FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException($"{Installer} was not found beside the program or in {LanlevanPaths.DataDirectory}.");
        Process process;
        try
        {
            process = Process.Start(new ProcessStartInfo(installer, "/install")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            }) ?? throw new InvalidOperationException($"{Installer} did not start.");
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            throw new OperationCanceledException("The administrator prompt was declined.", e);
        }
        using (process)
        {
            await process.WaitForExitAsync();
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"{Installer} ended with code {process.ExitCode}.");
        }
    }
}
