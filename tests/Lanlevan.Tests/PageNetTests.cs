/*
 * A widget page's fetch reaches only the hosts its manifest declares, redirects included: here
 * "localhost" is declared and 127.0.0.1, the same loopback listener, is not.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Lanlevan.Core.Logging;
using Lanlevan.Hub.Widget;

namespace Lanlevan.Tests;

/// <summary>
/// xUnit builds a new instance for each test case, so every case gets its own listener on a fresh
/// free port, started here and closed in Dispose.
/// </summary>
public sealed class PageNetTests : IDisposable
{
    private readonly HttpListener _site = new();
    private readonly int _port;

    public PageNetTests()
    {
        _port = Loopback.FreePort();
        _site.Prefixes.Add($"http://localhost:{_port}/");
        _site.Prefixes.Add($"http://127.0.0.1:{_port}/");
        _site.Start();
        _ = Task.Run(async () =>
        {
            while (_site.IsListening)
            {
                var context = await _site.GetContextAsync();
                if (context.Request.Url!.AbsolutePath == "/away")
                {
                    context.Response.Redirect($"http://127.0.0.1:{_port}/hello");
                }
                else
                {
                    var body = Encoding.UTF8.GetBytes("hi " + context.Request.HttpMethod);
                    context.Response.ContentType = "text/plain; charset=utf-8";
                    context.Response.OutputStream.Write(body);
                }
                context.Response.Close();
            }
        });
    }

    /// <summary>
    /// Closing the listener turns IsListening false, which ends the serving loop's while condition.
    /// </summary>
    public void Dispose() => _site.Close();

    [Theory]
    [InlineData("http://localhost:{0}/hello", "hi GET")]
    [InlineData("http://127.0.0.1:{0}/hello", "not-allowed")]
    [InlineData("http://localhost:{0}/away", "not-allowed")]
    public async Task A_fetch_reaches_only_declared_hosts_redirects_included(string url, string answer)
    {
        // The fetch arguments are built as a JSON element with a url and a method, filling the
        // port into each case's URL template.
        var args = JsonSerializer.SerializeToElement(new { url = string.Format(url, _port), method = "GET" });
        // Either outcome is accepted. A returned reply must carry the expected text and status
        // 200. A thrown UnauthorizedAccessException must have a message starting with the expected
        // answer, which for the two refused cases is "not-allowed".
        try
        {
            // The only declared host passed in is "localhost". The reply is serialized back to
            // JSON so its "text" and "status" properties can be read whatever its declared type
            // is.
            var reply = JsonSerializer.SerializeToElement(await new PageNet(new AppLog()).FetchAsync(args, ["localhost"], CancellationToken.None));
            Assert.Equal(answer, reply.GetProperty("text").GetString());
            Assert.Equal(200, reply.GetProperty("status").GetInt32());
        }
        catch (UnauthorizedAccessException e)
        {
            Assert.StartsWith(answer, e.Message);
        }
    }
}
