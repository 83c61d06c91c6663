/*
 * Adapts a download task into a grid row. The constructor sets neutral placeholders, and each call
 * to Refresh rereads the task's state and progress, rebuilds every displayed value and raises
 * PropertyChanged only for values that differ from the last call. Refresh has an order to keep:
 * the file name is set before the icon, because the icon's kind comes from that name. The percent
 * is likewise set before the status text, which reads it. Format turns bytes, speeds, durations
 * and timestamps into the short texts the row and the detail line show.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Media;
using MeldeRen.Core.Download;
using MeldeRen.Core.Localization;
using MeldeRen.Core.Queue;

namespace MeldeRen.App;

/// <summary>Viewmodel de una fila del listado de descargas.</summary>
public sealed class DownloadRow : INotifyPropertyChanged
{
    /// <summary>
    /// Backing fields for the bound properties; Refresh writes them only through Change, so
    /// bindings see one notification per real change.
    /// </summary>
    private string _fileName;
    private string _category;
    private string _size;
    private string _status;
    private string _speed;
    private string _eta;
    private string _folder;
    private string _url;
    private string _statusLabel;
    private string _detail;
    private string _pctLabel;
    private string _icon;
    private string _actionIcon;
    private string _actionTip;
    private string _sizeLong;
    private string _statusLong;
    private string _segLabel;
    private string _tags;
    private Brush _tileFg;
    private Brush _tileBg;
    private long _sizeBytes;
    private double _percent;
    private double _speedValue;
    private bool _showProgress;
    private bool _isFinished;
    private bool _fromBrowser;
    private DownloadStatus _state;
    private RowTone _tone;
    private DateTimeOffset _addedAt;

    public DownloadRow(DownloadTask task)
    {
        Task = task;
        // Computed once at construction: a row built three seconds or more after the task was
        // created never counts as new, even on its first refresh.
        IsNew = DateTimeOffset.Now - task.State.CreatedAt < TimeSpan.FromSeconds(3);
        _fileName = "";
        _category = "";
        _size = "";
        _status = "";
        _speed = "";
        _eta = "";
        _folder = "";
        _url = "";
        _statusLabel = "";
        _detail = "";
        _pctLabel = "";
        _icon = Icons.Description;
        _actionIcon = Icons.PlayArrow;
        _actionTip = "";
        _sizeLong = "";
        _statusLong = "";
        _segLabel = "";
        _tags = "";
        // A transparent background marks a row whose tile colors have never been computed, which
        // UpdateKind relies on.
        _tileFg = Brushes.Gray;
        _tileBg = Brushes.Transparent;
    }

    /// <summary>Tarea de la descarga.</summary>
    public DownloadTask Task { get; }

    /// <summary>Creada hace menos de tres segundos.</summary>
    public bool IsNew { get; }

    /// <summary>Tipo por extensión: glifo y color.</summary>
    public static (string Glyph, System.Windows.Media.Color Color) KindOf(string fileName)
    {
        // Null becomes an empty extension, which matches no entry; "Movie.MP4" yields "mp4" here.
        var ext = Path.GetExtension(fileName ?? "").TrimStart('.').ToLowerInvariant();
        // On no match FirstOrDefault returns the default tuple, whose null Glyph and Color select
        // the fallbacks on the next line.
        var k = Kinds.FirstOrDefault(k => k.Exts.Contains(ext));
        return (k.Glyph ?? Icons.Description, Services.ThemeManager.Hex(k.Color ?? "#9FB3C8"));
    }

    /// (extensiones, glifo, color)
    private static readonly (string[] Exts, string Glyph, string Color)[] Kinds =
    [
        ([ "mp4", "mkv", "webm", "avi", "mov", "m4v", "wmv", "flv", "mpg", "mpeg", "3gp", "ogv", "ts", "m3u8" ],
            Icons.Movie, "#FF7A59"),
        ([ "mp3", "m4a", "aac", "flac", "wav", "ogg", "opus", "wma", "weba" ],
            Icons.MusicNote, "#A78BFA"),
        ([ "zip", "rar", "7z", "tar", "gz", "tgz", "bz2", "xz", "zst", "iso", "img" ],
            Icons.FolderZip, "#F5B931"),
        ([ "pdf" ],
            Icons.PictureAsPdf, "#F05252"),
        ([ "png", "jpg", "jpeg", "gif", "webp", "bmp", "svg", "avif", "heic", "ico", "tif", "tiff" ],
            Icons.Image, "#2DD4BF"),
        ([ "exe", "msi", "msix", "msu", "apk", "dmg", "deb", "rpm", "appimage" ],
            Icons.Draft, "#9FB3C8"),
    ];

    /// <summary>
    /// Picks the tile glyph and colors from the current file name; it must run after _fileName is
    /// updated.
    /// </summary>
    private void UpdateKind(DownloadState state)
    {
        var ext = Path.GetExtension(_fileName).TrimStart('.').ToLowerInvariant();
        var k = Kinds.FirstOrDefault(k => k.Exts.Contains(ext));
        // HLS or video requests whose name has no known extension borrow the first entry, the
        // video glyph and color.
        if (k.Glyph == null && state.Request.Kind is DownloadKind.Hls or DownloadKind.Video)
            k = Kinds[0];
        // Skips rebuilding brushes when the glyph is unchanged and the brushes already exist; on
        // the first call the transparent background forces the build even if the glyph equals the
        // default.
        if (!Change(ref _icon, k.Glyph ?? Icons.Description, nameof(Icon)) && _tileBg != Brushes.Transparent) return;
        var c = Services.ThemeManager.Hex(k.Color ?? "#9FB3C8");
        _tileFg = Services.ThemeManager.Frozen(c);
        _tileBg = Services.ThemeManager.Tint(c, 0.16);
        Notify(nameof(TileFg));
        Notify(nameof(TileBg));
    }

    public string FileName => _fileName;
    public string Category => _category;
    public string Icon => _icon;
    public Brush TileFg => _tileFg;
    public Brush TileBg => _tileBg;
    public long SizeBytes => _sizeBytes;
    public string Size => _size;
    public DownloadStatus State => _state;
    public RowTone Tone => _tone;
    public string Status => _status;

    /// <summary>Estado legible de la fila, para ordenar por él.</summary>
    public string StatusLabel => _statusLabel;

    /// <summary>Detalle de segunda línea.</summary>
    public string Detail => _detail;
    /// <summary>0..100 para la barra de progreso.</summary>
    public double Percent => _percent;
    public string PctLabel => _pctLabel;

    public bool ShowProgress => _showProgress;
    public bool IsFinished => _isFinished;
    public bool FromBrowser => _fromBrowser;
    public string Speed => _speed;
    public double SpeedValue => _speedValue;
    public string Eta => _eta;
    public DateTimeOffset AddedAt => _addedAt;
    /// <summary>
    /// Formatted on every read rather than cached, so it follows AddedAt without its own
    /// notification.
    /// </summary>
    public string Added => _addedAt.LocalDateTime.ToString("dd/MM/yyyy HH:mm");
    public string Folder => _folder;
    public string Url => _url;

    public string ActionIcon => _actionIcon;

    public string ActionTip => _actionTip;
    public string SizeLong => _sizeLong;
    public string StatusLong => _statusLong;

    public string SegLabel => _segLabel;

    public string TagsText => _tags;
    /// <summary>
    /// Read live from the task state, unlike TagsText, and so raises no change notification of its
    /// own.
    /// </summary>
    public IReadOnlyList<string> Tags => Task.State.Tags;

    /// <summary>
    /// Arms are tried top to bottom. A downloading HLS task reports its parts before its kind. A
    /// paused task in a named queue shows the queue name rather than the bytes it holds. Anything
    /// unmatched shows the URL host.
    /// </summary>
    private string DetailText(DownloadProgress p, DownloadState state) => p.Status switch
    {
        DownloadStatus.Downloading when p.MediaSegmentsTotal > 0
            => Tr.T("parte {0} de {1}", p.MediaSegmentsDone, p.MediaSegmentsTotal),
        DownloadStatus.Downloading when state.Request.Kind == DownloadKind.Video
            => Tr.T("con yt-dlp"),
        DownloadStatus.Downloading when state.Request.Kind == DownloadKind.Media
            => Tr.T("desde el navegador"),
        DownloadStatus.Downloading
            => p.ActiveConnections == 1 ? Tr.T("1 segmento") : Tr.T("{0} segmentos", p.ActiveConnections),
        DownloadStatus.Done => Format.Ago(state.CompletedAt ?? state.CreatedAt),
        DownloadStatus.Failed or DownloadStatus.Refused => state.Error ?? "",
        DownloadStatus.Merging => Tr.T("uniendo las partes"),
        // El nombre de la cola: varias descargas coetáneas cada una en su cola
        // son indistinguibles si todas enseñan el host.
        DownloadStatus.Queued or DownloadStatus.Paused when QueueName(state) is { } queue => queue,
        DownloadStatus.Paused when p.Fraction is > 0
            => Tr.T("{0} descargados", Format.Bytes(p.DownloadedBytes)),
        _ => state.Request.Url.Host,
    };

    /// <summary>
    /// Paused tasks whose queue exists but is not running read as waiting rather than paused.
    /// QueueId is non-null there because QueueName returned a name. A null Error leaves only the
    /// "Error: " or "Rechazado: " prefix.
    /// </summary>
    private string StatusText(DownloadProgress p, DownloadState state) => p.Status switch
    {
        DownloadStatus.Downloading when p.MediaSegmentsTotal > 0
            => Tr.T("{0:0.0}% · parte {1} de {2}", _percent, p.MediaSegmentsDone, p.MediaSegmentsTotal),
        DownloadStatus.Downloading when p.TotalBytes is > 0 => $"{_percent:0.0}%",
        DownloadStatus.Downloading => Format.Bytes(p.DownloadedBytes),
        DownloadStatus.Done => Tr.T("Completo"),
        DownloadStatus.Paused when QueueName(state) is { } q && !App.Current.Queues.IsRunning(state.QueueId!.Value)
            => Tr.T("Esperando · {0}", q) + (p.Fraction is > 0 ? $" · {_percent:0.0}%" : ""),
        DownloadStatus.Paused => p.Fraction is > 0 ? Tr.T("En pausa · {0:0.0}%", _percent) : Tr.T("En pausa"),
        DownloadStatus.Merging => Tr.T("Uniendo las partes…"),
        DownloadStatus.Queued when QueueName(state) is { } q => Tr.T("En cola · {0}", q),
        DownloadStatus.Queued => Tr.T("En cola"),
        DownloadStatus.Connecting => Tr.T("Conectando…"),
        DownloadStatus.Refused => Tr.T("Rechazado: ") + state.Error,
        DownloadStatus.Failed => Tr.T("Error: ") + state.Error,
        _ => p.Status.ToString(),
    };

    /// <summary>Vuelve a leer la tarea; avisa solo de lo que cambió.</summary>
    public void Refresh()
    {
        // State and progress are read once, so every value below comes from the same snapshot.
        var state = Task.State;
        var p = Task.GetProgress();
        // Name fallback order: the actual file path, then the requested name, then one derived
        // from the URL, then the host.
        Change(ref _fileName, state.FilePath is { } path ? Path.GetFileName(path)
            : state.Request.FileName ?? FileNames.FromUrl(state.Request.Url) ?? state.Request.Url.Host, nameof(FileName));
        UpdateKind(state);
        Change(ref _category, state.Request.Category ?? "", nameof(Category));
        Change(ref _state, p.Status, nameof(State));
        // El porcentaje va antes que el texto del estado, que lo lee.
        Change(ref _percent, (p.Fraction ?? 0) * 100, nameof(Percent));
        Change(ref _pctLabel, p.Fraction is { } f ? $"{f * 100:0}%" : "", nameof(PctLabel));
        Change(ref _status, StatusText(p, state), nameof(Status));
        // Mirrors Status for sorting, so both change together.
        Change(ref _statusLabel, _status, nameof(StatusLabel));
        Change(ref _detail, DetailText(p, state), nameof(Detail));
        // An optional note is appended, as in "En pausa · note".
        Change(ref _statusLong, state.Note is { } note ? _status + " · " + note : _status, nameof(StatusLong));
        // Expired and Canceled count as errors. Every status not listed, such as Connecting or
        // Merging, counts as active.
        Change(ref _tone, p.Status switch
        {
            DownloadStatus.Done => RowTone.Done,
            DownloadStatus.Failed or DownloadStatus.Refused or DownloadStatus.Expired or DownloadStatus.Canceled => RowTone.Error,
            DownloadStatus.Paused => RowTone.Paused,
            DownloadStatus.Queued => RowTone.Waiting,
            _ => RowTone.Active,
        }, nameof(Tone));

        // Sorting uses the total when known, otherwise what has arrived so far.
        Change(ref _sizeBytes, p.TotalBytes ?? p.DownloadedBytes, nameof(SizeBytes));
        // The dash appears only when neither a total nor any downloaded bytes are known.
        Change(ref _size, p.TotalBytes is { } total ? Format.Bytes(total)
            : p.DownloadedBytes > 0 ? Format.Bytes(p.DownloadedBytes) : "—", nameof(Size));
        // "x de y" only while a total is known and the task is not done; otherwise it repeats
        // Size.
        Change(ref _sizeLong, p.TotalBytes is { } t && p.Status != DownloadStatus.Done
            ? Tr.T("{0} de {1}", Format.Bytes(p.DownloadedBytes), Format.Bytes(t)) : _size, nameof(SizeLong));
        bool downloading = p.Status == DownloadStatus.Downloading;
        // Speed and ETA blank out in every non-downloading status, so a paused row does not show a
        // stale rate.
        Change(ref _speedValue, downloading ? p.BytesPerSecond : 0, nameof(SpeedValue));
        Change(ref _speed, downloading ? Format.Speed(p.BytesPerSecond) : "", nameof(Speed));
        Change(ref _eta, downloading && p.Eta is { } eta ? Format.Clock(eta) : "", nameof(Eta));
        // HLS tasks count parts; others count entries in the progress segment list.
        Change(ref _segLabel, p.MediaSegmentsTotal > 0
            ? Tr.T("{0} de {1} partes", p.MediaSegmentsDone, p.MediaSegmentsTotal)
            : Tr.T("{0} segmentos", p.Segments.Count), nameof(SegLabel));

        // With no file path, GetDirectoryName returns null and the requested directory is used
        // instead.
        Change(ref _folder, Path.GetDirectoryName(state.FilePath) ?? state.Request.Directory ?? "", nameof(Folder));
        Change(ref _url, state.Request.Url.ToString(), nameof(Url));
        Change(ref _tags, string.Join(", ", state.Tags), nameof(TagsText));
        Change(ref _fromBrowser, state.Request.FromBrowser, nameof(FromBrowser));
        Change(ref _addedAt, state.CreatedAt, nameof(AddedAt));
        Change(ref _isFinished, p.Status == DownloadStatus.Done, nameof(IsFinished));
        // Done, failed, refused and other final statuses hide the progress bar.
        Change(ref _showProgress, p.Status is DownloadStatus.Downloading or DownloadStatus.Connecting
            or DownloadStatus.Merging or DownloadStatus.Paused or DownloadStatus.Queued, nameof(ShowProgress));

        // Pausar mientras corre, reanudar si está detenida, abrir cuando terminó.
        var (icon, tip) = Task.IsRunning || p.Status == DownloadStatus.Queued ? (Icons.Pause, Tr.T("Pausar"))
            : p.Status == DownloadStatus.Done ? (Icons.FolderOpen, Tr.T("Abrir"))
            : (Icons.PlayArrow, Tr.T("Reanudar"));
        // A queued task also gets the pause action, even though it is not yet running.
        Change(ref _actionIcon, icon, nameof(ActionIcon));
        Change(ref _actionTip, tip, nameof(ActionTip));
    }

    /// <summary>
    /// Null when the task has no queue or the queue id is not found.
    /// </summary>
    private static string? QueueName(DownloadState state)
        => state.QueueId is { } id ? App.Current.Queues.Get(id)?.Name : null;

    /// <summary>
    /// Assigns and notifies only on a real difference under the type's default equality, and
    /// returns whether it did, which UpdateKind uses to skip work.
    /// </summary>
    private bool Change<T>(ref T field, T value, string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Notify(name);
        return true;
    }

    private void Notify(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// Display formatters shared by the rows. The unit steps divide by 1024, and numbers follow the
/// current culture's decimal separator.
/// </summary>
public static class Format
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];

    /// <summary>
    /// Divides by 1024 until under 1024 or at TB. For example, 1536 becomes 1.5 with index 1,
    /// giving "1.5 KB", while 500 stays "500 B" with no decimals.
    /// </summary>
    public static string Bytes(double bytes)
    {
        var i = 0;
        for (; bytes >= 1024 && i < Units.Length - 1; i++, bytes /= 1024) { }
        return i == 0 ? $"{bytes:0} B" : $"{bytes:0.##} {Units[i]}";
    }

    /// <summary>
    /// Below 1 KB/s it prints whole bytes. Otherwise it always shows one decimal: 2621440 divides
    /// twice to 2.5, giving "2.5 MB/s".
    /// </summary>
    public static string Speed(double bytesPerSecond)
    {
        if (bytesPerSecond < 1024) return $"{bytesPerSecond:0} B/s";
        var i = 0;
        for (; bytesPerSecond >= 1024 && i < Units.Length - 1; i++, bytesPerSecond /= 1024) { }
        return $"{bytesPerSecond:0.0} {Units[i]}/s";
    }

    /// <summary>
    /// Hours are the total, not the day component: 26 h 5 min reads "26 h 5 min". For example, 3725
    /// s gives "1 h 2 min" and 75 s gives "1 min 15 s".
    /// </summary>
    public static string Duration(TimeSpan t) =>
        t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes} min"
        : t.TotalMinutes >= 1 ? $"{t.Minutes} min {t.Seconds} s"
        : $"{t.Seconds} s";

    /// <summary>"00:06:11"; desde 100 h, "&gt; 99 h".</summary>
    public static string Clock(TimeSpan t) =>
        t.TotalHours >= 100 ? "> 99 h" : $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}";

    /// <summary>
    /// Relative text for completion times. Under a minute, including future times, it says "a
    /// moment ago", and between one and two minutes it says one minute. Whole minutes run to an
    /// hour, then one hour. Two hours or more shows a count of hours only if it is still the same
    /// local day.
    /// </summary>
    public static string Ago(DateTimeOffset when)
    {
        var d = DateTimeOffset.Now - when;
        if (d.TotalMinutes < 1) return Tr.T("Hace un momento");
        if (d.TotalMinutes < 2) return Tr.T("Hace 1 minuto");
        if (d.TotalHours < 1) return Tr.T("Hace {0} minutos", (int)d.TotalMinutes);
        if (d.TotalHours < 2) return Tr.T("Hace 1 hora");
        // Compared in local time, so a moment three hours ago but before local midnight reads
        // "Ayer HH:mm" instead of hours. Anything older than yesterday shows the date.
        var local = when.LocalDateTime;
        if (local.Date == DateTime.Today) return Tr.T("Hace {0} horas", (int)d.TotalHours);
        if (local.Date == DateTime.Today.AddDays(-1)) return Tr.T("Ayer ") + local.ToString("HH:mm");
        return local.ToString("dd/MM/yyyy");
    }
}
