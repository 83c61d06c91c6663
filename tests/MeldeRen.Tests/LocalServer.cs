using System.Net;
using System.Net.Sockets;

namespace MeldeRen.Tests;

/// <summary>Servidor HTTP de prueba en 127.0.0.1 que sirve bytes con o sin rangos.</summary>
sealed class LocalServer : IDisposable
{
    readonly HttpListener _listener = new();
    readonly Func<LocalServer, HttpListenerContext, Task> _handler;
    public string Root { get; }
    /// <summary>
    /// The counters are public fields, not properties, so Interlocked and Volatile can take them by
    /// ref.
    /// </summary>
    public long BytesServed;
    public int Requests;
    public int Concurrent, MaxConcurrent;

    public LocalServer(Func<LocalServer, HttpListenerContext, Task> handler)
    {
        // Binding port 0 lets the OS choose a free port. The probe is stopped right away so that
        // HttpListener can use the port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Root = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Root);
        _listener.Start();
        _handler = handler;
        _ = Task.Run(LoopAsync);
    }

    public Uri Url(string path) => new(Root + path);

    async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once Dispose stops the listener; that ends the loop.
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(async () =>
            {
                Interlocked.Increment(ref Requests);
                int now = Interlocked.Increment(ref Concurrent);
                // The lock makes the read-compare-write of MaxConcurrent atomic across handlers.
                lock (this) MaxConcurrent = Math.Max(MaxConcurrent, now);
                try { await _handler(this, ctx); }
                catch (Exception) { }
                finally
                {
                    Interlocked.Decrement(ref Concurrent);
                    // The response is always closed, so a handler that only sets a status code,
                    // such as 404, 403 or 429, still sends it.
                    try { ctx.Response.Close(); } catch (Exception) { }
                }
            });
        }
    }

    /// <summary>Sirve <paramref name="data"/>, con rangos y ETag si <paramref name="ranges"/>.</summary>
    public async Task Serve(HttpListenerContext ctx, byte[] data, bool ranges = true, int chunk = 64 * 1024, int delayMs = 0,
        string? contentType = null)
    {
        var res = ctx.Response;
        if (contentType is not null) res.ContentType = contentType;
        long from = 0, to = data.Length - 1;
        var range = ctx.Request.Headers["Range"];
        if (ranges)
        {
            res.Headers["Accept-Ranges"] = "bytes";
            res.Headers["ETag"] = "\"v1\"";
        }
        if (ranges && range is not null && range.StartsWith("bytes="))
        {
            var parts = range[6..].Split('-');
            // An open range like "bytes=500-" leaves 'to' at the last byte, and an end past the
            // data is clamped. With 600 KiB of data, "bytes=0-1048575" gives to = 614399.
            from = long.Parse(parts[0]);
            if (parts[1].Length > 0) to = Math.Min(to, long.Parse(parts[1]));
            res.StatusCode = 206;
            res.Headers["Content-Range"] = $"bytes {from}-{to}/{data.Length}";
        }
        res.ContentLength64 = to - from + 1;
        for (long i = from; i <= to; i += chunk)
        {
            int n = (int)Math.Min(chunk, to - i + 1);
            // The length cast to int limits this server to arrays under 2 GiB, which covers every
            // test.
            await res.OutputStream.WriteAsync(data.AsMemory((int)i, n));
            Interlocked.Add(ref BytesServed, n);
            if (delayMs > 0) await Task.Delay(delayMs);
        }
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch (Exception) { }
    }
}
