/*
 * Picks the folder for a download by testing each category's optional filters (extension, weekday,
 * hours, site, size, name words, source) against facts about the download, and builds a readable
 * reason from the filters that passed. Route takes the first matching category, then the default
 * category, then the plain download folder. FolderFor may add a month or site subfolder to the
 * category folder, but only for pro users.
 */
using System.Globalization;
using MeldeRen.Core.Download;
using MeldeRen.Core.Localization;

namespace MeldeRen.Core.Config;

/// <summary>De dónde llegó la descarga.</summary>
public enum DownloadSource { Browser, Manual, Video }

/// <summary>
/// Read only by FolderFor, and only when pro is true.
/// </summary>
public enum SubfolderBy { None, Month, Site }

public static class FolderRules
{
    /// <summary>Las reglas inteligentes son de los usuarios que pagaron.</summary>
    public static bool IsActive(Category c, bool pro) => pro || !c.UsesProConditions;

    /// <summary>La carpeta a donde va una descarga, y por qué. Primero las reglas que tengo, luego la carpeta predeterminada.</summary>
    public static FolderMatch Route(this AppSettings s, DownloadFacts f, bool pro)
    {
        // Categories are tried in list order. The first one that has conditions, is active and
        // matches wins, so earlier categories take priority.
        foreach (var c in s.Categories)
        {
            if (!c.HasConditions || !IsActive(c, pro) || !Matches(c, f, out var reason)) continue;
            return new FolderMatch(c, s.FolderFor(c, f, pro), reason);
        }
        // The fallback is found by exact, case-sensitive name equality, and it skips the
        // conditions and pro checks that the loop applies.
        var fallback = s.Categories.FirstOrDefault(c => c.Name == s.DefaultCategory);
        if (fallback != null) return new FolderMatch(fallback, s.FolderFor(fallback, f, pro), Tr.T("carpeta predeterminada"));
        return new FolderMatch(null, s.DownloadFolder, Tr.T("ninguna carpeta la toma"));
    }

    // Todas las que estén puestas tienen que pasar; lo que no esté puesto, no importa.
    public static bool Matches(Category c, DownloadFacts f, out string reason)
    {
        // Each filter that passes adds one label, and the labels are joined with " · " into the
        // reason, for example "pdf · lunes".
        var parts = new List<string>();
        reason = "";

        if (c.Extensions.Count > 0)
        {
            // "Report.PDF" becomes "pdf". A file with no extension fails any category that lists
            // extensions.
            var ext = Path.GetExtension(f.FileName ?? "").TrimStart('.').ToLowerInvariant();
            if (ext.Length == 0 || c.Extensions.FirstOrDefault(p => Glob.IsMatch(p, ext)) == null) return false;
            parts.Add(ext);
        }
        if (c.Days.Count > 0)
        {
            if (!c.Days.Contains(f.Now.DayOfWeek)) return false;
            parts.Add(DayName(f.Now.DayOfWeek));
        }
        if (c.From != null || c.To != null)
        {
            if (!InHours(TimeOnly.FromDateTime(f.Now), c.From, c.To)) return false;
            // A missing bound is shown as 00:00 or 24:00.
            parts.Add($"{c.From?.ToString("HH:mm") ?? "00:00"}–{c.To?.ToString("HH:mm") ?? "24:00"}");
        }
        if (c.Sites.Count > 0)
        {
            // Both the download URL and the page URL are checked, so a file served from a CDN can
            // still match the page's site. Empty hosts are dropped.
            var hosts = new[] { HostOf(f.Url), HostOf(f.Page) }.Where(h => h.Length > 0).ToList();
            var hit = c.Sites.FirstOrDefault(p => hosts.Any(h => SiteMatches(p, h)));
            if (hit == null) return false;
            parts.Add(hit);
        }
        if (c.MinSizeMB != null || c.MaxSizeMB != null)
        {
            if (f.Size is not { } size) return false;   // sin tamaño no sé si aplica
            // Limits are in MB and compared in bytes, with both ends inclusive. For example, a
            // MinSizeMB of 5 means at least 5,242,880 bytes.
            if (c.MinSizeMB is { } min && size < min * 1024 * 1024) return false;
            if (c.MaxSizeMB is { } max && size > max * 1024 * 1024) return false;
            parts.Add(Tr.T("tamaño"));
        }
        if (c.NameWords.Count > 0)
        {
            var name = f.FileName ?? "";
            // Empty words are ignored. A match is a case-insensitive substring anywhere in the
            // file name.
            var hit = c.NameWords.FirstOrDefault(w => w.Length > 0 && name.Contains(w, StringComparison.OrdinalIgnoreCase));
            if (hit == null) return false;
            parts.Add($"«{hit}»");
        }
        if (c.Sources.Count > 0)
        {
            if (!c.Sources.Contains(f.Source)) return false;
            parts.Add(SourceName(f.Source));
        }
        reason = string.Join(" · ", parts);
        return parts.Count > 0;   // una regla sin ningún filtro no es una regla
    }

    /// <summary>«De 22:00 a 06:00» cruza la medianoche; sin horas, siempre.</summary>
    public static bool InHours(TimeOnly t, TimeOnly? from, TimeOnly? to)
    {
        // Start is inclusive and end is exclusive. For 22:00–06:00, a is greater than b, so 23:30
        // passes (t >= a) and 07:00 fails both sides.
        if (from is { } a && to is { } b) return a <= b ? t >= a && t < b : t >= a || t < b;
        if (from is { } start) return t >= start;
        if (to is { } end) return t < end;
        return true;
    }

    /// <summary>«youtube.com» coincide también con «www.youtube.com» y «m.youtube.com».</summary>
    public static bool SiteMatches(string pattern, string host)
    {
        pattern = pattern.Trim().ToLowerInvariant();
        // "*.site.com" is reduced to "site.com", which the checks below match against the bare
        // domain and every subdomain.
        if (pattern.StartsWith("*.", StringComparison.Ordinal)) pattern = pattern[2..];
        if (pattern.Length == 0) return false;
        host = host.ToLowerInvariant();
        // Exact host or any subdomain matches first. Otherwise Glob.IsMatch decides.
        return host == pattern || host.EndsWith("." + pattern, StringComparison.Ordinal) || Glob.IsMatch(pattern, host);
    }

    public static string HostOf(Uri? url)
    {
        if (url == null) return "";
        if (url.IsAbsoluteUri && url.Scheme == "blob" && Uri.TryCreate(url.OriginalString.Length > 5 ? url.OriginalString[5..] : "", UriKind.Absolute, out var inner))
            return inner.Host;
        return url.IsAbsoluteUri ? url.Host : "";
    }

    /// <summary>La subcarpeta es de los usuarios que pagaron; la base es la carpeta del usuario.</summary>
    public static string FolderFor(this AppSettings s, Category c, DownloadFacts f, bool pro)
    {
        // The base folder comes from the category name, and only the subfolder depends on pro.
        var folder = s.FolderFor(c.Name);
        if (!pro) return folder;
        return c.Subfolder switch
        {
            SubfolderBy.Month => Path.Combine(folder, f.Now.ToString("yyyy-MM", CultureInfo.InvariantCulture)),
            SubfolderBy.Site when HostOf(f.Url) is { Length: > 0 } host => Path.Combine(folder, FileNames.Sanitize(host)),
            _ => folder,
        };
    }

    public static string DayName(DayOfWeek d) => d switch
    {
        DayOfWeek.Monday => Tr.T("lunes"),
        DayOfWeek.Tuesday => Tr.T("martes"),
        DayOfWeek.Wednesday => Tr.T("miércoles"),
        DayOfWeek.Thursday => Tr.T("jueves"),
        DayOfWeek.Friday => Tr.T("viernes"),
        DayOfWeek.Saturday => Tr.T("sábado"),
        _ => Tr.T("domingo"),
    };

    public static string SourceName(DownloadSource s) => s switch
    {
        DownloadSource.Browser => Tr.T("del navegador"),
        DownloadSource.Video => Tr.T("video de un sitio"),
        _ => Tr.T("agregada a mano"),
    };
}
