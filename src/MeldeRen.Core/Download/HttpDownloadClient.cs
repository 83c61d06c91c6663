/*
 * Sends the app's download requests through one HttpClient built from NetworkSettings. ProbeAsync
 * asks SendAsync for the first byte only, then reads size, file name and range support from the
 * response headers. GetBytesAsync uses the same SendAsync path to read a whole body. Configure can
 * swap the client at any time: later calls use the new one, and the previous one is disposed ten
 * minutes later by a background continuation. SendAsync turns every non-success status into an
 * exception, so callers only ever hold successful responses.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Authentication;
using MeldeRen.Core.Localization;

namespace MeldeRen.Core.Download;

/// <summary>Lo que el servidor dice de un archivo antes de bajarlo.</summary>
public sealed record ProbeResult(
    Uri Url, long? Length, string? FileName, bool SupportsRanges,
    string? ETag, DateTimeOffset? LastModified, string? ContentType);

/// <summary>El cliente HTTP de las descargas, con los ajustes de red de la app.</summary>
public sealed class HttpDownloadClient : IDisposable
{
    /// <summary>
    /// Not readonly because Configure replaces it. SendAsync reads it once per request, so each
    /// request stays on the client it started with.
    /// </summary>
    HttpClient _http;

    public HttpDownloadClient() => _http = Build(new NetworkSettings());

    public void Configure(NetworkSettings settings)
    {
        var old = _http;
        _http = Build(settings);
        // Las transferencias en curso siguen con el cliente viejo hasta terminar.
        _ = Task.Delay(TimeSpan.FromMinutes(10)).ContinueWith(_ => old.Dispose());
    }

    static HttpClient Build(NetworkSettings s)
    {
        // An empty host in manual mode falls through to the system default proxy instead of
        // failing.
        IWebProxy? proxy = s.ProxyMode switch
        {
            "none" => null,
            "manual" when s.ProxyHost.Length > 0 => new WebProxy(s.ProxyHost, s.ProxyPort),
            _ => HttpClient.DefaultProxy,
        };
        // SslProtocols.None lets the operating system choose the protocols.
        var protocols = s.Tls12OrLater ? SslProtocols.Tls12 | SslProtocols.Tls13 : SslProtocols.None;
        HttpMessageHandler handler;
        if (s.WindowsHttp && OperatingSystem.IsWindows())
        {
            // WinHttp takes the proxy as a policy. With no proxy it uses none; in manual mode it
            // uses the proxy chosen above, which is the default proxy when the host was empty;
            // otherwise it uses the system's WinInet settings.
            handler = new WinHttpHandler
            {
                WindowsProxyUsePolicy = proxy is null ? WindowsProxyUsePolicy.DoNotUseProxy
                    : s.ProxyMode == "manual" ? WindowsProxyUsePolicy.UseCustomProxy : WindowsProxyUsePolicy.UseWinInetProxy,
                Proxy = s.ProxyMode == "manual" ? proxy : null,
                SslProtocols = protocols,
                AutomaticRedirection = true,
                CookieUsePolicy = CookieUsePolicy.IgnoreCookies,
            };
        }
        else
        {
            // Decompression is off so the received bytes, Content-Length and byte ranges all refer
            // to the same encoded body. Cookies are off so the only Cookie header sent is the one
            // SendAsync builds.
            handler = new SocketsHttpHandler
            {
                UseProxy = proxy is not null,
                Proxy = proxy,
                AllowAutoRedirect = true,
                UseCookies = false,
                AutomaticDecompression = DecompressionMethods.None,
                ConnectTimeout = TimeSpan.FromSeconds(30),
                SslOptions = { EnabledSslProtocols = protocols },
            };
        }
        // There is no overall timeout, so a large transfer is stopped only by the
        // CancellationToken given to SendAsync.
        var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("MeldeRen/1.0");
        return http;
    }

    /// <summary>Pide el primer byte: así se sabe el largo, el nombre y si acepta rangos.</summary>
    public async Task<ProbeResult> ProbeAsync(DownloadRequest request, CancellationToken ct) =>
        await ProbeAsync(request, request.Url, ct);

    internal async Task<ProbeResult> ProbeAsync(DownloadRequest request, Uri url, CancellationToken ct)
    {
        using var resp = await SendAsync(request, url, 0, 0, null, ct);
        var content = resp.Content.Headers;
        // A 0–0 range answered with 206 means ranges work, and the total comes from Content-Range:
        // "bytes 0-0/1048576" gives 1048576. A plain 200 means the range was ignored, and
        // Content-Length is the size.
        bool ranges = resp.StatusCode == HttpStatusCode.PartialContent;
        long? length = ranges ? content.ContentRange?.Length : content.ContentLength;
        // After redirects the request URI is the final address, and it becomes the probe's Url.
        var final = resp.RequestMessage?.RequestUri ?? url;
        var name = content.ContentDisposition?.FileNameStar ?? content.ContentDisposition?.FileName;
        // Sin Content-Disposition (casi todo enlace directo), el nombre de la dirección final.
        name = string.IsNullOrWhiteSpace(name) ? FileNames.FromUrl(final) : FileNames.Sanitize(name.Trim('"', ' '));
        return new ProbeResult(final, length, name, ranges,
            resp.Headers.ETag?.ToString(), content.LastModified, content.ContentType?.MediaType);
    }

    /// <summary>
    /// Pide el recurso (o el tramo <paramref name="from"/>–<paramref name="to"/>) con las cabeceras,
    /// el referente y las cookies del pedido. Un error HTTP sale como excepción.
    /// </summary>
    public async Task<HttpResponseMessage> SendAsync(DownloadRequest request, Uri url, long? from, long? to,
        string? ifRange, CancellationToken ct)
    {
        var msg = new HttpRequestMessage(HttpMethod.Get, url);
        foreach (var (k, v) in request.Headers ?? [])
            msg.Headers.TryAddWithoutValidation(k, v);
        if (Uri.TryCreate(request.Referrer, UriKind.Absolute, out var referrer)) msg.Headers.Referrer = referrer;
        if (request.Cookies is { Count: > 0 } cookies)
            msg.Headers.TryAddWithoutValidation("Cookie", string.Join("; ", cookies.Select(c => $"{c.Name}={c.Value}")));
        // A null to gives an open-ended range, bytes=from-.
        if (from is not null) msg.Headers.Range = new RangeHeaderValue(from, to);
        if (ifRange is not null)
        {
            // An If-Range value that parses as a date is sent as a date; anything else must parse
            // as an ETag.
            if (DateTimeOffset.TryParse(ifRange, out var date)) msg.Headers.IfRange = new RangeConditionHeaderValue(date);
            else msg.Headers.IfRange = new RangeConditionHeaderValue(EntityTagHeaderValue.Parse(ifRange));
        }
        // Returns as soon as the headers arrive. The caller owns the response and must dispose it
        // to free the connection.
        var resp = await _http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct);
        if (resp.IsSuccessStatusCode) return resp;
        resp.Dispose();
        if (resp.StatusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable)
            throw new ThrottledException(Tr.T("El servidor pide ir más despacio (HTTP {0}).", (int)resp.StatusCode));
        throw new HttpRequestException(resp.ReasonPhrase, null, resp.StatusCode);
    }

    /// <summary>Todo el recurso en memoria (listas y partes chicas de un video).</summary>
    public async Task<byte[]> GetBytesAsync(DownloadRequest request, Uri url, long? from, long? to, CancellationToken ct)
    {
        // A to without a from is dropped, so no range header is sent.
        using var resp = await SendAsync(request, url, from, from is null ? null : to, null, ct);
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    public void Dispose() => _http.Dispose();
}
