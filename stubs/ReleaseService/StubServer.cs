// Stand-in for the maker's release service (and, on the same port, the account service): serves a
// release folder over HTTP on 127.0.0.1, with byte ranges.
using System.Net;
using System.Net.Sockets;

namespace Zalrato.Stubs;

public sealed class StubServer : IDisposable
{
    readonly HttpListener _listener = new();
    readonly string _root;
    readonly AccountService? _accounts;

    /// <summary>Base address, e.g. http://127.0.0.1:5123/</summary>
    public string Url { get; }

    /// <param name="port">0 = a free port.</param>
    public StubServer(string root, string? accountsFile = null, int port = 0)
    {
        _root = Path.GetFullPath(root);
        if (accountsFile != null) _accounts = new AccountService(accountsFile);
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(Loop);
    }

    async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(async () =>
            {
                try
                {
                    var path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
                    if (_accounts != null && (path.StartsWith("/api/konto/") || path.StartsWith("/konto/")))
                        await _accounts.Handle(ctx, path);
                    else
                        await ServeFile(ctx, path);
                }
                catch (Exception) { ctx.Response.StatusCode = 500; }
                try { ctx.Response.Close(); } catch (Exception) { }
            });
        }
    }

    async Task ServeFile(HttpListenerContext ctx, string path)
    {
        string file = Path.GetFullPath(Path.Combine(_root, path.TrimStart('/')));
        if (!file.StartsWith(_root + Path.DirectorySeparatorChar) || !File.Exists(file))
        {
            ctx.Response.StatusCode = 404;
            return;
        }
        using var fs = File.OpenRead(file);
        long from = 0;
        // Only the form the launcher sends: "bytes=N-".
        if (ctx.Request.Headers["Range"] is { } range && range.StartsWith("bytes=") && range.EndsWith("-")
            && long.TryParse(range.Substring(6, range.Length - 7), out from) && from < fs.Length)
        {
            ctx.Response.StatusCode = 206;
            ctx.Response.AddHeader("Content-Range", $"bytes {from}-{fs.Length - 1}/{fs.Length}");
            fs.Position = from;
        }
        else from = 0;
        ctx.Response.ContentLength64 = fs.Length - from;
        await fs.CopyToAsync(ctx.Response.OutputStream);
    }

    public void Dispose() => _listener.Close();
}
