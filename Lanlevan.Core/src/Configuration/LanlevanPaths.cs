/*
 * Where the suite keeps its files: one data folder under the user's local application data, shared
 * by the Hub and the Companion, and the Hub's settings files inside it.
 */
using System.IO;

namespace Lanlevan.Core.Configuration;

public static class LanlevanPaths
{
    public static string DataDirectory { get; } = Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanlevan")).FullName;

    public static string HubConfigFile => Path.Combine(DataDirectory, "Hub.json");
    public static string HubRewardPlanFile => Path.Combine(DataDirectory, "reward-plan.json");
    public static string HubSlotsFile => Path.Combine(DataDirectory, "slots.json");
}
