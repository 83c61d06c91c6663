using System.Text.Json;
using System.Text.Json.Serialization;
using MeldeRen.Core.Download;
using MeldeRen.Core.Media;

namespace MeldeRen.Core.Ipc;

/// <summary>
/// El único formato de mensaje entre navegador, host y app: JSON con nombres camelCase.
/// </summary>
public sealed class IpcMessage
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public string Type { get; set; } = "";
    public bool Ok { get; set; }
    public string? Version { get; set; }
    public string? Error { get; set; }
    public string? Browser { get; set; }
    public CaptureConfig? Capture { get; set; }

    // Una descarga («download», o cada elemento de «downloadMany»).
    public bool? Captured { get; set; }
    public string? Url { get; set; }
    public string? FileName { get; set; }
    public string? Referrer { get; set; }
    public Dictionary<string, string>? Headers { get; set; }
    public List<CookieEntry>? Cookies { get; set; }
    /// <summary>"video", "hls", "media" o "assembled"; sin valor, un archivo común.</summary>
    public string? Kind { get; set; }
    public string? Format { get; set; }
    public long? Size { get; set; }
    public bool? UseBrowser { get; set; }
    public List<IpcMessage>? Items { get; set; }

    // Lo que baja el navegador por cuenta de la app.
    public List<BrowserJob>? Jobs { get; set; }
    public string? JobId { get; set; }
    /// <summary>Los bytes de la parte, en base64.</summary>
    public string? Data { get; set; }

    public static IpcMessage? FromJson(string json) => JsonSerializer.Deserialize<IpcMessage>(json, Json);

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static IpcMessage Failure(string error) => new() { Type = "result", Ok = false, Error = error };

    public static IpcMessage Success() => new() { Type = "result", Ok = true };

    /// <summary>El pedido que describe el navegador, a la carpeta de descargas.</summary>
    public DownloadRequest ToRequest(string defaultFolder) => new()
    {
        Url = new Uri(Url ?? throw new InvalidDataException("El mensaje no trae la dirección.")),
        FileName = string.IsNullOrWhiteSpace(FileName) ? null : FileName,
        Referrer = Referrer,
        Headers = Headers,
        Cookies = Cookies,
        Kind = Kind switch
        {
            "video" => DownloadKind.Video,
            "hls" => DownloadKind.Hls,
            "media" => DownloadKind.Media,
            "assembled" => DownloadKind.Assembled,
            _ => DownloadKind.Http,
        },
        Format = Format,
        KnownSize = Size,
        UseBrowser = UseBrowser == true,
        FromBrowser = true,
        Directory = defaultFolder,
    };
}

/// <summary>Una parte que el navegador baja para la app: toda la dirección o un tramo de bytes.</summary>
public sealed class BrowserJob
{
    public string Id { get; set; } = "";
    public string Url { get; set; } = "";
    public Dictionary<string, string>? Headers { get; set; }
    public long? Offset { get; set; }
    public long? Length { get; set; }
}

/// <summary>Lo que la extensión necesita saber de la captura, y lo que puede cambiar.</summary>
public sealed class CaptureConfig
{
    public bool? Enabled { get; set; }
    public Dictionary<string, bool>? Types { get; set; }
    public string? OtherExtensions { get; set; }
    public List<string>? ExcludedHosts { get; set; }
    public string? BypassKey { get; set; }
    public string? Overlay { get; set; }
    public bool? DetectMedia { get; set; }
    public bool? Hls { get; set; }
    public bool? Notify { get; set; }
    public bool? UseYtDlp { get; set; }
    public string Theme { get; set; } = "";
    public string Accent { get; set; } = "";
    public string Language { get; set; } = "";
}
