/*
 * Checks a JSON update feed for a newer version, downloads its installer while hashing it, and
 * starts it. CheckAsync reads the version, the file address relative to the feed, size, SHA-256
 * and notes, and returns the offer only when it is newer than the current version. DownloadAsync
 * streams the file to disk, reports progress, checks the size and hash, and deletes the file on
 * any failure. LaunchInstaller opens the returned path through the shell.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using MeldeRen.Core.Localization;

namespace MeldeRen.Core.Update;

/// <summary>El instalador de una versión: dónde está, cuánto pesa y su SHA-256.</summary>
public sealed record UpdateFile(Uri Url, long Size, string Sha256);

/// <summary>La versión más nueva que publica el canal de actualizaciones.</summary>
public sealed record UpdateOffer(Version Version, UpdateFile File, string? Notes);

/// <summary>Busca, baja y arranca la actualización.</summary>
public static class Updater
{
    /// <summary>El canal, en el sitio de <see cref="Licensing.Edition.ProUrl"/>.</summary>
    public const string FeedUrl = Licensing.Edition.ProUrl + "/melderen/update.json";

    /// <summary>
    /// One client for both feed and installer requests, with a 10-minute timeout.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>La oferta si el canal trae una versión más nueva que <paramref name="current"/>; si no, null.</summary>
    public static async Task<UpdateOffer?> CheckAsync(Version current, string feedUrl = FeedUrl, CancellationToken ct = default)
    {
        var json = await Http.GetStringAsync(feedUrl, ct);
        UpdateOffer offer;
        try
        {
            // Missing or mistyped fields throw through the null-forgiving casts or parsing; each
            // such error becomes one InvalidDataException.
            var node = JsonNode.Parse(json)!;
            var file = node["file"]!;
            // The file address is resolved against the feed address, so a relative path works and
            // an absolute one replaces it.
            var url = new Uri(new Uri(feedUrl), (string)file["url"]!);
            offer = new UpdateOffer(Version.Parse((string)node["version"]!),
                new UpdateFile(url, (long)file["size"]!, (string)file["sha256"]!), (string?)node["notes"]);
        }
        catch (Exception ex) when (ex is JsonException or NullReferenceException or FormatException
                                     or ArgumentException or InvalidOperationException or OverflowException)
        {
            throw new InvalidDataException(Tr.T("El canal de actualizaciones no se entiende."), ex);
        }
        return Normalize(offer.Version) > Normalize(current) ? offer : null;
    }

    /// <summary>
    /// Version leaves unset Build and Revision as -1; clamping them to 0 makes 1.2 compare equal to
    /// 1.2.0, so neither counts as newer.
    /// </summary>
    static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>Baja el instalador a <paramref name="folder"/> y comprueba tamaño y SHA-256; si no
    /// coinciden, lo borra y lanza InvalidDataException.</summary>
    public static async Task<string> DownloadAsync(UpdateOffer offer, string folder, IProgress<double> progress,
        CancellationToken ct)
    {
        Directory.CreateDirectory(folder);
        var name = Path.GetFileName(offer.File.Url.AbsolutePath);
        // A URL path without a file name falls back to a name built from the version.
        var path = Path.Combine(folder, string.IsNullOrEmpty(name) ? $"MeldeRen-{offer.Version}.exe" : name);
        try
        {
            using var resp = await Http.GetAsync(offer.File.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long done = 0;
            await using (var body = await resp.Content.ReadAsStreamAsync(ct))
            await using (var file = File.Create(path))
            {
                var buffer = new byte[81920];
                int n;
                while ((n = await body.ReadAsync(buffer, ct)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, n), ct);
                    sha.AppendData(buffer, 0, n);
                    done += n;
                    // Progress is reported only when a size is known, and capped at 1 if more
                    // bytes arrive than announced.
                    if (offer.File.Size > 0) progress.Report(Math.Min(1, (double)done / offer.File.Size));
                }
            }
            // Both must match: the exact byte count and the hex hash, compared case-insensitively.
            if (done != offer.File.Size
                || !Convert.ToHexString(sha.GetHashAndReset()).Equals(offer.File.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(Tr.T("La actualización llegó dañada (no coincide con la publicada)."));
            return path;
        }
        catch
        {
            // Covers cancellation and network errors too, so no partial or mismatched installer
            // stays in the folder.
            File.Delete(path);
            throw;
        }
    }

    /// <summary>Arranca el instalador bajado.</summary>
    public static void LaunchInstaller(string path) =>
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path)! });
}
