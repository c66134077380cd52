/*
 * Supplies release-download plumbing: Create builds a client whose defaults ask for HTTP/2 and
 * accept lower versions, Request applies the same policy to single messages, and DownloadProgress
 * pairs Read with Total.
 */
using System;
using System.Net;
using System.Net.Http;

namespace Lanlevan.Core.Updates;

/// <summary>Builds the HTTP client used for release downloads.</summary>
public static class DownloadClient
{
    /// <summary>A request asking for HTTP/2 as a preference, falling back to a
    /// lower version when the server does not offer it.</summary>
    public static HttpRequestMessage Request(HttpMethod method, string url) =>
        new(method, url)
        {
            Version = HttpVersion.Version20,
            VersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
        };

    public static HttpClient Create()
    {
        // Requests running past ten minutes are cancelled.
        var client = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(10),
            DefaultRequestVersion = HttpVersion.Version20,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Lanlevan/1.8.0 (+https://app.example)");
        client.DefaultRequestHeaders.Accept.ParseAdd("*/*");
        client.DefaultRequestHeaders.AcceptLanguage.ParseAdd("en;q=0.9, *;q=0.5");
        return client;
    }
}

public sealed record DownloadProgress(long Read, long Total)
{
    /// <summary>
    /// A Total of zero or less gives 0 instead of dividing; Read 512 of Total 2048 gives 0.25.
    /// </summary>
    public double Fraction => Total > 0 ? (double)Read / Total : 0;
}
