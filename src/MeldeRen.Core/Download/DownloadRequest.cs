using MeldeRen.Core.Media;

namespace MeldeRen.Core.Download;

/// <summary>Lo que se pide bajar: la dirección, a dónde y con qué datos de la página.</summary>
public sealed record DownloadRequest
{
    public required Uri Url { get; init; }
    public string? Directory { get; init; }
    /// <summary>Null: el nombre lo da el servidor o la dirección.</summary>
    public string? FileName { get; init; }
    public Dictionary<string, string>? Headers { get; init; }
    public DownloadKind Kind { get; init; }
    /// <summary>Calidad pedida para video: "1080", "720", "best" o "audio".</summary>
    public string? Format { get; init; }
    public long? KnownSize { get; init; }
    public string? Category { get; init; }
    public string? Referrer { get; init; }
    public bool FromBrowser { get; init; }
    /// <summary>El servidor solo atiende al navegador: las partes las baja la pestaña.</summary>
    public bool UseBrowser { get; init; }
    public IReadOnlyList<CookieEntry>? Cookies { get; init; }
}

/// <summary>Qué clase de descarga es; cada versión le puso su nombre a algunas.</summary>
public enum DownloadKind
{
    Http,
    /// <summary>Video de un sitio, por yt-dlp.</summary>
    Video,
    /// <summary>Lista de reproducción HLS (.m3u8).</summary>
    Hls,
    /// <summary>Archivo de medios que la página reproduce.</summary>
    Media,
    /// <summary>Archivo que arma la página (blob:), copiado desde la pestaña.</summary>
    Assembled,
    YouTubeVideo = Video,
    VideoList = Hls,
    TabCapture = Assembled,
}

public enum DownloadStatus
{
    Queued,
    Connecting,
    Downloading,
    Paused,
    Merging,
    Completed,
    Error,
    Canceled,
    Refused,
    Expired,
    Pending = Queued,
    Done = Completed,
    Failed = Error,
}

/// <summary>Un tramo del archivo y cuánto de él ya está escrito.</summary>
/// <remarks>Length -1: el servidor no dijo el tamaño, el tramo sigue hasta el final.</remarks>
public sealed record SegmentState(long Start, long Length, long Done);

/// <summary>Un fallo de la descarga con su mensaje ya explicado.</summary>
public class DownloadException(string message, string? code = null, Exception? inner = null)
    : Exception(message, inner)
{
    public string? Code { get; } = code;
}

/// <summary>El servidor pide ir más despacio (429/503).</summary>
public sealed class ThrottledException(string message) : Exception(message);
