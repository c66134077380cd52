using System.Runtime.CompilerServices;

namespace Lanlevan.Tests;

/// <summary>
/// Every run keeps the suite's files (LanlevanPaths.DataDirectory) in a folder of its own, so the
/// user's data is not touched and runs side by side do not share a relay list or a file cache.
/// </summary>
internal static class DataFolder
{
    [ModuleInitializer]
    internal static void OwnFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("lanlevan-tests-").FullName);
}
