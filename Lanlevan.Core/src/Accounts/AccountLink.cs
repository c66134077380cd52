/*
 * Links this PC to a web account through a device-code flow and keeps that link in a JSON file
 * shared with another local app. LinkAsync asks for a code, opens the browser and polls until the
 * site approves, refuses or the code runs out. RefreshAsync later checks the token, drops the link
 * after two 401 answers in a row, and then sends the hardware entry at most once a day. Every
 * change to the held state goes through Keep, which writes the file under a lock, while a file
 * watcher calls Sync to adopt edits made by the other app. Every network call goes through
 * SendAsync, which turns an unreachable site into a status of 0.
 */
using System.Net;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Net.Http;
using System.Text;
using Lanlevan.Core.Updates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using Microsoft.Win32;
using Lanlevan.Core.Configuration;
using Lanlevan.Core.Logging;

namespace Lanlevan.Core.Accounts;

/// Keeps this PC linked to its site account. The link lives in account.json,
/// which the other app on this PC shares and which both sides watch, so an
/// unlink or relink on one side shows on the other. The token is only sent on
/// the bearer calls, and events are kept in a small trail beside the file.
public class AccountLink
{
    /// <summary>
    /// The trail rolls over once it passes 131072 bytes, so the log and its single `.old` copy stay
    /// around 256 KiB together.
    /// </summary>
    const long TrailLimit = 128 * 1024;

    readonly AppLog _log;
    /// <summary>
    /// Called on every request to build the base address, so a new relay address is picked up by
    /// the next call without rebuilding this object.
    /// </summary>
    readonly Func<string> _relay;
    /// What the file said last time this side looked at it — the watcher's
    /// echo of a change this side wrote is what `Sync` skips.
    Stored _stored;

    static string FilePath => Path.Combine(LanlevanPaths.DataDirectory, "account.json");
    static string TrailPath => Path.Combine(LanlevanPaths.DataDirectory, "account.log");
    /// Guards this side's writes and the watcher's reads of the file.
    readonly Lock _syncing = new();
    FileSystemWatcher _watcher;
    /// <summary>
    /// Set when the last save failed; while it is set, Sync ignores the disk so the stale file
    /// cannot overwrite the newer in-memory link.
    /// </summary>
    bool _unsaved;

    public AccountLink(AppLog log, Func<string> relay)
    {
        _log = log;
        _relay = relay;
        bool existed = File.Exists(FilePath);
        // The file is read before the watcher starts, so a change made during startup is caught by
        // the first Sync rather than raised twice.
        _stored = Read() ?? JsonStore.Load<Stored>(FilePath);
        Trail($"Started 1.8.0: {(IsLinked ? "linked" : "not linked")}, " +
            $"account.json {(existed ? "there" : "not there")}.");
        Follow();
    }

    /// The file changed on disk (by either side). Raised off the watcher's
    /// thread, so a subscriber that touches WPF must marshal it itself.
    public event Action Changed;
    /// A link has just opened in the browser: the code the site shows and
    /// the address it was opened at. Raised once, before the first poll.
    public event Action<string, string> LinkPending;
    /// The site is at its PC limit: how many are linked and the limit.
    public event Action<int, int> LinkLimited;

    /// <summary>
    /// Stored keeps an empty string for "no link"; this turns it into null, so IsLinked and Info
    /// can test a single value.
    /// </summary>
    public string Token => string.IsNullOrEmpty(_stored.Token) ? null : _stored.Token;
    public SiteAccountInfo Info => Token == null ? null : _stored.Info;
    public bool IsLinked => Token != null;

    /// Asks the site for a link code, opens the page, and waits for the
    /// streamer to decide. Returns null on success, otherwise the reason
    /// (`account.*`).
    public async Task<string> LinkAsync(CancellationToken ct)
    {
        // The claim carries the device key and fingerprint, which is why a successful link can
        // mark the device entry as already sent.
        string device = new JsonObject
        {
            ["device"] = Environment.MachineName,
            ["device_id"] = DeviceKey(),
            ["hw"] = HardwareFingerprint.Collect()
        }.ToJsonString();
        var (status, document) = await SendAsync(HttpMethod.Post, "link/start", device, null, ct);
        using (document)
        {
            // Status 0 from SendAsync (unreachable or timed out) ends up here too, as does a reply
            // whose body is not JSON.
            if (status != 200 || document == null)
                return "account.unreachable";
            string code = Text(document.RootElement, "device_code");
            string shown = Text(document.RootElement, "user_code");
            string url = Text(document.RootElement, "verify_url");

            // The interval and lifetime are the site's, with a floor under the interval
            long interval = Math.Max(2, Number(document.RootElement, "interval") ?? 3);
            DateTimeOffset until = DateTimeOffset.UtcNow.AddSeconds(Number(document.RootElement, "expires_in") ?? 600);
            // The address is handed to the shell, so only an absolute https address on the
            // expected host is accepted; anything else ends the attempt as unreachable.
            if (code == null || code.Length == 0 || shown == null || shown.Length == 0 || url == null
                || !Uri.TryCreate(url, UriKind.Absolute, out Uri parsed) || parsed.Scheme != Uri.UriSchemeHttps || !parsed.Host.Equals("lanlevan.example", StringComparison.OrdinalIgnoreCase))
                return "account.unreachable";

            LinkPending?.Invoke(shown, url);
            OpenBrowser(url);

            string poll = JsonSerializer.Serialize(new Dictionary<string, string> { ["device_code"] = code });
            bool gaveLimit = false;
            // The deadline comes from expires_in, or 600 seconds when the site gives none;
            // cancelling `ct` throws out of the delay rather than returning a reason.
            while (DateTimeOffset.UtcNow < until)
            {
                await Task.Delay(TimeSpan.FromSeconds(interval), ct);
                var (polled, answer) = await SendAsync(HttpMethod.Post, "link/poll", poll, null, ct);
                using (answer)
                {
                    // A dead site is not an answer: 5xx and 429 say nothing
                    // about whether the streamer has approved — keep asking —
                    // and must never fall into the "denied"/"expired" paths
                    // below.
                    if (polled >= 500 || polled == 429 || answer == null)
                        continue;
                    switch (Text(answer.RootElement, "status"))
                    {
                        case "approved":
                            var token = Text(answer.RootElement, "token");
                            // An approval without a token is treated like no answer, so polling
                            // goes on until the deadline.
                            if (token == null || token.Length == 0)
                                continue;
                            var linked = new Stored
                            {
                                Token = token,
                                Info = ReadAccount(answer.RootElement),
                                CheckedAt = DateTimeOffset.UtcNow,
                                // The claim carried the fingerprint, so the
                                // device entry is already in place.
                                DeviceKeySent = true,
                                HardwareSent = HardwareDigest(HardwareFingerprint.Collect()),
                                HardwareSentAt = DateTimeOffset.UtcNow
                            };
                            // The file is written before Changed is raised, so a subscriber that
                            // reads Token or Info already sees the new link.
                            Keep(() => _stored = linked);
                            Trail("Linked to account " + (_stored.Info?.Id.ToString() ?? "?") + ".");
                            _log.Info("Linked to the lanlevan.example account " + (_stored.Info?.Name ?? "?")
                                + (_stored.Info?.Premium == true ? " (premium)." : "."));
                            Changed?.Invoke();
                            return null;
                        case "limit":
                            // The limit event is raised only once per attempt, even though the
                            // site keeps answering "limit" on every poll.
                            if (gaveLimit)
                                continue;
                            gaveLimit = true;
                            Trail("The account is at its PC limit; waiting for a PC to be unlinked.");
                            var used = (int)(Number(answer.RootElement, "used") ?? 0);
                            var max = (int)(Number(answer.RootElement, "max") ?? 0);
                            LinkLimited?.Invoke(used, max);
                            // Waiting on the site freeing a slot: keep asking.
                            continue;
                        case "denied":
                            // A refusal counts as the limit when the site says so, or when a limit
                            // was already reported; for example, "limit" followed by a plain
                            // "denied" still returns `account.limit`.
                            return Text(answer.RootElement, "reason") == "limit" ? "account.limit"
                                : gaveLimit ? "account.limit" : "account.denied";
                        case "expired":
                            return gaveLimit ? "account.limit" : "account.expired";
                    }
                }
            }
            return gaveLimit ? "account.limit" : "account.expired";
        }
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // Sync first, so a link dropped or replaced by the other app is not checked with an old
        // token.
        Sync();
        string token = Token;
        if (token == null)
            return;
        // A status of 0 (site unreachable) and any other status besides 200 and 401 leave the link
        // as it is.
        var (status, document) = await SendAsync(HttpMethod.Get, "me", null, token, ct);
        // A first 401 may come from `me` beating the approval on the site by
        // a moment, so it is asked once more before the link is dropped.
        if (status == 401)
        {
            Trail("The site answered 401; asking again in 20 s.");
            document?.Dispose();
            await Task.Delay(TimeSpan.FromSeconds(20), ct);
            (status, document) = await SendAsync(HttpMethod.Get, "me", null, token, ct);
        }
        // The drop below runs after the awaits above: the streamer may have
        // relinked (or unlinked) meanwhile, and acting on a token that is no
        // longer current would unlink the new link.
        using (document)
        {
            Sync();
            if (Token != token)
                return;
            if (status == 200 && document != null && ReadAccount(document.RootElement) is { } info)
            {
                // Raising Changed is decided before the write, because afterwards the held Info is
                // the new value and the comparison would always say equal.
                bool changed = info != _stored.Info;
                Keep(() =>
                {
                    _stored.Info = info;
                    _stored.CheckedAt = DateTimeOffset.UtcNow;
                });
                if (changed)
                    Changed?.Invoke();
                // A linked machine from before the fingerprint existed gets
                // one now (paced to once a day).
                await SendDeviceKeyAsync(token, ct);
            }
            else if (status == 401)
            {
                _log.Info("This PC was unlinked from its lanlevan.example account on the site.");
                Trail("The site answered 401 again; link dropped.");
                Forget();
            }
        }
    }

    /// <summary>
    /// The site's answer is not checked: the local link is dropped even when the unlink call fails
    /// or the site cannot be reached. `CancellationToken.None` keeps the call from being cut short.
    /// </summary>
    public async Task UnlinkAsync()
    {
        if (Token is { } token)
        {
            (await SendAsync(HttpMethod.Post, "unlink", "{}", token, CancellationToken.None)).Item2?.Dispose();
            _log.Info("Unlinked this PC from its lanlevan.example account.");
            Trail("Unlinked by the streamer.");
        }
        Forget();
    }

    /// Watches the shared link file, so an unlink (or a relink) on one side
    /// shows on the other without either having to restart. `Changed` fires
    /// off this watcher's thread.
    void Follow()
    {
        try
        {
            // Only account.json is watched; without a watcher, changes made by the other app are
            // still picked up by the Sync calls at the start and end of RefreshAsync.
            _watcher = new FileSystemWatcher(LanlevanPaths.DataDirectory, Path.GetFileName(FilePath));
            _watcher.Changed += (_, _) => Sync();
            _watcher.Created += (_, _) => Sync();
            _watcher.Renamed += (_, _) => Sync();
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception problem)
        {
            _log.Warn("Could not watch the account link: " + problem.Message);
        }
    }

    /// Adopts whatever is in the file right now, if it is not what this side
    /// already holds. Raises `Changed` only when the disk content differs —
    /// so a subscriber hears about an unlink from the other side, and does
    /// not hear about its own writes back.
    void Sync()
    {
        Stored disk;
        using (_syncing.EnterScope())
        {
            // After a failed save the disk is older than memory, so adopting it would undo this
            // side's change.
            if (_unsaved)
                return;
            disk = Read();
            // A missing, unreadable or half-written file reads as null and is ignored, so a read
            // in the middle of the other side's write does not unlink this side.
            if (disk == null || (disk.Token == _stored.Token && disk.Info == _stored.Info))
                return;
            if (disk.Token != _stored.Token)
                Trail("Now " + (disk.Token.Length > 0 ? "linked" : "unlinked") + " by the other app on this PC.");
            _stored = disk;
        }
        // Changed is raised after the lock is released, so subscribers do not run while the file
        // lock is held.
        Changed?.Invoke();
    }

    static Stored Read()
    {
        try
        {
            using FileStream stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var loaded = JsonSerializer.Deserialize<Stored>(stream, ReadOptions);
            // JSON `null` or a record without a token counts the same as no file.
            return loaded is { Token: not null } ? loaded : null;
        }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A fresh Stored has an empty token and cleared pacing fields, so the next link sends the
    /// device entry again and the other app sees "unlinked".
    /// </summary>
    void Forget()
    {
        Keep(() => _stored = new Stored());
        Changed?.Invoke();
    }

    /// Applies a change and writes the file — locally first, so the in-memory
    /// link holds the new answer even when the disk refuses.
    void Keep(Action change)
    {
        using var _ = _syncing.EnterScope();
        // The change runs before Save and still applies when Save throws inside, because Save
        // catches the error and only sets `_unsaved`.
        change();
        Save();
    }

    void Save()
    {
        try
        {
            JsonStore.Save(FilePath, _stored);
            _unsaved = false;
        }
        catch (Exception problem)
        {
            _unsaved = true;
            _log.Warn("Could not save the account link: " + problem.Message);
            Trail("Could not save account.json: " + problem.Message);
        }
    }

    /// The hardware entry, once per token and then only when it has to:
    /// after a day, or sooner when the machine stopped matching the digest
    /// last sent.
    async Task SendDeviceKeyAsync(string token, CancellationToken ct)
    {
        JsonObject hw = HardwareFingerprint.Collect();
        string digest = HardwareDigest(hw);
        // All three must hold to skip: sent for this token, same digest, and less than a day old.
        // Sent at 09:00 with no change, a check at 20:00 skips it and one at 09:01 the next day
        // sends it.
        if (_stored.DeviceKeySent && _stored.HardwareSent == digest
            && DateTimeOffset.UtcNow - _stored.HardwareSentAt < TimeSpan.FromDays(1))
            return;
        string body = new JsonObject { ["device_id"] = DeviceKey(), ["hw"] = hw }.ToJsonString();
        // This call goes to the fixed settings address, not to the relay.
        var (status, document) = await SendAsync(HttpMethod.Post, "device", body, token, ct, SettingsBase);
        document?.Dispose();
        // Any answer other than 200 leaves the pacing fields unchanged, so the next refresh tries
        // again.
        if (status == 200)
        {
            // The streamer may have unlinked while the call was out.
            if (Token != token)
                return;
            Keep(() =>
            {
                _stored.DeviceKeySent = true;
                _stored.HardwareSent = digest;
                _stored.HardwareSentAt = DateTimeOffset.UtcNow;
            });
        }
    }

    /// What the two sides compare before spending a call: the pacing copy of
    /// the fingerprint, compressed to 16 hex digits (it lives in account.json).
    static string HardwareDigest(JsonObject hw) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(hw.ToJsonString()))).Substring(0, 16);

    /// The device's key: a hash of the machine guid.
    static string DeviceKey()
    {
        string guid = MachineGuid() ?? FallbackDeviceId();
        // A fixed prefix is hashed with the guid, so the key is 64 lowercase hex digits and never
        // the raw guid.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("lanlevan-device:" + guid))).ToLowerInvariant();
    }

    static string MachineGuid()
    {
        try
        {
            // The 64-bit view is opened explicitly, so a 32-bit process reads the same value as a
            // 64-bit one.
            using var view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = view.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key, a value that is not a string, or an empty one all count as no guid.
            return key?.GetValue("MachineGuid") is string value && value.Length > 0 ? value : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// A guid kept in its own file, made once — the fallback only exists for
    /// Windows installs with no machine guid to read.
    static string FallbackDeviceId()
    {
        string path = Path.Combine(LanlevanPaths.DataDirectory, "device-id.txt");
        try
        {
            if (File.Exists(path))
            {
                string saved = File.ReadAllText(path).Trim();
                // An empty or blank file is replaced with a new guid rather than used.
                if (saved.Length > 0)
                    return saved;
            }
            string made = Guid.NewGuid().ToString();
            File.WriteAllText(path, made);
            return made;
        }
        catch (Exception)
        {
            return Guid.NewGuid().ToString();
        }
    }

    /// The trail: one line per event, kept small with a single rolled
    /// `.old` beside it.
    static void Trail(string message)
    {
        try
        {
            // The size is checked before writing, so one line may push the file just past the
            // limit before the next call rolls it.
            if (File.Exists(TrailPath) && new FileInfo(TrailPath) is { Length: > TrailLimit })
                File.Move(TrailPath, TrailPath + ".old", overwrite: true);
            File.AppendAllText(TrailPath, $"{DateTimeOffset.Now:u}  {message}{Environment.NewLine}");
        }
        catch (Exception)
        {
            // The trail is best effort; never anything user facing.
        }
    }

    /// <summary>
    /// One client for the process, shared by every instance and every call.
    /// </summary>
    static readonly HttpClient Http = CreateClient();
    static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    sealed class Stored
    {
        public string Token { get; set; } = "";
        public SiteAccountInfo Info { get; set; }
        public DateTimeOffset CheckedAt { get; set; }
        /// <summary>
        /// Nothing in this class reads or changes Generation; it is written to the file with its
        /// default of 1.
        /// </summary>
        public int Generation { get; set; } = 1;
        /// The device entry has been sent — with the hardware fingerprint —
        /// for this token; this is what stops it going out on every check.
        public bool DeviceKeySent { get; set; }
        public string HardwareSent { get; set; } = "";
        public DateTimeOffset HardwareSentAt { get; set; }
    }

    /// Where the device entry is sent, rather than through the relay.
    protected const string SettingsBase = "https://cdn.lanlevan.example/api/lanlevan/";
    string Base => _relay() + "/account/";

    // The short timeout covers panel calls.
    static HttpClient CreateClient()
    {
        HttpClient client = DownloadClient.Create();
        // Fifteen seconds applies to every call, polls included; a timeout surfaces as
        // TaskCanceledException and SendAsync reports it as status 0.
        client.Timeout = TimeSpan.FromSeconds(15);
        return client;
    }
    /// <summary>
    /// Returns the status and the parsed body. Status 0 means the site was not reached; a null body
    /// means it was missing or not JSON. The caller disposes the document.
    /// </summary>
    protected async Task<(int status, JsonDocument document)> SendAsync(HttpMethod method, string route, string body, string bearer, CancellationToken ct, string baseUrl = null)
    {
        try
        {
            using var request = DownloadClient.Request(method, (baseUrl ?? Base) + route);
            if (bearer != null)
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bearer);
            if (body != null)
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await Http.SendAsync(request, ct);
            string text = await response.Content.ReadAsStringAsync(ct);
            try
            {
                // The status is kept even when the body fails to parse, so callers such as
                // RefreshAsync can act on a 401 with any body.
                return ((int)response.StatusCode, JsonDocument.Parse(text));
            }
            catch (JsonException)
            {
                return ((int)response.StatusCode, null);
            }
        }
        catch (Exception problem) when ((problem is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            _log.Warn("Could not reach the account service (" + route + "): " + problem.Message);
            return (0, null);
        }
    }

    protected static string Text(JsonElement node, string name) =>
        node.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Only whole numbers that fit in a long count; 3.5 or the string "3" give null, and callers
    /// then use their defaults.
    /// </summary>
    static long? Number(JsonElement node, string name) =>
        node.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long number) ? number : null;

    static SiteAccountInfo ReadAccount(JsonElement root)
    {
        // Without an "account" object there is no info, and RefreshAsync then treats a 200 reply
        // as no change.
        if (!root.TryGetProperty("account", out JsonElement node) || node.ValueKind != JsonValueKind.Object)
            return null;
        // What the account links, as platform=name lines sorted ordinally —
        // the account info is compared to decide whether the file needs
        // rewriting, so the order has to be stable.
        var integrations = new List<string>();
        if (root.TryGetProperty("integrations", out JsonElement linked) && linked.ValueKind == JsonValueKind.Array)
            foreach (JsonElement item in linked.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object || Text(item, "platform") is not { } platform || Text(item, "name") is not { } name)
                    continue;
                // Newlines in a name are flattened because each integration is one line of the
                // joined string.
                integrations.Add(platform + "=" + name.Replace('\n', ' '));
            }
        // Sorting makes the same set give the same string whatever the site's order: entries b=x
        // and a=y always join as "a=y\nb=x".
        integrations.Sort(StringComparer.Ordinal);
        // What the site offers, as id/name/colour/icon lines.
        var offered = new List<string>();
        if (root.TryGetProperty("offered", out JsonElement options) && options.ValueKind == JsonValueKind.Array)
            foreach (JsonElement item in options.EnumerateArray())
            {
                // Entries with a bad id or no name are dropped without notice; colour and icon are
                // optional and become empty.
                if (item.ValueKind != JsonValueKind.Object || Text(item, "id") is not { } id || !IsIntegrationId(id))
                    continue;
                if (Text(item, "name") is not { } display)
                    continue;
                // Fields are joined with tabs, so Flat turns any tab or newline inside a value
                // into a space and one offer cannot spill into the next field or line.
                offered.Add(string.Join('\t', id, Flat(display), Flat(Text(item, "colour") ?? ""), Flat(Text(item, "icon") ?? "")));
            }
        return new SiteAccountInfo(
            (int)(Number(node, "id") ?? 0),
            Text(node, "login") ?? "",
            Text(node, "nickname") ?? "",
            node.TryGetProperty("premium", out JsonElement premium) && premium.ValueKind == JsonValueKind.True,
            Number(node, "premium_until"),
            string.Join('\n', integrations),
            string.Join('\n', offered));
    }

    /// An integration id: 1 to 32 lowercase letters, digits or dashes.
    public static bool IsIntegrationId(string id) =>
        id != null && id.Length is > 0 and <= 32 && id.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-');

    static string Flat(string text) => text.Replace('\n', ' ').Replace('\t', ' ');

    void OpenBrowser(string url)
    {
        try
        {
            // Shell execution hands the address to the default browser; a failure is only logged,
            // and the code shown through LinkPending still lets the user link.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception problem)
        {
            _log.Warn("Could not open the browser: " + problem.Message);
        }
    }
}
