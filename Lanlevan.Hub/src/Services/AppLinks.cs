using System.IO;
using System.Linq;

namespace Lanlevan.Hub.Services;

/// <summary>
/// lanlevan:// deep links. lanlevan://page opens that page; lanlevan://widgets/ID with ?tag=TAG picks a widget;
/// lanlevan://styles/ID/SET targets a widget style set; lanlevan://twitch with ?account=N names an account.
/// </summary>
public static class AppLinks
{
  public const string Scheme = "lanlevan";

  /// <summary>The pages a lanlevan:// link can open.</summary>
  public static readonly string[] Pages = { "players", "effects", "triggers", "widgets", "overlay", "voice", "settings" };

  /// <summary>
  /// Registers lanlevan:// for the current user. A build's own output leaves the registration alone, and
  /// a registration that already points at this Hub is not rewritten.
  /// </summary>
  public static void Register(Lanlevan.Core.Logging.AppLog log)
  {
    var exe = Environment.ProcessPath;
    // Skips when the process path is unknown or lies under a bin folder, so a build run does not
    // take over the scheme.
    if (string.IsNullOrEmpty(exe) || IsBuildOutput(exe)) return;
    var command = $"\"{exe}\" \"%1\"";
    try
    {
      using var roots = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes")!;
      // A start from the same location finds the same command and writes nothing; an executable
      // that has moved gets rewritten.
      using (var existing = roots.OpenSubKey($@"{Scheme}\shell\open\command"))
        if (existing?.GetValue(null) as string == command) return;
#pragma warning disable CA1416 // Current Windows only
      using var key = roots.CreateSubKey(Scheme)!;
      key.SetValue(null, "URL:" + Scheme);
      // The empty URL Protocol value makes Windows treat this key as a link scheme.
      key.SetValue("URL Protocol", "");
      // ,0 selects the first icon inside the executable.
      using (var icon = key.CreateSubKey("DefaultIcon")!) icon.SetValue(null, $"\"{exe}\",0");
      using (var open = key.CreateSubKey(@"shell\open\command")!) open.SetValue(null, command);
#pragma warning restore CA1416
      log.Info("lanlevan:// links now open the Hub.");
    }
    catch (Exception ex)
    {
      // A registry failure only logs a warning; the app runs on without link registration.
      log.Warn("Could not register lanlevan:// links: " + ex.Message);
    }
  }

  /// <summary>True for a path that is a build's own output, where whatever ran is not a finished Hub that
  /// should own lanlevan:// links.</summary>
  private static bool IsBuildOutput(string exe)
  {
    var dir = Path.GetDirectoryName(exe) ?? "";
    // Matches a whole bin segment anywhere in the folder, ignoring case: C:\src\Hub\BIN\Debug
    // counts, C:\Binaries does not.
    return dir.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>The lanlevan:// links among a command line's arguments.</summary>
  public static IReadOnlyList<string> LinksIn(IEnumerable<string> args) =>
    // Quoted when a browser passes the link.
    args.Select(a => a.Trim('"')).Where(a => a.StartsWith($"{Scheme}:", StringComparison.OrdinalIgnoreCase)).ToList();

  /// <summary>
  /// Validates and parses. Nothing in a link is trusted: ids and tags are checked before use.
  /// </summary>
  public static AppLink? Parse(string text)
  {
    // A text over 512 characters, one that is not an absolute URI, or one with another scheme
    // gives null before any part is read.
    if (text.Length > 512 || !Uri.TryCreate(text, UriKind.Absolute, out var uri)
        || !uri.Scheme.Equals(Scheme, StringComparison.OrdinalIgnoreCase)) return null;
    var page = uri.Host.ToLowerInvariant();
    if (page == "styles")
    {
      var path = uri.AbsolutePath.Trim('/').Split('/');
      return path.Length == 2 && IsId(path[0]) && IsId(path[1])
        ? new AppLink(page, path[0], null, path[1]) : null;
    }
    if (page == "twitch")
    {
      int? account = null;
      foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
      {
        var kv = pair.Split('=', 2);
        // The last valid positive number wins; a bad or missing value leaves Account null, but the
        // link is still returned.
        if (kv.Length == 2 && kv[0] == "account" && int.TryParse(kv[1], out var a) && a > 0) account = a;
      }
      return new AppLink(page, null, null, null, account);
    }
    if (!Pages.Contains(page)) return null;
    // Every other page ignores any path and query.
    if (page != "widgets") return new AppLink(page, null, null);
    var id = uri.AbsolutePath.Trim('/');
    // An invalid id is dropped without rejecting the link, so the widgets page still opens.
    string? widget = id.Length > 0 && IsId(id) ? id : null;
    string? tag = null;
    foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
    {
      var kv = pair.Split('=', 2);
      if (kv.Length != 2 || kv[0] != "tag") continue;
      // The tag is unescaped before it is checked, and the last valid one wins: ?tag=main gives
      // Tag main.
      var value = Uri.UnescapeDataString(kv[1]);
      if (IsId(value)) tag = value;
    }
    return new AppLink(page, widget, tag);
  }

  /// <summary>
  /// Accepts 1 to 64 characters, each an ASCII letter, a digit, - or _.
  /// </summary>
  private static bool IsId(string s) => s.Length is > 0 and <= 64
    && s.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}

/// <summary>
/// A link the Hub was asked to open. Account comes from ?account= on lanlevan://twitch links.
/// </summary>
public sealed record AppLink(string Page, string? Widget, string? Tag, string? Style = null, int? Account = null);
