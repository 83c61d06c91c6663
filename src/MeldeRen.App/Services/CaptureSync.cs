/*
 * Converts the app settings into the configuration sent to the browser, and merges a configuration
 * coming back from the browser into the settings. From resolves the theme to dark or light and
 * writes enums and the accent colour as strings. Apply is its partial inverse: it keeps the
 * current value for every field that comes back null, missing or unrecognized.
 */
using System.Linq;
using MeldeRen.Core.Config;
using MeldeRen.Core.Download;
using MeldeRen.Core.Ipc;
using MeldeRen.Core.Queue;

namespace MeldeRen.App.Services;
public static class CaptureSync
{
    ///<summary>Lo que el navegador necesita saber de la app.</summary>
    public static CaptureConfig From(AppSettings s)
    {
        var dark = ThemeManager.ResolvesDark(s.Theme);
        var a = ThemeManager.Accents.FirstOrDefault(a => a.Key == s.Accent);
        // A null Key means no accent matched the saved one, so the first accent is used instead.
        if(a.Key == null) a = ThemeManager.Accents[0];
        // Only the accent variant for the resolved theme is sent.
        var color = dark ? a.Dark : a.Light;
        // The colour is written as lowercase hex, so R=255, G=128, B=0 gives "#ff8000". Any
        // VideoButton other than Full or Off is sent as "mini".
        return new CaptureConfig {
            Enabled          = s.CaptureEnabled,
            Types            = new() { ["video"]=s.CaptureVideo, ["audio"]=s.CaptureAudio, ["archives"]=s.CaptureArchives,
                                       ["documents"]=s.CaptureDocuments, ["programs"]=s.CapturePrograms, ["other"]=s.CaptureOther },
            OtherExtensions   = s.CaptureOtherExtensions,
            ExcludedHosts     = s.ExcludedSites.ToList(),
            BypassKey         = s.CaptureBypassKey,
            Overlay           = s.VideoButton switch { VideoButton.Full=>"full", VideoButton.Off=>"off", _=>"mini" },
            DetectMedia       = s.CaptureDetectLinks,
            Hls               = s.CaptureHls,
            Notify            = s.CaptureNotify,
            UseYtDlp          = s.UseYtDlp,
            Theme             = dark ? "dark" : "light",
            Accent            = $"#{color.R:x2}{color.G:x2}{color.B:x2}",
            Language          = Localizer.Resolve(s.Language),
        };
    }

    /// <summary>Aplica al ajuste lo que el navegador cambió desde su botón — solo
    /// los campos que vinieron; el resto queda como estaba.</summary>
    public static AppSettings Apply(AppSettings s, CaptureConfig c)
    {
        // Returns a copy of s. A bypass key outside the four accepted names, or an unknown overlay
        // string, leaves the current value.
        return s with {
            CaptureEnabled        = c.Enabled ?? s.CaptureEnabled,
            CaptureVideo          = Type("video", s.CaptureVideo),
            CaptureAudio          = Type("audio", s.CaptureAudio),
            CaptureArchives       = Type("archives", s.CaptureArchives),
            CaptureDocuments      = Type("documents", s.CaptureDocuments),
            CapturePrograms       = Type("programs", s.CapturePrograms),
            CaptureOther          = Type("other", s.CaptureOther),
            CaptureOtherExtensions= c.OtherExtensions ?? s.CaptureOtherExtensions,
            ExcludedSites         = c.ExcludedHosts ?? s.ExcludedSites,
            CaptureBypassKey      = c.BypassKey is "alt"or"ctrl"or"shift"or"none" ? c.BypassKey : s.CaptureBypassKey,
            VideoButton           = c.Overlay switch {
                "mini"=>VideoButton.Mini, "full"=>VideoButton.Full, "off"=>VideoButton.Off, _=>s.VideoButton },
            CaptureDetectLinks    = c.DetectMedia ?? s.CaptureDetectLinks,
            CaptureHls            = c.Hls ?? s.CaptureHls,
            CaptureNotify         = c.Notify ?? s.CaptureNotify,
            UseYtDlp              = c.UseYtDlp ?? s.UseYtDlp,
        };
        // Keeps the current flag when Types is null or lacks the key, so {"video": false} changes
        // only video capture.
        bool Type(string key, bool current) => c.Types is not null && c.Types.TryGetValue(key, out var v) ? v : current;
    }
}
