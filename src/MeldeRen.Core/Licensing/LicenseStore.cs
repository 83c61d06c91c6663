using System.IO;
using System.Runtime.Versioning;

namespace MeldeRen.Core.Licensing;

/// <summary>
/// Dónde vive la licencia en disco: si se borra, el programa vuelve a gratuito.
/// </summary>
[SupportedOSPlatform("windows")]
public static class LicenseStore
{
    /// <summary>
    /// Kept beside the yt-dlp folder under the same "MeldeRen" folder in LocalApplicationData.
    /// </summary>
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MeldeRen", "license.dat");

    /// <summary>
    /// Returns null for a missing or unreadable file, so callers treat it the same as having no
    /// licence.
    /// </summary>
    public static string? Load(string? path = null)
    {
        try
        {
            path ??= DefaultPath;
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Verifica y guarda. Con <c>IsAuthentic=false</c> se devuelve el resultado pero NO
    /// se toca el fichero: importar una licencia inválida no debe tumbar una válida ya
    /// guardada.
    /// </summary>
    public static LicenseResult Import(string text, string? path = null,
        string[]? hardware = null, DateTime? nowUtc = null,
        IReadOnlyList<string>? publicKeysPem = null)
    {
        // The result is returned even when nothing is written, so the caller can show why it was
        // rejected.
        var result = LicenseVerifier.Verify(text, hardware, nowUtc, publicKeysPem);
        path ??= DefaultPath;

        // Si ya hay una Pro auténtica en disco y la nueva no lo es, no se sobrescribe:
        // lo que entra no puede ser más débil que lo que ya había.
        bool downgradeAttempt = !result.IsPro &&
            LicenseVerifier.Verify(Load(path), hardware, nowUtc, publicKeysPem).IsPro;

        // Writes directly over the file, so a failure in the middle may leave it partly written.
        if (result.IsAuthentic && !downgradeAttempt)
        {
            var dir = Path.GetDirectoryName(path)!;
            Directory.CreateDirectory(dir);
            // Stored trimmed with one trailing "\n"; TryParseEnvelope ignores blank lines, so this
            // does not affect verification.
            File.WriteAllText(path, text.Trim() + "\n");
        }
        return result;
    }

    /// <summary>
    /// A missing file is not an error: File.Delete does nothing if it does not exist.
    /// </summary>
    public static void Delete(string? path = null)
    {
        try { File.Delete(path ?? DefaultPath); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
