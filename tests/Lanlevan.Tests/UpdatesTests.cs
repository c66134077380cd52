/*
 * The release manifest's changelog block as the update card reads it: short and long text,
 * English and Russian, each a string or an array of lines; the same in the manifest the update
 * check reads. Then the update download from a loopback server on 127.0.0.1.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Lanlevan.Core.Logging;
using Lanlevan.Core.Updates;

namespace Lanlevan.Tests;

public sealed class UpdatesTests : IDisposable
{
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"lanlevan-tests-{Guid.NewGuid():N}.json");

    public void Dispose() => File.Delete(_file);

    [Fact]
    public void ChangelogFile_Read_takes_short_and_long_in_both_languages_from_a_string_or_lines()
    {
        File.WriteAllText(_file, """
            {
              // a hand-edited manifest
              "version": "1.4.0",
              "Short": { "EN": "Faster boot", "ru": ["Строка 1", "Строка 2"], },
              "long": { "en": ["a", "", "c"] },
            }
            """, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

        var changelog = ChangelogFile.Read(_file);

        Assert.Equal("Faster boot", changelog.Short!.En);
        Assert.Equal("Строка 1\nСтрока 2", changelog.Short.Ru);
        Assert.Equal("a\n\nc", changelog.Long!.En);
        Assert.Equal("", changelog.Long.Ru);
    }

    [Theory]
    [InlineData("{}")]
    [InlineData("{\"short\": \"not a block\", \"long\": null}")]
    public void ChangelogFile_Read_gives_null_for_an_absent_or_malformed_block(string json)
    {
        File.WriteAllText(_file, json);
        var changelog = ChangelogFile.Read(_file);
        Assert.Null(changelog.Short);
        Assert.Null(changelog.Long);
    }

    [Fact]
    public void The_manifest_of_the_update_check_takes_its_changelog_texts_as_a_string_or_lines()
    {
        var manifest = JsonSerializer.Deserialize("""
            { "version": "1.9.0", "changelog": { "short": { "en": "Faster boot", "ru": ["Строка 1", "Строка 2"] } } }
            """, UpdateManifestJson.Default.UpdateManifest)!;

        Assert.Equal("Faster boot", manifest.Changelog!.Short!.En);
        Assert.Equal("Строка 1\nСтрока 2", manifest.Changelog.Short.Ru);
    }

    [Fact]
    public async Task A_file_left_by_an_earlier_download_is_used_only_when_its_SHA256_matches()
    {
        var release = RandomNumberGenerator.GetBytes(4096);
        var name = $"lanlevan-tests-{Guid.NewGuid():N}.exe";
        var left = Path.Combine(Path.GetTempPath(), "Lanlevan-update", name);
        Directory.CreateDirectory(Path.GetDirectoryName(left)!);
        // A left file of the release's size but another SHA-256 (an older build): downloaded afresh.
        File.WriteAllBytes(left, RandomNumberGenerator.GetBytes(release.Length));
        using var server = Serve(out var url, async context =>
        {
            var range = RangeHeaderValue.Parse(context.Request.Headers["Range"]).Ranges.Single();
            long from = range.From ?? 0, to = Math.Min(range.To ?? long.MaxValue, release.Length - 1);
            if (from >= release.Length) context.Response.StatusCode = 416;
            else
            {
                context.Response.StatusCode = 206;
                context.Response.AddHeader("Content-Range", $"bytes {from}-{to}/{release.Length}");
                await context.Response.OutputStream.WriteAsync(release.AsMemory((int)from, (int)(to - from + 1)));
            }
        });
        try
        {
            var update = new AvailableUpdate("9.0.0",
                new ManifestFile { Name = name, Url = url + name, Sha256 = Convert.ToHexString(SHA256.HashData(release)) }, null, false);
            var path = await new UpdateService(new AppLog()).DownloadAsync(update, new Progress<DownloadProgress>(), CancellationToken.None);

            Assert.Equal(left, path);
            Assert.Equal(release, File.ReadAllBytes(left));
        }
        finally { File.Delete(left); }
    }

    [Fact]
    public async Task A_server_that_ignores_the_range_and_sends_no_length_gives_the_whole_file_once()
    {
        var release = RandomNumberGenerator.GetBytes(4096);
        var result = await DownloadFrom(async context =>
        {
            context.Response.SendChunked = true;
            await context.Response.OutputStream.WriteAsync(release);
        });

        Assert.True(result.Complete);
        Assert.Equal(release, File.ReadAllBytes(_file));
    }

    [Fact]
    public async Task A_piece_whose_full_length_is_not_known_yet_does_not_end_the_download()
    {
        // Longer than the first piece; the server knows the whole length only after that piece.
        var release = RandomNumberGenerator.GetBytes(600 * 1024);
        var result = await DownloadFrom(async context =>
        {
            var range = RangeHeaderValue.Parse(context.Request.Headers["Range"]).Ranges.Single();
            long from = range.From ?? 0, to = Math.Min(range.To ?? long.MaxValue, release.Length - 1);
            context.Response.StatusCode = 206;
            context.Response.AddHeader("Content-Range", $"bytes {from}-{to}/{(from == 0 ? "*" : release.Length)}");
            context.Response.ContentLength64 = to - from + 1;
            await context.Response.OutputStream.WriteAsync(release.AsMemory((int)from, (int)(to - from + 1)));
        });

        Assert.True(result.Complete);
        Assert.Equal(release, File.ReadAllBytes(_file));
    }

    /// <summary>A loopback server that answers every request through <paramref name="answer"/>.</summary>
    private static HttpListener Serve(out string url, Func<HttpListenerContext, Task> answer)
    {
        var server = new HttpListener();
        url = $"http://127.0.0.1:{Loopback.FreePort()}/";
        server.Prefixes.Add(url);
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                await answer(context);
                context.Response.Close();
            }
        });
        return server;
    }

    /// <summary>Downloads into _file from a loopback server that answers every request through
    /// <paramref name="answer"/>; a download still running after ten seconds is cancelled.</summary>
    private async Task<PieceDownloadResult> DownloadFrom(Func<HttpListenerContext, Task> answer)
    {
        using var server = Serve(out var url, answer);
        using var http = new HttpClient();
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        return await new PieceDownloader(() => http, () => { }).DownloadAsync(url, _file, ct: limit.Token);
    }
}
