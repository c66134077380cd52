/*
 * Merges the chat of every added platform into one feed. Add subscribes to each platform's events,
 * and its handlers keep three collections under one lock: a capped list of recent messages, a
 * capped list of removed messages paired with the removal that took them, and at most one pin per
 * platform. After updating them, the handlers forward to the hub's own events. Readers get copies
 * through Recent, Removed and Pins. StartLinked and StopAllAsync work through the platforms in the
 * order they were added.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Windows.Threading;

namespace Lanlevan.Hub.Platforms;

/// <summary>The linked platforms, merged: everything they receive lands in one feed. The last
/// <see cref="RecentLimit"/> messages are kept, so a late listener can fill the room before
/// it goes live.</summary>
public sealed class PlatformHub
{
	/// <summary>
	/// The cap applies to recent messages and to removed messages separately: a 51st entry pushes
	/// out the oldest.
	/// </summary>
	public const int RecentLimit = 50;

	private readonly List<IStreamPlatform> _platforms = new();
	private readonly LinkedList<LiveChatMessage> _recent = new();
	private readonly LinkedList<RemovedChat> _removed = new();
	/// <summary>
	/// One lock guards _recent, _removed and _pins together, so a removal can move a message from
	/// one list to the other and drop its pin in a single step.
	/// </summary>
	private readonly object _recentGate = new();
	/// <summary>
	/// Keyed by platform id, so a new pin from a platform replaces its old one.
	/// </summary>
	private readonly Dictionary<string, LivePin> _pins = new();

	/// <summary>The platforms, in the order they joined the room.</summary>
	public IReadOnlyList<IStreamPlatform> All => _platforms;

	public IStreamPlatform? Find(string id) => _platforms.FirstOrDefault(p => p.Id == id);

	// Raised on whichever thread the platform raised its own event.
	public event Action<LiveChatMessage>? ChatReceived;
	public event Action<LiveChatRemoval>? ChatRemoved;
	public event Action? PinsChanged;
	public event Action<LiveEvent>? EventReceived;
	public event Action? Changed;

	/// <summary>Wires a linked platform into the room.</summary>
	public void Add(IStreamPlatform platform)
	{
		// The order of adding is the order used by All, Statuses, StartLinked and StopAllAsync.
		_platforms.Add(platform);
		platform.ChatReceived += m =>
		{
			// Remember first, then forward: a listener that asks for the backlog on this
			// message must already find it there.
			lock (_recentGate)
			{
				_recent.AddLast(m);
				while (_recent.Count > RecentLimit)
					_recent.RemoveFirst();
			}
			ChatReceived?.Invoke(m);
		};
		platform.ChatRemoved += r =>
		{
			// Only true when a pin was actually dropped: the && chain stops before Remove when the
			// pin's message isn't one the removal covers.
			bool unpinned;
			lock (_recentGate)
			{
				for (var node = _recent.First; node is not null;)
				{
					// Next is read before the node can be removed, because a node taken out of a
					// LinkedList no longer leads on through it.
					var next = node.Next;
					// Every matching message goes, not just the first: a timeout can take several
					// lines of one user.
					if (Removes(r, node.Value))
					{
						_recent.Remove(node);
						// Remembered with the removal that took it, for Removed().
						_removed.AddLast(new RemovedChat(node.Value, r, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
						while (_removed.Count > RecentLimit) _removed.RemoveFirst();
					}
					node = next;
				}
				// A pin of a removed message goes with it.
				unpinned = _pins.TryGetValue(r.Platform, out var pinned) && Removes(r, pinned.Message)
					&& _pins.Remove(r.Platform);
			}
			// Raised after the lock is released, so listeners run without holding it.
			ChatRemoved?.Invoke(r);
			if (unpinned) PinsChanged?.Invoke();
		};
		platform.PinChanged += pin =>
		{
			lock (_recentGate)
			{
				// A null pin means the platform cleared its pin.
				if (pin is null) _pins.Remove(platform.Id);
				else
				{
					// Prefer the copy already in _recent: it is the full message as it landed.
					// Unresolved, the pin keeps its own.
					var known = _recent.LastOrDefault(m => m.Platform == platform.Id && m.Id == pin.Message.Id);
					// The with expression copies the pin and replaces only its Message.
					_pins[platform.Id] = known is null ? pin : pin with { Message = known };
				}
			}
			PinsChanged?.Invoke();
		};
		// Backlog is stored without raising ChatReceived; listeners see it only through Recent.
		platform.BacklogReceived += RememberBacklog;
		platform.EventReceived += e => EventReceived?.Invoke(e);
		platform.StatusChanged += () => Changed?.Invoke();
		platform.ViewersChanged += () => ViewersChanged?.Invoke();
		// The lambda reads the hub's ViewersWanted at call time, so setting the property later
		// still reaches platforms added earlier.
		platform.ViewersWanted = () => ViewersWanted();
	}

	// A platform's viewer count changed.
	public event Action? ViewersChanged;

	/// <summary>
	/// Answers false until the host assigns its own check.
	/// </summary>
	public Func<bool> ViewersWanted { get; set; } = () => false;

	/// <summary>Every platform's status right now.</summary>
	public IReadOnlyList<PlatformStatus> Statuses()
	{
		var list = new List<PlatformStatus>();
		list.AddRange(_platforms.Select(p => p.Status));
		return list.AsReadOnly();
	}

	/// <summary>Raises an event into the room's feed, as if a platform had sent it.</summary>
	public void Raise(LiveEvent e) => EventReceived?.Invoke(e);

	// One deletion message may name one message or every message of a person: only those pass.
	private static bool Removes(LiveChatRemoval removal, LiveChatMessage m) => m.Platform == removal.Platform &&
		removal.Type switch { "delete" => m.Id == removal.MessageId, "timeout" => m.User.Id == removal.UserId, _ => true };

	/// <summary>Live pins, one per platform, ordered by platform id.</summary>
	public IReadOnlyList<LivePin> Pins()
	{
		// Ordinal ordering keeps the list the same under every culture.
		lock (_recentGate)
			return _pins.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Value).ToList().AsReadOnly();
	}

	public IReadOnlyList<LiveChatMessage> Recent()
	{
		// Copied to an array under the lock, so the caller can enumerate while new messages keep
		// arriving.
		lock (_recentGate) return Array.AsReadOnly(_recent.ToArray());
	}

	/// <summary>What a platform sent before we connected, sorted in with what's already here
	/// by time and capped to <see cref="RecentLimit"/>. The sort is stable, so
	/// same-millisecond lines keep their own order.</summary>
	private void RememberBacklog(IReadOnlyList<LiveChatMessage> backlog)
	{
		lock (_recentGate)
		{
			foreach (var m in backlog) _recent.AddLast(m);
			// OrderBy is stable, so ties on At keep list order, with held messages before the
			// backlog. Example: 40 held plus a backlog of 30 gives 70 messages, and only the 50
			// latest by At survive. Backlog lines older than all of those are dropped.
			var ordered = _recent.OrderBy(m => m.At).TakeLast(RecentLimit).ToList();
			_recent.Clear();
			foreach (var m in ordered) _recent.AddLast(m);
		}
	}

	/// <summary>What's been removed, with the removal that took it.
	/// Snapshotted: the caller's enumeration isn't taken under the lock.</summary>
	public IReadOnlyList<RemovedChat> Removed()
	{
		lock (_recentGate) return Array.AsReadOnly(_removed.ToArray());
	}

	/// <summary>Starts every linked platform.</summary>
	public void StartLinked()
	{
		foreach (var p in _platforms) p.Start();
	}

	public async Task StopAllAsync()
	{
		// Awaited one at a time, so each platform has finished stopping before the next one is
		// asked.
		foreach (var p in _platforms) await p.StopAsync();
	}
}
