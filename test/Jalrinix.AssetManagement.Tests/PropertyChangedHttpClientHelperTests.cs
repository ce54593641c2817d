/*
 * Tests `PropertyChangedHttpClientHelper.SendAsync` against a real `HttpListener` on a free
 * loopback port. Each case starts `ServeOnceAsync` before calling the helper and awaits it
 * afterwards. The listener captures the method, path, body and "X-Token" header of exactly one
 * request, which the assertions then check. The first test covers how GET and POST carry the
 * parameters, with placeholders filled in. The second covers how error answers become
 * `AbpRemoteCallException`.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Jalrinix.AssetManagement.HttpClients;
using Volo.Abp.Http.Client;

namespace Jalrinix.AssetManagement.Tests;

public class PropertyChangedHttpClientHelperTests : AssetManagementTestBase
{
    private record Received(string Method, string PathAndQuery, string Body, string? Token);

    // Answers one request on 127.0.0.1 with the given status, headers and body, and hands back what it received.
    private static async Task<Received> ServeOnceAsync(HttpListener listener, int status, string answer, bool abpErrorFormat = false)
    {
        // Waits until the helper's request arrives. This is why callers start this task before
        // sending and await it only after `SendAsync` returns.
        var context = await listener.GetContextAsync();
        using var reader = new StreamReader(context.Request.InputStream);
        var received = new Received(context.Request.HttpMethod, context.Request.Url!.PathAndQuery, await reader.ReadToEndAsync(), context.Request.Headers["X-Token"]);
        context.Response.StatusCode = status;
        if (abpErrorFormat) context.Response.Headers.Add("_AbpErrorFormat", "true");
        var bytes = Encoding.UTF8.GetBytes(answer);
        await context.Response.OutputStream.WriteAsync(bytes);
        // Closing the response sends it. Without the close, `SendAsync` would keep waiting for an
        // answer.
        context.Response.Close();
        return received;
    }

    private static HttpListener StartListener(out string url)
    {
        // Binding to port 0 makes the OS pick a free port. The port is read, and the socket is
        // stopped so that `HttpListener` can register that port as its own prefix.
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        url = $"http://127.0.0.1:{port}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        return listener;
    }

    [Fact]
    public async Task SendAsync_sends_get_as_query_and_post_as_json_with_placeholders_and_headers()
    {
        using var listener = StartListener(out var url);
        var helper = Get<PropertyChangedHttpClientHelper>();
        HttpClientOptions Options(string method) => new()
        {
            Url = url + "api/notify",
            Method = method,
            Parameters = new() { { "field", "{fieldName}" }, { "value", "{value}" }, { "source", "asset" } },
            Headers = new() { { "X-Token", "t-1" } }
        };

        var get = ServeOnceAsync(listener, 200, "ok");
        await helper.SendAsync(Options("GET"), "Color", "Red");
        var received = await get;
        Assert.Equal("GET", received.Method);
        // For GET, the parameters go into the query in the order they were added. "{fieldName}"
        // and "{value}" become the field name and value passed to `SendAsync`, and the literal
        // "asset" goes through unchanged.
        Assert.Equal("/api/notify?field=Color&value=Red&source=asset", received.PathAndQuery);
        Assert.Equal("t-1", received.Token);

        var post = ServeOnceAsync(listener, 200, "ok");
        // The method is given in lower case, yet the request arrives as POST. The same parameters
        // are then sent as a JSON body, and the URL has no query.
        await helper.SendAsync(Options("post"), "Color", "Red");
        received = await post;
        Assert.Equal("POST", received.Method);
        Assert.Equal("/api/notify", received.PathAndQuery);
        Assert.Equal("{\"field\":\"Color\",\"value\":\"Red\",\"source\":\"asset\"}", received.Body);
        Assert.Equal("t-1", received.Token);

        // Without a Url or parameters nothing is sent.
        await helper.SendAsync(new HttpClientOptions { Url = url, Parameters = new() }, "Color", "Red");
        await helper.SendAsync(new HttpClientOptions { Parameters = new() { { "a", "b" } } }, "Color", "Red");
    }

    [Fact]
    public async Task SendAsync_throws_remote_call_exception_for_a_failing_answer()
    {
        using var listener = StartListener(out var url);
        var helper = Get<PropertyChangedHttpClientHelper>();
        var options = new HttpClientOptions { Url = url, Parameters = new() { { "v", "{value}" } } };

        // The "_AbpErrorFormat" header makes the helper read the JSON body as an ABP error. The
        // code and message then come from the "error" object, and the status is kept as 400.
        var serve = ServeOnceAsync(listener, 400, "{\"error\":{\"code\":\"E1\",\"message\":\"数据无效\"}}", abpErrorFormat: true);
        var ex = await Assert.ThrowsAsync<AbpRemoteCallException>(() => helper.SendAsync(options, "f", "1"));
        await serve;
        Assert.Equal(400, ex.HttpStatusCode);
        Assert.Equal("数据无效", ex.Error.Message);
        Assert.Equal("E1", ex.Error.Code);

        // Without that header, the plain-text body of the 500 answer becomes the error message as
        // it is.
        serve = ServeOnceAsync(listener, 500, "服务器错误");
        ex = await Assert.ThrowsAsync<AbpRemoteCallException>(() => helper.SendAsync(options, "f", "1"));
        await serve;
        Assert.Equal(500, ex.HttpStatusCode);
        Assert.Equal("服务器错误", ex.Error.Message);
    }
}
