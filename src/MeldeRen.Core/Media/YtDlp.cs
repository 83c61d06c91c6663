using System.Globalization;
using System.IO;
using System.Text;
using MeldeRen.Core.Download;

namespace MeldeRen.Core.Media;

/// <summary>Motor de video: localiza <c>yt-dlp.exe</c> y construye sus parámetros.</summary>
/// <remarks>
/// La extracción de YouTube/Vimeo/X/Twitch/TikTok no se reinventa: se apoya en yt-dlp.
/// <c>--newline</c> entrega progreso línea a línea, <c>--print after_move:filepath</c> devuelve
/// la ruta final con la extensión real, y la plantilla <c>%(progress…)s</c> hace que ese
/// progreso llegue ya en nuestro formato.
/// </remarks>
public static class YtDlp
{
    /// <summary>De dónde se descarga yt-dlp.</summary>
    public const string DownloadUrl =
        "https://github.com/yt-dlp/yt-dlp/releases/latest/download/yt-dlp.exe";

    /// <summary>
    /// Prefijo de las líneas de progreso que emitimos con
    /// <c>--progress-template "download:MERV|%(progress.downloaded_bytes)s|%(progress.total_bytes)s|%(progress.total_bytes_estimate)s|%(info.format_id)s"</c>.
    /// Separador <c>|</c> y no espacios: así queda unívoco partir por campos.
    /// </summary>
    public const string ProgressPrefix = "MERV|";

    /// <summary>Carpeta donde una instalación limpia dejaría <c>yt-dlp.exe</c>.</summary>
    public static string InstallFolder =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MeldeRen", "yt-dlp");

    /// <summary>Ruta impuesta. "none" para que no se encuentre ninguna; null para el comportamiento por defecto.</summary>
    public static string? Override { get; set; }

    /// <summary>
    /// Busca <c>yt-dlp.exe</c>. En orden:
    /// <list type="number">
    ///   <item>El override, si se ha fijado.</item>
    ///   <item>La carpeta propia del instalador.</item>
    ///   <item>La carpeta del ejecutable y el <c>PATH</c>.</item>
    /// </list>
    /// </summary>
    public static string? Find()
    {
        // An override wins outright: if it names a missing file the search stops here instead of
        // falling back to the usual folders.
        if (Override is not null)
            return Override == "none" || !File.Exists(Override) ? null : Override;

        // The installer's own folder comes before the executable's folder, so a copy placed by the
        // installer is preferred over one shipped next to the program.
        var candidates = new[]
        {
            Path.Combine(InstallFolder, "yt-dlp.exe"),
            Path.Combine(AppContext.BaseDirectory, "yt-dlp.exe"),
        };
        foreach (var candidate in candidates)
            if (File.Exists(candidate)) return candidate;

        // PATH is searched last; a missing PATH variable is treated as empty, and empty entries
        // from ";;" are dropped.
        foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? "")
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                // PATH entries may be wrapped in quotes, which Path.Combine would reject or keep
                // literally, so they are stripped first.
                var candidate = Path.Combine(folder.Trim('"'), "yt-dlp.exe");
                if (File.Exists(candidate)) return candidate;
            }
            catch (ArgumentException) { } // ruta inválida en PATH; no es motivo para reventar
        }
        return null;
    }

    /// <summary>
    /// Runs the full search each time, including the PATH scan; nothing is cached.
    /// </summary>
    public static bool IsAvailable => Find() is not null;

    /// <summary>
    /// Qué hay que pedirle a yt-dlp (<c>-f</c>) según la calidad elegida.
    /// </summary>
    /// <param name="choice">"1080", "720", "best" o "audio".</param>
    /// <param name="ffmpeg">
    /// Con ffmpeg se puede fusionar vídeo y audio de pistas distintas. Sin él, el menú se
    /// reduce a los progresivos que ya llevan ambos.
    /// </param>
    public static string FormatSelector(string choice, bool ffmpeg)
    {
        // Order matters: the "when ffmpeg" arms must come before the plain "1080"/"720" arms, or
        // those would match first and merging would never be requested. Any unknown choice,
        // including "best", falls to the last two arms.
        return choice switch
        {
            "1080" when ffmpeg => "bv*[height<=1080]+ba/b[height<=1080]/b",
            "720" when ffmpeg => "bv*[height<=720]+ba/b[height<=720]/b",
            "1080" => "b[height<=1080]/b",
            "720" => "b[height<=720]/b",
            "audio" => "ba/b",
            _ when ffmpeg => "bv*+ba/b",
            _ => "b",
        };
    }

    /// <summary>
    /// Argumentos completos para bajar una URL a <paramref name="folder"/>.
    /// </summary>
    /// <remarks>
    /// <paramref name="baseName"/> no incluye extensión: yt-dlp pone la suya según el
    /// contenedor que acabe usando. Si llega sin nombre caemos a una plantilla por defecto.
    /// </remarks>
    /// <param name="referrer">Página que ofrece el enlace; se manda como Referer. Si coincide con la URL bajada no se manda.</param>
    public static List<string> Arguments(
        string url, string folder, string? baseName, string choice,
        string? referrer, string? ffmpegPath)
    {
        // Un "%" en el nombre lo interpretaría yt-dlp como plantilla: se duplica.
        var name = string.IsNullOrWhiteSpace(baseName)
            ? "%(title,uploader,channel,id).100B [%(id)s].%(ext)s"
            : baseName.Replace("%", "%%") + ".%(ext)s";

        // The "-o" path joins folder and template, so a template like "%(ext)s" is expanded by
        // yt-dlp, not by .NET.
        var args = new List<string>
        {
            "--progress",                         // forzado: sin él no hay nada que leer
            "--newline",                          // un evento por línea; sin esto se pisan unos a otros
            "--no-playlist",                      // pegar una URL con ?list=… no debe bajar cien vídeos
            "--no-colors",
            "--encoding", "utf-8",
            "--windows-filenames",                // nada de ":" ni "?" en Windows
            "-f", FormatSelector(choice, ffmpegPath is not null),
            "-o", Path.Combine(folder, name),
            // yt-dlp solo sabe la extensión real al terminar: after_move:filepath la devuelve
            // sin tener que adivinarla.
            "--print", "after_move:filepath",
            "--progress-template",
            "download:" + ProgressPrefix +
            "%(progress.downloaded_bytes)s|" +
            "%(progress.total_bytes)s|" +
            "%(progress.total_bytes_estimate)s|" +
            "%(info.format_id)s",
            // --print deja a yt-dlp callado: el posproceso solo se ve con esta plantilla, que va a stderr sin salto de línea (lo cierra la \r).
            "--progress-template", "postprocess:[%(progress.postprocessor)s] %(progress.status)s\r",
        };

        // Without ffmpeg there is no conversion to mp3 and no sorting or merging to mp4; "audio"
        // then just keeps whatever audio-only or combined format "ba/b" picks.
        if (ffmpegPath is not null)
        {
            args.AddRange(["--ffmpeg-location", ffmpegPath]);
            if (choice == "audio")
                args.AddRange(["-x", "--audio-format", "mp3"]);
            else
                // Ordenando por resolución, códec y audio, y fusionando en MP4, el resultado
                // queda compatible con los reproductores habituales.
                args.AddRange(["-S", "res,vcodec:h264,acodec:aac", "--merge-output-format", "mp4"]);
        }

        // A referrer equal to the URL adds nothing, so it is left out; null or empty is also
        // skipped.
        if (!string.IsNullOrEmpty(referrer) && referrer != url)
            args.AddRange(["--referer", referrer]);

        // Algunos sitios esconden el vídeo detrás de comprobaciones de JavaScript: solo se
        // activa si hay un runtime disponible.
        var js = FindJsRuntime();
        // Passed as "name:path", as built by FindJsRuntime, so yt-dlp uses that exact binary
        // rather than one it finds itself.
        if (js is not null) args.AddRange(["--js-runtimes", js]);

        // Siempre al final.
        args.Add(url);
        // The URL is added last so no option value can be mistaken for it and options added above
        // stay before it.
        return args;
    }

    /// <summary>Runtime de JavaScript impuesto ("none" para ninguno).</summary>
    public static string? JsRuntimeOverride { get; set; }

    /// <summary>"deno" o "node" con su ruta, o null si no hay. Ruta absoluta: si no, gana el del PATH.</summary>
    public static string? FindJsRuntime()
    {
        // Any override other than "none" is returned as is, without checking that it exists.
        if (JsRuntimeOverride is not null)
            return JsRuntimeOverride == "none" ? null : JsRuntimeOverride;

        // Deno is tried across the whole PATH before node, so deno wins even if node appears
        // earlier in PATH.
        foreach (var (name, file) in new[] { ("deno", "deno.exe"), ("node", "node.exe") })
            foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? "")
                         .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    var candidate = Path.Combine(folder.Trim('"'), file);
                    if (File.Exists(candidate)) return name + ":" + candidate;
                }
                catch (ArgumentException) { }
            }
        return null;
    }

    /// <summary>
    /// Cookies en formato Netscape <c>cookies.txt</c>, que es el que entiende yt-dlp.
    /// </summary>
    /// <remarks>
    /// Las cookies HttpOnly llevan el prefijo <c>#HttpOnly_</c>. Se exportan igual porque hay
    /// sitios que guardan la sesión autenticada en cookies HttpOnly.
    /// Se omiten las cookies con tabuladores o saltos de línea, que romperían el formato.
    /// </remarks>
    public static string CookiesFile(IEnumerable<CookieEntry> cookies)
    {
        // Lines end in "\n" only, on Windows too; yt-dlp reads this format line by line.
        var sb = new StringBuilder("# Netscape HTTP Cookie File\n");
        foreach (var c in cookies)
        {
            // A tab in name or value would shift the columns, so that cookie is skipped rather
            // than escaped.
            if (c.Name.Contains('\t') || c.Value.Contains('\t')) continue;
            // Only the value is checked for "\n"; a name with a newline is still written.
            if (c.Value.Contains('\n')) continue;
            // Columna 2: TRUE si la cookie vale también para subdominios, FALSE para las
            // host-only. El punto inicial del dominio distingue un caso del otro.
            var domain = c.HostOnly ? c.Domain.TrimStart('.') :
                         c.Domain.StartsWith('.') ? c.Domain : "." + c.Domain;
            // Example: a host-only cookie for ".example.com" is written as "example.com\tFALSE", a
            // domain cookie for "example.com" as ".example.com\tTRUE". A fractional expiry is cut
            // to whole seconds by the cast to long.
            sb.Append(c.HttpOnly ? "#HttpOnly_" : "")
              .Append(domain).Append('\t')
              .Append(c.HostOnly ? "FALSE" : "TRUE").Append('\t')
              .Append(string.IsNullOrEmpty(c.Path) ? "/" : c.Path).Append('\t')
              .Append(c.Secure ? "TRUE" : "FALSE").Append('\t')
              .Append(((long)c.ExpirationDate).ToString(CultureInfo.InvariantCulture)).Append('\t')
              .Append(c.Name).Append('\t')
              .Append(c.Value)
              .Append('\n');
        }
        // Headers and cookie lines only; an empty cookie list gives just the header line.
        return sb.ToString();
    }

    /// <summary>Un nombre por cada descarga, no uno fijo: dos en paralelo no pueden pisarse las cookies.</summary>
    public static string NewCookiesPath() =>
        Path.Combine(Path.GetTempPath(), $"melderen-cookies-{Guid.NewGuid():N}.txt");

    /// <summary>Lo que deja un proceso que murió sin borrar el suyo.</summary>
    public static void DeleteLeftoverCookies()
    {
        // The outer catch covers a temp folder that cannot be listed; the inner one lets one
        // locked or denied file not stop the rest from being deleted.
        try
        {
            // This also deletes the files of downloads still running in other processes, since the
            // name only holds a GUID.
            foreach (var f in Directory.EnumerateFiles(Path.GetTempPath(), "melderen-cookies-*.txt"))
                try { File.Delete(f); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Interpreta una línea emitida con la plantilla de
    /// <see cref="Arguments"/>. <c>null</c> si no es una línea de progreso.
    /// </summary>
    public static Progress? ParseProgress(string line)
    {
        // Ordinal comparison: the prefix is ASCII and must not depend on the current culture.
        if (!line.StartsWith(ProgressPrefix, StringComparison.Ordinal)) return null;
        // Example: "MERV|1024|4096|NA|137" gives ["1024","4096","NA","137"].
        var f = line[ProgressPrefix.Length..].Split('|');
        // Extra fields are ignored; fewer than four means this is not a line we emitted.
        if (f.Length < 4) return null;

        // yt-dlp puede entregar los octetos como flotante ("45611688.0").
        long? downloaded = ParseCount(f[0]);
        // total_bytes is preferred; if it is "NA" the estimate is used, and if both are missing
        // Total stays null. A missing downloaded count becomes 0.
        return new Progress(downloaded ?? 0, ParseCount(f[1]) ?? ParseCount(f[2]), f[3]);
    }

    // Con InvariantCulture: en idiomas con coma decimal "45611688.0" no se leería bien.
    internal static long? ParseCount(string s) => double.TryParse(
        s, System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out var d) ? (long)d : null;

    /// <param name="Downloaded">Bytes bajados hasta ahora.</param>
    /// <param name="Total">Tamaño total si yt-dlp lo sabe, o <c>null</c> en transmisiones.</param>
    /// <param name="Format">Identificador yt-dlp de la pista elegida.</param>
    public sealed record Progress(long Downloaded, long? Total, string Format);
}
