/*
 * Manages one .lnk file in the current user's Start menu Programs folder, keyed by a display name.
 * Every method gets the file path from PathFor. Reading and writing the link go through a
 * late-bound WScript.Shell object from CreateShell, and failures come back as null or false rather
 * than as exceptions. PointsHere compares the stored target with the running process path, and Add
 * and Remove report their outcome to the supplied log.
 */
using System.IO;
using Lanlevan.Core.Logging;

namespace Lanlevan.Core.Interop;

/// <summary>
/// The per-user Start menu entry for the running copy.
/// </summary>
public static class StartMenuShortcut
{
    /// <summary>Where the entry goes - the Programs folder, which is what Windows lists.</summary>
    public static string PathFor(string name)
    {
        // SpecialFolder.StartMenu is the per-user Start menu, and the name is used as given with
        // ".lnk" appended.
        string folder = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
        return Path.Combine(folder, "Programs", name + ".lnk");
    }

    /// <summary>
    /// The .exe a shortcut points at, or null if it can't be read.
    ///
    /// Reading a .lnk means Windows Script Host, which is still part of Windows.
    /// No shell library is needed for this.
    /// </summary>
    public static string? TargetOf(string name)
    {
        string path = PathFor(name);
        // A missing file returns null before any COM object is created.
        if (!File.Exists(path))
        {
            return null;
        }

        // Any COM or cast failure while reading counts as unreadable and returns null.
        try
        {
            dynamic? shell = CreateShell();
            if (shell is null)
            {
                return null;
            }

            dynamic link = shell.CreateShortcut(path);
            return (string?)link.TargetPath;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// True if the entry launches <i>this</i> copy rather than another one.
    ///
    /// A shortcut left by an installed copy, or by one that has since moved, is the
    /// same app pointing somewhere else - and launching that would run the wrong
    /// copy.
    /// </summary>
    public static bool PointsHere(string name)
    {
        string? target = TargetOf(name);
        string? here = Environment.ProcessPath;
        // Both paths are normalised with GetFullPath and compared without regard to case, the way
        // Windows treats file paths. An unreadable link or an unknown process path gives false.
        return target is not null && here is not null
            && string.Equals(Path.GetFullPath(target), Path.GetFullPath(here), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Creates (or replaces) the entry pointing at the running executable.</summary>
    public static bool Add(string name, string description, AppLog log)
    {
        string? executable = Environment.ProcessPath;
        if (string.IsNullOrEmpty(executable))
        {
            log.Warn("Cannot add a Start menu entry: the executable path is unknown.");
            return false;
        }

        try
        {
            string path = PathFor(name);
            // CreateDirectory does nothing when the Programs folder already exists, so it only has
            // an effect the first time.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            dynamic? shell = CreateShell();
            if (shell is null)
            {
                log.Warn("Cannot add a Start menu entry: Windows Script Host is unavailable.");
                return false;
            }

            // Because the same path is reused, setting the fields and saving writes over any
            // existing entry of that name.
            dynamic link = shell.CreateShortcut(path);
            link.TargetPath = executable;
            // The working directory is the executable's own folder, so relative paths resolve
            // there when the program is launched from the menu.
            link.WorkingDirectory = Path.GetDirectoryName(executable);
            link.Description = description;
            link.Save();

            log.Info($"Added \"{name}\" to the Start menu.");
            return true;
        }
        catch (Exception e)
        {
            log.Warn($"Could not add the Start menu entry: {e.Message}");
            return false;
        }
    }

    /// <summary>Removes the entry, if there is one.</summary>
    public static bool Remove(string name, AppLog log)
    {
        try
        {
            string path = PathFor(name);
            // A missing entry is not an error: the method still logs the removal and returns true.
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            log.Info($"Removed \"{name}\" from the Start menu.");
            return true;
        }
        catch (Exception e)
        {
            log.Warn($"Could not remove the Start menu entry: {e.Message}");
            return false;
        }
    }

    /// <remarks>
    /// Late bound, so there is no dependency on the COM type library.
    /// </remarks>
    private static dynamic? CreateShell()
    {
        // GetTypeFromProgID returns null when the ProgID is not registered; TargetOf then returns
        // null and Add logs Windows Script Host as unavailable.
        Type? type = Type.GetTypeFromProgID("WScript.Shell");
        return type is null ? null : Activator.CreateInstance(type);
    }
}
