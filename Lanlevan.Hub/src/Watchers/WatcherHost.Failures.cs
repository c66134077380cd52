/*
 * The rest of WatcherHost: how a script's failure reads in the log and on the pack's page.
 */
using Jint.Runtime;

namespace Lanlevan.Hub.Watchers;

internal sealed partial class WatcherHost
{
    /// <summary>
    /// One line for a failure: a script error with its file, line and column; the engine's limits
    /// (time, memory, recursion) in words; anything else by its message.
    /// </summary>
    private static string Describe(Exception ex) => ex switch
    {
        JavaScriptException js when !string.IsNullOrEmpty(js.Location.SourceFile) =>
            $"{js.Message} ({js.Location.SourceFile}:{js.Location.Start.Line}:{js.Location.Start.Column + 1})",
        TimeoutException => "a handler ran for more than 500 ms",
        MemoryLimitExceededException => "the script used more than 64 MB",
        RecursionDepthOverflowException => "the script called itself more than 256 deep",
        _ => ex.Message,
    };
}
