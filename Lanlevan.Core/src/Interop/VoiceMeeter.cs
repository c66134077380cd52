/*
 * Talks to a running VoiceMeeter through its remote DLL, which is loaded at run time and bound
 * export by export into delegates. Every public entry takes the Gate lock and goes through
 * Connect, which loads the library once, logs in, and keeps the logged-in state in static fields
 * shared by all callers. Kind reports the layout, and the table methods turn that number into
 * strip and bus counts. Inputs walks the hardware strips reading their device names, while Get and
 * Set read and write float parameters by name. With no DLL, a missing export or a failed login,
 * reads return 0 or empty and writes do nothing.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Lanlevan.Core.Interop;

/// <summary>
/// The part of the VoiceMeeter Remote API we use, loaded from its own library.
///
/// Inputs are strips 0..(`hardware strips`); the strips after them are the
/// virtual inputs.
/// </summary>
public static class VoiceMeeter
{
    /// <summary>
    /// Serialises every native call and the lazy setup in Connect, which reads and writes the
    /// static fields below without a lock of its own.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>A VoiceMeeter process is running.</summary>
    public static bool IsRunning => System.Diagnostics.Process.GetProcesses().Any(p =>
    {
        // Each Process that Any examines is disposed once its name has been checked.
        using (p)
        {
            return p.ProcessName.StartsWith("voicemeeter", StringComparison.OrdinalIgnoreCase);
        }
    });

    /// <summary>1 Standard, 2 Banana, 3 Potato, or 0 when unreachable.</summary>
    public static int Kind
    {
        get
        {
            lock (Gate)
            {
                // _type is called only after Connect succeeds, and Connect succeeds only when
                // every delegate is bound. A failed connect or a non-zero return gives 0.
                return Connect() && _type!(out int kind) == 0 ? kind : 0;
            }
        }
    }

    /// <summary>The real inputs on a layout; the rest are virtual inputs.</summary>
    public static int HardwareStrips(int kind) => kind switch
    {
        1 => 2,
        2 => 3,
        3 => 5,
        _ => 0,
    };

    /// <summary>How many virtual output buses the layout has.</summary>
    public static int VirtualBuses(int kind) => kind switch
    {
        1 => 1,
        2 => 2,
        3 => 3,
        _ => 0,
    };

    /// <summary>How many hardware output buses the layout has.</summary>
    public static int HardwareBuses(int kind) => kind switch
    {
        1 => 2,
        2 => 3,
        3 => 5,
        _ => 0,
    };

    /// <summary>
    /// The virtual input the player is to read on a layout, by strip index, and the
    /// name of the device that feeds it; null for an unknown layout.
    /// </summary>
    public static (int Channel, string Switch)? SoundInput(int kind) => kind switch
    {
        1 => (2, "Voicemeeter Input"),
        2 => (4, "Voicemeeter AUX Input"),
        3 => (6, "Voicemeeter AUX Input"),
        _ => null,
    };

    /// <summary>Every hardware input strip, by the name VoiceMeeter gave it.</summary>
    public static IReadOnlyList<Input> Inputs()
    {
        // Checking the process list first avoids loading the library and logging in when
        // VoiceMeeter is not running.
        if (!IsRunning)
        {
            return [];
        }

        lock (Gate)
        {
            // String takes no lock of its own, so it is called here only while Gate is held and
            // after Connect has succeeded.
            if (!Connect() || _type!(out int kind) != 0)
            {
                return [];
            }

            List<Input> inputs = [];
            // HardwareStrips bounds the loop: kind 2 reads Strip[0] through Strip[2]. Strips with
            // a blank device name are skipped.
            for (int i = 0; i < HardwareStrips(kind); i++)
            {
                string device = String($"Strip[{i}].device.name");
                if (!string.IsNullOrWhiteSpace(device))
                {
                    inputs.Add(new Input(i, device));
                }
            }

            return inputs;
        }
    }

    /// <summary>A hardware input strip and the device VoiceMeeter is listening to.</summary>
    public sealed record Input(int Index, string Device);

    /// <summary>A parameter, or 0 when VoiceMeeter is not reachable.</summary>
    public static float Get(string parameter)
    {
        lock (Gate)
        {
            // The lock covers both the connect and the read, and a failed read cannot be told
            // apart from a genuine 0.
            return Connect() && _get!(parameter, out float value) == 0 ? value : 0f;
        }
    }

    public static void Set(string parameter, float value)
    {
        lock (Gate)
        {
            if (Connect())
            {
                // The return code is ignored, so a failed write goes unnoticed.
                _set!(parameter, value);
            }
        }
    }

    /// <summary>A string parameter, or "" on any error.</summary>
    private static string String(string parameter)
    {
        // The buffer holds 512 UTF-16 characters and is marshalled as a wide string, so non-ASCII
        // device names come through.
        StringBuilder sb = new(512);
        return _getString!(parameter, sb) == 0 ? sb.ToString() : "";
    }

    private static bool Connect()
    {
        // Once logged in, later calls skip loading and login entirely; nothing here resets this
        // flag.
        if (_loggedIn)
        {
            return true;
        }

        // The library is loaded at most once per process, even when loading fails. After a failed
        // load _login stays null and every call returns false.
        if (!_tried)
        {
            _tried = true;
            Load();
        }

        if (_login is null)
        {
            return false;
        }

        // A negative result means the login failed; the flag stays false, so the next call tries
        // _login again.
        if (_login() < 0)
        {
            return false;
        }

        _loggedIn = true;

        // Wait briefly for the first parameter update, then clear the dirty flag.
        System.Diagnostics.Stopwatch timeout = System.Diagnostics.Stopwatch.StartNew();
        // Polls every 20 ms for up to 600 ms until the dirty check returns 1.
        while (timeout.ElapsedMilliseconds < 600 && _dirty!() != 1)
        {
            Thread.Sleep(20);
        }

        // This call runs even when the wait timed out.
        _dirty!();
        return true;
    }

    private static bool _tried;
    private static bool _loggedIn;
    private static NoArgs? _login;
    private static NoArgs? _dirty;
    private static GetKind? _type;
    private static GetFloat? _get;
    private static SetFloat? _set;
    private static GetStringW? _getString;

    private static void Load()
    {
        string? dll = DllPath();
        if (dll is null || !NativeLibrary.TryLoad(dll, out nint library))
        {
            return;
        }

        _dirty = Bind<NoArgs>("VBVMR_IsParametersDirty", library);
        _type = Bind<GetKind>("VBVMR_GetVoicemeeterType", library);
        _get = Bind<GetFloat>("VBVMR_GetParameterFloat", library);
        _set = Bind<SetFloat>("VBVMR_SetParameterFloat", library);
        _getString = Bind<GetStringW>("VBVMR_GetParameterStringW", library);
        // _login is bound only when every other export was found, so the null check on _login in
        // Connect covers all of them.
        if (_dirty is not null && _type is not null && _get is not null && _set is not null && _getString is not null)
        {
            _login = Bind<NoArgs>("VBVMR_Login", library);
        }
    }

    private static string? DllPath()
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\VB:Voicemeeter {17359A74-1236-5467}");

            // The uninstall command, with surrounding quotes removed, gives the install folder,
            // and the DLL is used only if it exists there.
            if (key?.GetValue("UninstallString") is string uninstall)
            {
                string? dir = Path.GetDirectoryName(uninstall.Trim('"'));
                if (dir is not null && File.Exists(Path.Combine(dir, "VoicemeeterRemote64.dll")))
                {
                    return Path.Combine(dir, "VoicemeeterRemote64.dll");
                }
            }
        }
        catch (Exception)
        {
        }

        // VoiceMeeter installs under Program Files (x86) itself, unlike most apps.
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "VB", "Voicemeeter", "VoicemeeterRemote64.dll");
        // This fallback is used when the registry key is absent or unreadable, or names a folder
        // without the DLL.
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// A missing export gives null instead of throwing, and Load checks for that before it binds
    /// the login.
    /// </summary>
    private static T? Bind<T>(string name, nint library) where T : Delegate =>
        NativeLibrary.TryGetExport(library, name, out nint pointer)
            ? Marshal.GetDelegateForFunctionPointer<T>(pointer)
            : null;

    // Signatures of the VBVMR exports; all return 0 on success.
    private delegate int GetKind(out int type);

    /// <summary>
    /// Parameter names go out as ANSI strings, while the result comes back into the caller's buffer
    /// as UTF-16.
    /// </summary>
    private delegate int GetStringW([MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder value);

    private delegate int GetFloat([MarshalAs(UnmanagedType.LPStr)] string name, out float value);

    private delegate int SetFloat([MarshalAs(UnmanagedType.LPStr)] string name, float value);

    private delegate int NoArgs();
}
