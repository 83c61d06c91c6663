/*
 * Turns the text of an HLS playlist into lists of variants, renditions and segments in one pass
 * over its lines, resolving each URI against the playlist's own address. Tag lines only set
 * pending state: a stream-info tag makes the next URI line a variant, while the current duration,
 * byte range, key and map are attached to the next URI line that becomes a segment. Key and map
 * stay in force for later segments until another tag replaces them, while a byte range applies to
 * one segment only. Pick then chooses one variant from the parsed list.
 */
using System.Security.Cryptography;

namespace MeldeRen.Core.Media;

/// <summary>Rango de bytes: desplazamiento y longitud dentro de un recurso.</summary>
public sealed record ByteRange(long Offset, long Length);

/// <summary>Cifrado de los segmentos: método, URI de la clave y vector de inicialización.</summary>
public sealed record HlsKey(string Method, Uri? Uri, byte[]? Iv);

/// <summary>Mapa de inicialización: cabecera que precede a los segmentos (CMAF).</summary>
public sealed record HlsMap(Uri Uri, ByteRange? Range);

/// <summary>Una calidad de la lista maestra.</summary>
public sealed record HlsVariant(Uri Uri, long Bandwidth, int? Width, int? Height, string? AudioGroup, string? Codecs);

/// <summary>Una pista aparte de la lista maestra (EXT-X-MEDIA), por ejemplo el audio.</summary>
public sealed record HlsRendition(string Type, string GroupId, string? Name, Uri? Uri, bool IsDefault);

/// <summary>
/// Una lista HLS leída: la maestra trae calidades y pistas; la de medios, sus partes con rango,
/// clave AES-128 y mapa de inicialización. Las direcciones relativas quedan resueltas.
/// </summary>
public sealed class HlsPlaylist
{
    /// <summary>
    /// A playlist counts as master as soon as one URI line followed a stream-info tag.
    /// </summary>
    public bool IsMaster => Variants.Count > 0;
    public IReadOnlyList<HlsVariant> Variants { get; private init; } = [];
    public IReadOnlyList<HlsRendition> Renditions { get; private init; } = [];
    public IReadOnlyList<HlsSegment> Segments { get; private init; } = [];

    public static HlsPlaylist Parse(string text, Uri baseUri)
    {
        var variants = new List<HlsVariant>();
        var renditions = new List<HlsRendition>();
        var segments = new List<HlsSegment>();
        // Segment numbering starts at the media-sequence value, or 0 without that tag, and goes up
        // by one per segment.
        long sequence = 0;
        double duration = 0;
        ByteRange? range = null;
        // End of the last ranged segment; it becomes the offset when a byte-range tag gives only a
        // length.
        long nextOffset = 0;
        HlsKey? key = null;
        HlsMap? map = null;
        Dictionary<string, string>? streamInf = null;

        // Trimming each line after splitting on '\n' also drops the '\r' of CRLF text.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith('#'))
            {
                var colon = line.IndexOf(':');
                var tag = colon < 0 ? line : line[..colon];
                var value = colon < 0 ? "" : line[(colon + 1)..];
                switch (tag)
                {
                    case "#EXT-X-STREAM-INF":
                        streamInf = Attributes(value);
                        break;
                    case "#EXT-X-MEDIA":
                        var m = Attributes(value);
                        renditions.Add(new HlsRendition(m.GetValueOrDefault("TYPE", ""), m.GetValueOrDefault("GROUP-ID", ""),
                            m.GetValueOrDefault("NAME"), m.TryGetValue("URI", out var mu) ? new Uri(baseUri, mu) : null,
                            m.GetValueOrDefault("DEFAULT") == "YES"));
                        break;
                    case "#EXT-X-MEDIA-SEQUENCE":
                        sequence = long.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "#EXTINF":
                        // Only the number before the first comma is kept; the title after it is
                        // dropped.
                        duration = double.Parse(value.Split(',')[0], System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "#EXT-X-BYTERANGE":
                        range = Range(value, nextOffset);
                        break;
                    case "#EXT-X-KEY":
                        var k = Attributes(value);
                        var method = k.GetValueOrDefault("METHOD", "NONE");
                        // METHOD=NONE clears the key, so the segments after it carry no key.
                        key = method == "NONE" ? null : new HlsKey(method,
                            k.TryGetValue("URI", out var ku) ? new Uri(baseUri, ku) : null,
                            k.TryGetValue("IV", out var iv) ? Convert.FromHexString(iv[2..].PadLeft(32, '0')) : null);
                        break;
                    case "#EXT-X-MAP":
                        var mp = Attributes(value);
                        // A map range given only as a length starts at offset 0.
                        map = new HlsMap(new Uri(baseUri, mp["URI"]), mp.TryGetValue("BYTERANGE", out var br) ? Range(br, 0) : null);
                        break;
                }
                continue;
            }
            var uri = new Uri(baseUri, line);
            if (streamInf is not null)
            {
                int? w = null, h = null;
                // A RESOLUTION that does not split into exactly two parts on 'x' leaves width and
                // height null.
                if (streamInf.TryGetValue("RESOLUTION", out var res) && res.Split('x') is [var ws, var hs])
                {
                    w = int.Parse(ws);
                    h = int.Parse(hs);
                }
                // A missing or unreadable BANDWIDTH becomes 0.
                variants.Add(new HlsVariant(uri, long.TryParse(streamInf.GetValueOrDefault("BANDWIDTH"), out var bw) ? bw : 0,
                    w, h, streamInf.GetValueOrDefault("AUDIO"), streamInf.GetValueOrDefault("CODECS")));
                streamInf = null;
                continue;
            }
            segments.Add(new HlsSegment(uri, duration, sequence++, range, key, map));
            // Example: "1000@0" then "500" gives a first segment at offset 0, length 1000, and a
            // second at offset 1000, length 500; an unranged segment leaves nextOffset as it was.
            if (range is not null) nextOffset = range.Offset + range.Length;
            range = null;
        }
        return new HlsPlaylist { Variants = variants, Renditions = renditions, Segments = segments };
    }

    /// <summary>"n@o", o solo "n" a continuación del rango anterior.</summary>
    static ByteRange Range(string value, long next)
    {
        // Quotes are trimmed because the map's BYTERANGE arrives as a quoted attribute; the length
        // comes before the @ and the offset after it.
        var parts = value.Trim('"').Split('@');
        return new ByteRange(parts.Length > 1 ? long.Parse(parts[1]) : next, long.Parse(parts[0]));
    }

    static Dictionary<string, string> Attributes(string list)
    {
        // Names match without regard to case, and a repeated name keeps its last value.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int i = 0;
        while (i < list.Length)
        {
            int eq = list.IndexOf('=', i);
            if (eq < 0) break;
            var name = list[i..eq].Trim();
            string value;
            // A quoted value may hold commas: in CODECS="avc1,mp4a",BANDWIDTH=800 the value runs
            // to the closing quote, and parsing resumes after the comma that follows it.
            if (eq + 1 < list.Length && list[eq + 1] == '"')
            {
                int close = list.IndexOf('"', eq + 2);
                if (close < 0) close = list.Length;
                value = list[(eq + 2)..close];
                // With no closing quote, close equals the length, and Math.Min keeps the search
                // start inside the string.
                i = list.IndexOf(',', Math.Min(close, list.Length - 1)) is var c and >= 0 ? c + 1 : list.Length;
            }
            else
            {
                int c = list.IndexOf(',', eq);
                value = c < 0 ? list[(eq + 1)..] : list[(eq + 1)..c];
                i = c < 0 ? list.Length : c + 1;
            }
            result[name] = value;
        }
        return result;
    }

    /// <summary>
    /// La calidad que pide <paramref name="format"/>, con el sentido de
    /// <see cref="YtDlp.FormatSelector"/>: "1080"/"720" la mejor hasta esa altura (si no hay, la
    /// mejor), "audio" la de solo audio si hay, "best" (o cualquier otro) la mejor.
    /// </summary>
    public HlsVariant? Pick(string? format)
    {
        // Variants without a height sort last, since they count as height 0; bandwidth breaks
        // ties.
        var best = Variants.OrderByDescending(v => v.Height ?? 0).ThenByDescending(v => v.Bandwidth).ToList();
        if (best.Count == 0) return null;
        return format switch
        {
            "1080" or "720" => best.FirstOrDefault(v => v.Height <= int.Parse(format!)) ?? best[0],
            "audio" => Variants.Where(v => v.Height is null && v.Codecs?.Contains("avc") != true)
                           .OrderByDescending(v => v.Bandwidth).FirstOrDefault() ?? best[0],
            _ => best[0],
        };
    }
}
