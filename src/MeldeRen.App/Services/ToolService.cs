using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using MeldeRen.App.Dialogs;
using MeldeRen.Core.Localization;
using MeldeRen.Core.Media;

namespace MeldeRen.App.Services;

/// <summary>
/// Conversión de formatos con componentes del ecosistema GPL (FFmpeg): MeldeRen no los distribuye, los descarga a la carpeta de datos del usuario. La descarga de FFmpeg está verificada contra el SHA256 que publica gyan.dev, y la de yt-dlp contra el SHA2-256SUMS del mismo repositorio: protege frente a una publicación comprometida o un espejo alterado, no frente a que ambas se manipulen a la vez.
/// </summary>
public static class ToolService
{
    private const string FfmpegUrl = "https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip";
    private const string FfmpegVersionUrl = "https://www.gyan.dev/ffmpeg/builds/release-version";
    private const string FfmpegSha256Url = "https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip.sha256";
    private const string YtDlpSumsUrl = "https://github.com/yt-dlp/yt-dlp/releases/latest/download/SHA2-256SUMS";
    private const string YtDlpLatestApi = "https://api.github.com/repos/yt-dlp/yt-dlp/releases/latest";


    public static string Name(Tool tool) => tool == Tool.Ffmpeg ? "FFmpeg" : "yt-dlp";

    public static string License(Tool tool) => tool == Tool.Ffmpeg
        ? Tr.T("GPLv3 (build «essentials» de gyan.dev)")
        : Tr.T("Unlicense (el .exe incluye partes GPLv3+)");

    public static string? Find(Tool tool)
    {
        if (tool == Tool.YtDlp) return YtDlp.Find();

        // Detection runs with Ffmpeg.Override cleared, and the finally restores the previous value
        // even if Find throws.
        var saved = Ffmpeg.Override;
        try
        {
            Ffmpeg.Override = null;
            return Ffmpeg.Find();
        }
        finally
        {
            Ffmpeg.Override = saved;
        }
    }

    /// <summary>Dónde instalaría el asistente la copia de MeldeRen.</summary>
    public static string OwnPath(Tool tool)
        => Path.Combine(tool == Tool.Ffmpeg ? Ffmpeg.InstallFolder : YtDlp.InstallFolder,
            tool == Tool.Ffmpeg ? "ffmpeg.exe" : "yt-dlp.exe");

    /// <summary>True si la detectada es la copia que instaló el asistente (y no una del sistema).</summary>
    public static bool IsOwn(Tool tool)
        => string.Equals(Find(tool), OwnPath(tool), StringComparison.OrdinalIgnoreCase);

    /// <summary>Versión del componente encontrado: el nº de versión de ffmpeg, la fecha de yt-dlp (nunca cuelga).</summary>
    public static async Task<string?> InstalledVersionAsync(Tool tool)
    {
        var path = Find(tool);
        if (path is null) return null;
        try
        {
            var psi = new ProcessStartInfo(path, tool == Tool.Ffmpeg ? "-version" : "--version")
            {
                RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true
            };

            using var p = Process.Start(psi)!;
            // Only the first line is read. The wait is capped at 10 seconds, and the timeout
            // arrives as OperationCanceledException, which returns null below.
            var first = (await p.StandardOutput.ReadLineAsync())?.Trim() ?? "";

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await p.WaitForExitAsync(cts.Token);

            if (tool == Tool.YtDlp) return first.Length > 0 ? first : null;
            // "ffmpeg version 8.1.2-essentials_build-www.gyan.dev Copyright…" → "8.1.2".
            var f = first.Split(' ');
            // Output with fewer than three space-separated fields is treated as unknown.
            if (f.Length < 3) return null;
            var v = f[2];
            var cut = v.IndexOf('-');
            // With no '-' (or a leading one), the whole token is kept: "8.1" stays "8.1".
            return cut > 0 ? v[..cut] : v;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException
                                              or OperationCanceledException or IOException)
        {
            return null;
        }
    }

    /// <summary>Última versión publicada. FFmpeg: release-version de gyan.dev (texto plano); yt-dlp: API de GitHub. Sin red → null.</summary>
    public static async Task<string?> LatestVersionAsync(Tool tool, CancellationToken ct = default)
    {
        try
        {
            using var http = Http();
            if (tool == Tool.Ffmpeg)
                return (await http.GetStringAsync(FfmpegVersionUrl, ct)).Trim(); // p.ej. «8.2»
            var json = await http.GetStringAsync(YtDlpLatestApi, ct);
            using var doc = JsonDocument.Parse(json);
            // A missing tag_name throws KeyNotFoundException, which is caught below. A JSON null
            // returns null.
            return doc.RootElement.GetProperty("tag_name").GetString();          // «2026.06.21»
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                         or JsonException or KeyNotFoundException)
        {
            return null;
        }
    }

    /// <summary>Descarga el componente a la carpeta de datos del usuario.</summary>
    public static async Task InstallAsync(Tool tool, IProgress<(double? Fraction, string Label)>? progress,
        CancellationToken ct)
    {
        // Fuera de AppData\MeldeRen: si se colara en la carpeta que se purga al desinstalar,
        // la siguiente instalación reutilizaría un ejecutable de procedencia desconocida.
        var temp = Path.Combine(Path.GetTempPath(), $"melderen-{tool}-{Guid.NewGuid():N}.download");
        try
        {
            // Integridad del archivo descargado: la SHA256 la fija OTRO origen que el que lo entrega.
            // yt-dlp publica sus sumas en GitHub, el mismo repositorio que su binario, así que SHA2-256SUMS
            // llega por el mismo canal, pero el solo hecho de comparar convierte un binario alterado (mirror
            // comprometido, caché corrupta) en un fallo honesto; quien además comprometa GitHub entero es
            // otra amenaza, no esta. Para FFmpeg, gyan.dev publica su suma en una URL aparte.

            var maxAttempts = 2;
            // At most two rounds. Each round fetches the published sum again and downloads again,
            // so a sum and a binary caught mid-update can settle on the second try. Network or
            // parse errors are not retried; they propagate on the first failure.
            for (var attempt = 1; ; attempt++)
            {
                // The sum is fetched before the download. If it cannot be read,
                // InvalidDataException is thrown and nothing is downloaded.
                string? expected = await PublishedSha256Async(tool, ct);
                await DownloadAsync(tool == Tool.Ffmpeg ? FfmpegUrl : YtDlp.DownloadUrl, temp, progress, ct);

                progress?.Report((null, Tr.T("Verificando…")));
                string actual;
                // The block closes the stream before Install opens the same file.
                await using (var fs = File.OpenRead(temp))
                    actual = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct));
                // ToHexString yields uppercase, while published sums are usually lowercase, hence
                // the case-insensitive comparison.
                if (string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)) break;

                if (attempt >= maxAttempts)
                    throw new InvalidDataException(Tr.T(
                        "{0} descargado no coincide con la suma de verificación que publican sus autores: se descartó.",
                        Name(tool)));
            }

            progress?.Report((null, Tr.T("Instalando…")));
            await Task.Run(() => Install(tool, temp), ct);
        }
        finally
        {
            // This runs on success, mismatch and cancellation alike. Deleting a file that was
            // never created does not throw.
            try { File.Delete(temp); }
            catch (IOException) { /* se limpia en el próximo arranque */ }
        }
    }

    /// <summary>El SHA256 que PUBLICA el autor, por https y en una URL propia. Falla en erróneo:
    /// sin una referencia publicada no hay nada con lo que comparar.</summary>
    private static async Task<string> PublishedSha256Async(Tool tool, CancellationToken ct)
    {
        using var http = Http();

        if (tool == Tool.Ffmpeg)
        {
            var body = await http.GetStringAsync(FfmpegSha256Url, ct);
            // "d9exec2c…  ffmpeg-release-essentials.zip"
            var first = body.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            return Valid(first);
        }

        // SHA2-256SUMS: «<hash>  *yt-dlp.exe» o sin el asterisco.
        var sums = await http.GetStringAsync(YtDlpSumsUrl, ct);
        // Trim also strips the '\r' of CRLF lines. Only two-field lines naming yt-dlp.exe count,
        // and the first such line wins.
        var line = sums.Split('\n')
            .Select(l => l.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .FirstOrDefault(f => f.Length == 2 && f[1].TrimStart('*') == "yt-dlp.exe");
        return Valid(line?[0]);

        string Valid(string? hex)
        {
            // 64 hex characters are the 32 bytes of a SHA-256. Anything else means the file could
            // not be parsed.
            if (hex is null || hex.Length != 64 || !hex.All(Uri.IsHexDigit))
                throw new InvalidDataException(Tr.T("No se pudo leer la suma de verificación publicada de {0}.", Name(tool)));
            return hex;
        }
    }

    /// <summary>Borra la copia del asistente; la del sistema se reaprovecha y no se toca.</summary>
    public static void Remove(Tool tool)
    {
        var own = OwnPath(tool);
        if (File.Exists(own)) File.Delete(own);
    }

    private static HttpClient Http()
    {
        // Each call builds its own client. A timeout surfaces as TaskCanceledException, which the
        // callers catch.
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // The GitHub API rejects requests without a User-Agent.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("MeldeRen/0.5 (Windows NT 10.0; Win64; x64)");
        return http;
    }

    private static async Task DownloadAsync(string url, string target,
        IProgress<(double? Fraction, string Label)>? progress, CancellationToken ct)
    {
        using var http = Http();
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        // ContentLength is null when the server sends no length. Progress then has no fraction and
        // shows only the bytes so far.
        var total = resp.Content.Headers.ContentLength;

        await using var input = await resp.Content.ReadAsStreamAsync(ct);
        await using var output = File.Create(target);
        var buffer = new byte[256 * 1024];
        long done = 0;
        var lastUpdate = Environment.TickCount64;

        int read;
        while ((read = await input.ReadAsync(buffer, ct)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
            done += read;

            // Progress is reported at most every 150 ms, so the last chunks may finish unreported.
            if (Environment.TickCount64 - lastUpdate <= 150) continue;
            lastUpdate = Environment.TickCount64;
            progress?.Report(((total > 0 ? (double)done / total.Value : null),
                total > 0 ? Tr.T("Descargando {0} de {1}", Format.Bytes(done), Format.Bytes(total.Value)) : Tr.T("Descargando {0}", Format.Bytes(done))));
        }
    }

    private static void Install(Tool tool, string downloaded)
    {
        var target = OwnPath(tool);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        if (tool == Tool.Ffmpeg)
        {
            // essentials: .../bin/ffmpeg.exe, ffprobe.exe, ffplay.exe.
            using var zip = ZipFile.OpenRead(downloaded);
            // Zip entry names use '/'. The first ffmpeg.exe under any bin folder is taken.
            var entry = zip.Entries.FirstOrDefault(e => e.FullName.EndsWith("/bin/ffmpeg.exe", StringComparison.OrdinalIgnoreCase))
                        ?? throw new InvalidDataException(Tr.T("El archivo descargado no contiene ffmpeg.exe."));
            // Extracting to .tmp and then moving means the target is never half-written. If
            // extraction fails, the existing copy stays intact.
            entry.ExtractToFile(target + ".tmp", overwrite: true);
        }
        else
        {
            File.Copy(downloaded, target + ".tmp", overwrite: true);
        }
        File.Move(target + ".tmp", target, overwrite: true);
    }

    /// <summary>
    /// Actualizador en segundo plano del arranque (Centro de control ▸ Conversión): como
    /// mucho una vez por día, y solo yt-dlp, el componente que caduca (los sitios cambian cada semana). FFmpeg se actualiza a
    /// mano y avisando, nunca solo. Solo actúa sobre las copias que instaló el asistente, jamás
    /// sobre las que trae el sistema. Falla en silencioso: sin red se queda como está.
    /// </summary>
    public static async Task AutoUpdateAsync(App app)
    {
        var s = app.Settings;
        if (!s.AutoUpdateTools ||
            (s.LastToolsCheck is { } c && DateTimeOffset.Now - c < TimeSpan.FromDays(1))) return;

        // The timestamp is saved before any network work, so an offline or failed attempt still
        // uses up the day. Example: a check at 09:00 blocks retries until 09:00 the next day.
        app.SaveSettingsQuietly(s with { LastToolsCheck = DateTimeOffset.Now });

        if (!IsOwn(Tool.YtDlp)) return;

        var installed = await InstalledVersionAsync(Tool.YtDlp);
        var latest = await LatestVersionAsync(Tool.YtDlp);
        // Versions are compared as plain strings: any difference triggers an install, including an
        // older tag.
        if (installed is null || latest is null || installed == latest) return;

        try
        {
            // This runs without progress and without cancellation. Exception types not listed
            // below propagate to the caller.
            await InstallAsync(Tool.YtDlp, null, CancellationToken.None);
            FileLog.Info($"yt-dlp se actualizó solo de {installed} a {latest}.");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException
                                        or TaskCanceledException or InvalidDataException)
        {
            FileLog.Error("No se pudo actualizar yt-dlp: "+ex.Message);
        }
    }
}
