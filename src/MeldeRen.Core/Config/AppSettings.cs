using System.Text.Json;
using System.Text.Json.Serialization;
using MeldeRen.Core.Localization;

namespace MeldeRen.Core.Config;

public enum UpdateFrequency { OnceADay, OnceAWeek }

public enum DuplicateAction { Ask, Redownload, Focus }

public enum AppTheme { System, Light, Dark }

public enum Density { Comfortable, Compact }

/// <summary>El botón que la extensión pone sobre los videos. Dos nombres por valor: los de cada versión.</summary>
public enum VideoButton { Off, Mini, Full, Small = Mini, Large = Full }

/// <summary>Posición y tamaño de una ventana, y si estaba maximizada.</summary>
public sealed record WindowPlacement(double Left, double Top, double Width, double Height, bool Maximized);

/// <summary>
/// Configuración de la app, guardada como JSON junto a la licencia.
/// </summary>
public sealed record AppSettings
{
    /// <summary>
    /// Settings live in LocalApplicationData\MeldeRen\settings.json.
    /// </summary>
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MeldeRen", "settings.json");

    /// <summary>
    /// Enums are stored by name, so reordering members keeps stored files valid. An unknown name
    /// throws JsonException, and Load then returns all defaults.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    // General
    public bool StartWithWindows { get; init; }
    public bool CheckForUpdates { get; init; } = true;
    public UpdateFrequency UpdateFrequency { get; init; } = UpdateFrequency.OnceADay;
    public DateTimeOffset? LastUpdateCheck { get; init; }
    public bool CloseToTray { get; init; } = true;
    public bool ConfirmExit { get; init; } = true;
    public bool RestoreSession { get; init; } = true;
    public string Language { get; init; } = "system";
    public bool ShowFileInfoDialog { get; init; } = true;
    public bool ShowProgressWindow { get; init; } = true;
    public bool ShowCompleteDialog { get; init; } = true;
    public bool NotifyInBackground { get; init; } = true;
    public int AcceptedTermsVersion { get; init; }
    /// <summary>Dónde quedó la ventana principal; null hasta la primera vez que se cierra.</summary>
    public WindowPlacement? MainWindowPlacement { get; init; }
    public bool ProSchedulesNoticeShown { get; init; }

    // Descargas
    public string DownloadFolder { get; init; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    public bool CategorySubfolders { get; init; } = true;
    public string DefaultCategory { get; init; } = "General";
    /// <summary>
    /// A stored Categories list replaces this default list entirely; the two are not merged.
    /// </summary>
    public IReadOnlyList<Category> Categories { get; init; } =
    [
        new("Videos", "Videos", ["mp4", "mkv", "avi", "mov", "webm", "wmv", "flv"]),
        new("Música", "Música", ["mp3", "m4a", "flac", "wav", "ogg", "aac", "opus"]),
        new("Comprimidos", "Comprimidos", ["zip", "rar", "7z", "tar", "gz", "bz2", "xz"]),
        new("Documentos", "Documentos", ["pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "txt", "epub"]),
        new("Programas", "Programas", ["exe", "msi", "msix", "appx"]),
    ];
    public int MaxSimultaneous { get; init; } = 2;
    public int AutoRetries { get; init; } = 2;
    public int RetryDelaySeconds { get; init; } = 10;
    public bool ResumeInterrupted { get; init; } = true;
    public bool SkipExisting { get; init; }
    public bool AutoStart { get; init; } = true;
    public DuplicateAction DuplicateAction { get; init; } = DuplicateAction.Ask;
    public bool OpenFolderOnComplete { get; init; }
    public bool SpeedLimitEnabled { get; init; }
    public int SpeedLimitKBps { get; init; } = 1024;
    public bool QuotaEnabled { get; init; }
    public long QuotaMegabytes { get; init; } = 1024;
    public double QuotaHours { get; init; } = 24;

    // Captura
    public bool CaptureEnabled { get; init; } = true;
    public bool CaptureDetectLinks { get; init; } = true;
    public bool CaptureHls { get; init; } = true;
    public bool CaptureNotify { get; init; } = true;
    public VideoButton VideoButton { get; init; } = VideoButton.Mini;
    public string CaptureBypassKey { get; init; } = "alt";
    public bool CaptureVideo { get; init; } = true;
    public bool CaptureAudio { get; init; } = true;
    public bool CaptureArchives { get; init; } = true;
    public bool CaptureDocuments { get; init; } = true;
    public bool CapturePrograms { get; init; } = true;
    public bool CaptureOther { get; init; }
    public string CaptureOtherExtensions { get; init; } = "";
    public IReadOnlyList<string> ExcludedSites { get; init; } = [];
    public IReadOnlyList<string> SeenBrowsers { get; init; } = [];

    // Conversión
    public string PreferredQuality { get; init; } = "best";
    public bool UseYtDlp { get; init; } = true;
    public bool UseFfmpeg { get; init; } = true;
    public bool AutoUpdateTools { get; init; } = true;
    public bool WarnMissingTools { get; init; } = true;
    public DateTimeOffset? LastToolsCheck { get; init; }

    // Apariencia
    public AppTheme Theme { get; init; } = AppTheme.System;
    public string Accent { get; init; } = "";
    public Density Density { get; init; } = Density.Comfortable;
    public bool ShowNavIcons { get; init; } = true;
    public bool ShowDetailsPanel { get; init; } = true;
    public bool Animations { get; init; } = true;
    public int FontScale { get; init; } = 100;
    public bool RespectWindowsScaling { get; init; } = true;

    // Avanzado
    public int LogLevel { get; init; } = 1;
    public int LogDays { get; init; } = 7;
    public int HistoryDays { get; init; }
    public int StallTimeoutSeconds { get; init; } = 30;
    public int ConnectionRetries { get; init; } = 10;
    public int MaxConnections { get; init; } = 8;
    public bool PreferHttps { get; init; }
    public bool Tls12OrLater { get; init; } = true;
    public string ProxyMode { get; init; } = "system";
    public string ProxyHost { get; init; } = "";
    public int ProxyPort { get; init; } = 8080;
    public bool LowMemory { get; init; }
    public bool WindowsHttp { get; init; }

    /// <summary>Un archivo que falta, no se lee o está roto da los valores por defecto.</summary>
    public static AppSettings Load(string path)
    {
        try
        {
            // A file holding the literal null also yields defaults. Exceptions other than those
            // listed below propagate.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Json) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
                                     or NotSupportedException or ArgumentException)
        {
            return new();
        }
    }

    public void Save(string path)
    {
        // GetFullPath gives even a bare file name a directory, so GetDirectoryName is not null
        // here.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>
    /// La carpeta de una categoría: «General» y los nombres desconocidos van a la carpeta de
    /// descargas; una ruta completa queda como está; una relativa va debajo de la carpeta de
    /// descargas con las subcarpetas activadas, o en ella misma sin ellas.
    /// </summary>
    public string FolderFor(string categoryName)
    {
        // The name must match exactly, including case. An unknown name falls through to
        // DownloadFolder.
        var c = Categories.FirstOrDefault(c => c.Name == categoryName);
        if (c is null || string.IsNullOrWhiteSpace(c.Folder)) return DownloadFolder;
        if (Path.IsPathRooted(c.Folder)) return c.Folder;
        // For example, Folder "Videos" gives Downloads\Videos with subfolders on, and just
        // Downloads with them off.
        return CategorySubfolders ? Path.Combine(DownloadFolder, c.Folder) : DownloadFolder;
    }

    /// <summary>Crea la carpeta de la categoría; false si no se puede.</summary>
    public bool EnsureFolder(Category category)
    {
        try
        {
            Directory.CreateDirectory(FolderFor(category.Name));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                     or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>La primera categoría cuyas extensiones abarcan el archivo, o la predeterminada.</summary>
    public string CategoryOf(string fileName)
    {
        // For example, "clip.MP4" gives "MP4", which Glob matches case-insensitively.
        // "pack.tar.gz" gives "gz". A name with no extension goes to DefaultCategory.
        var ext = Path.GetExtension(fileName).TrimStart('.');
        if (ext.Length == 0) return DefaultCategory;
        // The first category in list order wins, so order matters when patterns overlap.
        return Categories.FirstOrDefault(c => c.Extensions.Any(p => Glob.IsMatch(p, ext)))?.Name ?? DefaultCategory;
    }
}
