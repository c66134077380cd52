/*
 * Downloads one file to a destination path through a series of HTTP range requests, appending each
 * answered piece to what is already on disk. DownloadAsync runs the loop and adapts the piece
 * size, while FetchPieceAsync sends a single request, writes whatever arrives and reports the
 * total length the server gave. The length of the file on disk is the only shared state. Each
 * request starts where the file ends, so an interrupted piece is resumed rather than retried
 * whole. Growth of the piece size is capped by a learned ceiling, and repeated empty or failed
 * pieces end the loop.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;


using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Lanlevan.Core.Updates;

/// <summary>
/// How much of a file is on disk after a download, against the length the server reported.
/// </summary>
public readonly record struct PieceDownloadResult(long Received, long Total)
{
	/// <summary>
	/// False while the total is still zero, so a download whose length is not yet known never
	/// counts as complete.
	/// </summary>
	public bool Complete
		=> Total > 0 && Received >= Total;
}

/// <summary>
/// client is called once for every piece rather than once overall, and dropConnections runs after
/// each empty or failed piece, before the next request.
/// </summary>
public sealed class PieceDownloader(
	Func<HttpClient> client,
	Action dropConnections,
	Action<string>? info = null,
	Action<string>? warn = null)
{
	private const long FirstPiece = 512 * 1024;             // nothing decided about the link yet
	private const long SmallestPiece = 64 * 1024;           // asking for less costs more than it answers
	private const long LargestPiece = 8 * 1024 * 1024;
	private const int GiveUpAfter = 8;                      // in a row, with nothing kept — not "overall"

	/// <summary>
	/// How long a piece may stay silent before it is counted as the attempt that failed.
	/// </summary>
	private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(15);

	public async Task<PieceDownloadResult> DownloadAsync(
		string url, string destination, IProgress<DownloadProgress>? progress = null, bool resume = false, CancellationToken ct = default)
	{
		// Without resume, an earlier partial file is removed so the first range starts at byte
		// zero; with resume, the existing length becomes the first range start.
		if (!resume)
			File.Delete(destination);

		var total = 0L;
		var piece = FirstPiece;
		var failures = 0;
		var settled = false;             // reported once, the first time a piece comes back empty
		// The ceiling learned from a piece that was not answered. Without it the piece size
		// would climb back to 8 MB after every success.
		var ceiling = LargestPiece;

		// A piece cut short by a reset or a timeout is not a failure on its own — the next
		// request asks for exactly the bytes that were lost, and the next after that builds
		// on whatever landed. Failures are what happen when nothing at all comes back.
		// The cap is on consecutive empty pieces and nothing else.

		while (total == 0 || Size(destination) < total)
		{
			ct.ThrowIfCancellationRequested();

			// Recorded so the catch can tell whether a failed piece still kept some bytes.
			var before = Size(destination);
			var slowly = false;
			try
			{
				var result = await FetchPieceAsync(url, destination, before, piece, total, progress, ct);
				total = result.Total;
				if (result.Received > 0)
				{
					failures = 0;                                     // this link still carries responses
					// Doubles the piece, bounded by half the learned ceiling: with the ceiling
					// still at 8 MB the sizes run 512 KB, 1 MB, 2 MB, 4 MB and then stay at 4 MB;
					// after an empty 1 MB piece the ceiling becomes 1 MB, the next request is 256
					// KB, and growth stops at 512 KB.
					piece = Math.Min(Math.Min(piece * 2, LargestPiece), Math.Max(ceiling / 2, SmallestPiece));
					continue;
				}
				// The request was answered and nothing came back — a link that will not
				// carry a large response has been shown.
				failures++;
				ceiling = Math.Min(ceiling, piece);
				// A quarter of the failed size, never below 64 KB: 1 MB drops to 256 KB, and 128
				// KB drops to 64 KB.
				piece = Math.Max(piece / 4, SmallestPiece);
				dropConnections();                                    // a stuck connection lingers
				if (!settled)
				{
					settled = true;
					warn?.Invoke($"This connection will not carry a large response; " +
								 $"asking for {piece / 1024} KB at a time instead.");
				}
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested)
			{
				// Cancellation by the caller propagates unchanged instead of counting as a failed
				// piece; a stall timeout arrives as IOException and falls through to the next
				// catch.
				throw;
			}
			catch (Exception ex)
			{
				if (Size(destination) > before)
					failures = 0;                                     // the limit is how often we fail, not total size
				else
					failures++;
				// A piece the link cannot answer in time teaches the same ceiling as one it
				// returned empty.
				ceiling = Math.Min(ceiling, piece);
				piece = Math.Max(piece / 4, SmallestPiece);
				slowly = true;
				dropConnections();
				warn?.Invoke($"Interrupted at {Size(destination) / (double)(1024 * 1024):0.0} MB ({ex.Message}); " +
							 $"asking for {piece / 1024} KB at a time.");
			}

			// Eight consecutive fruitless pieces end the loop, and the returned result then shows
			// an incomplete download rather than throwing.
			if (failures >= GiveUpAfter)
				break;                                            // repeated nothings: stop being asked

			// Back off for a moment after an interruption.
			if (slowly)
				await Task.Delay(TimeSpan.FromSeconds(2), ct);
		}

		// Reports the length actually on disk, which callers compare with the total through
		// Complete.
		return new PieceDownloadResult(Size(destination), total);
	}

	private static long Size(string path)
		=> File.Exists(path) ? new FileInfo(path).Length : 0;

	private readonly record struct Piece(long Total, long Received);

	/// <summary>
	/// Asks for one piece and stores whatever arrives — an answer may come back full length,
	/// shorter than asked, or as the whole file when the range was ignored.
	/// </summary>
	private async Task<Piece> FetchPieceAsync(
		string url, string destination, long from, long size,
		long knownTotal, IProgress<DownloadProgress>? progress, CancellationToken ct)
	{
		using var request = DownloadClient.Request(HttpMethod.Get, url);
		// The range end is inclusive, so a 512 KB piece starting at 0 asks for bytes 0-524287.
		request.Headers.Range = new RangeHeaderValue(from, from + size - 1);

		using var response = await client().SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
			
		response.EnsureSuccessStatusCode();

		// A 200 means the host ignored the range and sent the whole file, which cannot be
		// appended after the bytes already held, so it is written from the start.
		if (response.StatusCode != HttpStatusCode.PartialContent && from > 0)
		{
			info?.Invoke("The server ignored the range, so the download is starting again.");
			from = 0;
		}

		// Prefers the full length from Content-Range; without a Content-Range, a body length is added
		// to the start offset; failing those, the previously known total is kept.
		var total = response.Content.Headers.ContentRange is { } range
			? range.Length ?? knownTotal
			: (response.Content.Headers.ContentLength is { } whole ? from + whole : knownTotal);

		// Logged only once, on the first piece of a fresh download.
		if (from == 0 && knownTotal == 0)
			info?.Invoke($"Downloading {total / (double)(1024 * 1024):0.0} MB over HTTP/{response.Version}, " +
						 $"{size / 1024} KB at a time.");

		await using Stream source = await response.Content.ReadAsStreamAsync(ct);
		// Append continues after the bytes already held, while Create truncates, which is what a
		// restart from zero needs.
		await using FileStream file = new(destination, from > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);
		var buffer = new byte[81920];
		var received = 0L;
		var lastReport = from;

		while (true)
		{
			// A fresh linked source for each read makes the 15-second limit apply to each silence
			// rather than to the whole piece, and the caller's token still cancels it.
			using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
			stall.CancelAfter(StallTimeout);
			int count;
			try
			{
				count = await source.ReadAsync(buffer, stall.Token);
			}
			catch (OperationCanceledException) when (!ct.IsCancellationRequested)
			{
				// Turning the stall into IOException lets DownloadAsync treat it like a reset:
				// bytes already written are kept and the next piece resumes after them.
				throw new IOException($"nothing received for {StallTimeout.TotalSeconds:0} seconds");
			}

			if (count == 0)
				break;

			await file.WriteAsync(buffer.AsMemory(0, count), ct);
			received += count;
			// Throttles progress to roughly one report per 256 KB, plus one at the moment the
			// known total is reached.
			if (from + received - lastReport >= 256 * 1024 || from + received == total)
			{
				lastReport = from + received;
				progress?.Report(new DownloadProgress(from + received, total));
			}
		}

		// One last report, in case the throttle held back the final count.
		progress?.Report(new DownloadProgress(from + received, total));
		// received counts only this piece's bytes, so zero means the server answered with an empty
		// body.
		return new Piece(total == 0 && response.StatusCode != HttpStatusCode.PartialContent ? from + received : total, received);
	}
}
