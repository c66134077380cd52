/*
 * What a game capture tells the watchers of one game: the window's state, and the contract each
 * watcher (a WatcherHost) keeps with the capture that feeds it.
 */
namespace Lanlevan.Hub.Watchers;

/// <summary>How a watched game's window is; scripts see the name in lower case.</summary>
public enum GameState { Closed, Minimized, Open }

/// <summary>
/// One watcher of a game. <see cref="GameCapture"/> reads Regions, Interval and Keys whenever it
/// takes a frame, so a watcher may change them at any time.
/// </summary>
internal interface IGameSink
{
    /// <summary>The parts of the window to cut out, as fractions of it, with their output sizes.</summary>
    IReadOnlyList<WatchRegion> Regions { get; }
    /// <summary>Time between frames; zero asks for none.</summary>
    TimeSpan Interval { get; }
    /// <summary>The <see cref="GameKeys"/> names whose presses it wants.</summary>
    IReadOnlyList<string> Keys { get; }

    /// <summary>A frame with one image per region; called on the capture's thread.</summary>
    void OnFrame(GameFrame frame);
    /// <summary>The window opened, was minimized or closed.</summary>
    void OnGameState(GameState state);
    /// <summary>A wanted key went down or up.</summary>
    void OnKey(string key, bool down);
}
