using System.Diagnostics;

namespace MeldeRen.Core.Media;

/// <summary>
/// ffmpeg no se empaqueta en el exe; solo se necesita para unir el audio y el
/// vídeo descargados por separado. Se busca en la carpeta de las herramientas
/// instaladas, junto a la app, o en el PATH.
/// </summary>
public static class Ffmpeg
{
    /// <summary>Carpeta por defecto para el ffmpeg instalado desde el propio exe.</summary>
    public static string InstallFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MeldeRen", "ffmpeg");

    /// <summary>Ruta elegida a mano en los ajustes. «none» desactiva la búsqueda.</summary>
    public static string? Override { get; set; }

    public static string? Find()
    {
        // A path set in the settings takes priority over every search; if that file is gone the
        // result is null, with no fallback to the other locations.
        if (Override is not null)
        {
            return Override is "none" ? null
                : File.Exists(Override) ? Override : null;
        }
        // Checked in order: the installed tools folder first, then the application's own folder.
        var fixedLocations = new[]
        {
            Path.Combine(InstallFolder, "ffmpeg.exe"),
            Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe"),
        };
        foreach (var path in fixedLocations)
        {
            if (File.Exists(path)) return path;
        }
        var pathDirs = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        foreach (var dir in pathDirs)
        {
            // A PATH entry with characters that are invalid in a path makes Path.Combine throw;
            // that entry is skipped and the search goes on.
            try
            {
                var path = Path.Combine(dir.Trim('"'), "ffmpeg.exe");
                if (File.Exists(path)) return path;
            }
            catch (ArgumentException)
            {
            }
        }
        return null;
    }

    /// <summary>
    /// Runs the whole search again on each read, so it follows changes to Override or PATH.
    /// </summary>
    public static bool IsAvailable => Find() is not null;

    /// <summary>
    /// Une el vídeo y el audio escogidos, sin recodificar: <c>-c copy</c> solo
    /// reempaqueta los flujos.
    /// </summary>
    public static async Task RemuxAsync(string video, string? audio, string output, CancellationToken ct)
    {
        var exe = Find() ?? throw new InvalidOperationException(Localization.Tr.T("ffmpeg no está instalado."));
        var args = new List<string> { "-hide_banner", "-loglevel", "error", "-y", "-i", video };
        // With '?' each map is optional: a missing video or audio stream does not make ffmpeg
        // fail.
        if (audio is not null) args.AddRange(["-i", audio, "-map", "0:v?", "-map", "1:a?"]);
        args.AddRange(["-c", "copy", "-movflags", "+faststart", output]);

        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var proc = Process.Start(psi)!;
        var errors = new System.Text.StringBuilder();
        // stderr is read while the process runs so a full pipe cannot block ffmpeg; the text feeds
        // the error message.
        var stderr = Task.Run(async () =>
        {
            while (await proc.StandardError.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
                errors.AppendLine(line);
        }, ct);
        // stdout is redirected too, so it is drained to keep that pipe from filling.
        _ = proc.StandardOutput.ReadToEndAsync(ct);
        try
        {
            await proc.WaitForExitAsync(ct).ConfigureAwait(false);
            await stderr.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancelling kills ffmpeg and its child processes; if it has already exited the kill
            // throws and that is ignored.
            try { proc.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }
        if (proc.ExitCode != 0) throw new Download.DownloadException(Localization.Tr.T("ffmpeg no pudo unir el video: {0}", errors.ToString().Trim()), "ffmpeg");
    }
}
