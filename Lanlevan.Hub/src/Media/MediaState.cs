/*
 * Positional records hold the media data; record equality compares the Sessions and Colors lists
 * by reference, so separately built lists with equal contents still compare unequal.
 */
using System;
using System.Collections.Generic;
namespace Lanlevan.Hub.Media
{
    public sealed record MediaTrack(
        string Id, string App, string Source, string Title,
        string Artist, string Album, string Status, bool Playing,
        long PositionMs, long DurationMs, long PositionAt, string Artwork,
        IReadOnlyList<string> Colors);

    public sealed record MediaState(string? Current, IReadOnlyList<MediaTrack> Sessions)
    {
        /// <summary>
        /// One shared instance with a null Current and a reused empty array, so callers can return
        /// it without allocating.
        /// </summary>
        public static readonly MediaState Empty = new(null, Array.Empty<MediaTrack>());
    }
}
