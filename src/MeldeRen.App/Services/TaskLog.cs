using System.IO;
using MeldeRen.Core.Download;
using MeldeRen.Core.Localization;

namespace MeldeRen.App.Services;

/// <summary>Lo que pasó con las descargas en esta sesión, para el Centro de actividad.</summary>
public sealed class TaskLog
{
    public sealed record Entry(DateTime Time, string Text, LogTone Tone);

    /// <summary>
    /// The log keeps at most 500 entries. The oldest one is dropped as each new entry goes past the
    /// cap.
    /// </summary>
    private const int Max = 500;
    private readonly List<Entry> _entries = [];

    public event Action<Entry>? Added;

    public IReadOnlyList<Entry> Entries
    {
        // This returns a copy, so callers can enumerate it without holding the lock while Add runs
        // on other threads.
        get { lock (_entries) return _entries.ToList(); }
    }

    public void Add(string text, LogTone tone)
    {
        var entry = new Entry(DateTime.Now, text, tone);
        lock (_entries)
        {
            _entries.Add(entry);
            if (_entries.Count > Max) _entries.RemoveAt(0);
        }
        // Added fires outside the lock, on whatever thread called Add. That can be a download
        // thread, not the UI thread.
        Added?.Invoke(entry);
    }

    public void Attach(DownloadManager downloads) => downloads.TaskStatusChanged += task =>
    {
        var s = task.State;
        // Name falls back in order: the file on disk, then the requested name, then the URL host.
        var name = Path.GetFileName(s.FilePath) ?? s.Request.FileName ?? s.Request.Url.Host;
        (string Text, LogTone Tone)? line = task.Status switch
        {
            DownloadStatus.Downloading => (Tr.T("Descargando {0}", name), LogTone.Normal),
            DownloadStatus.Completed => (Tr.T("Completada: {0}", name), LogTone.Ok),
            DownloadStatus.Paused => (Tr.T("En pausa: {0}", name), LogTone.Muted),
            DownloadStatus.Queued => (Tr.T("En cola: {0}", name), LogTone.Muted),
            DownloadStatus.Merging => (Tr.T("Uniendo las partes de {0}", name), LogTone.Normal),
            DownloadStatus.Error => (Tr.T("Error en {0}: {1}", name, s.Error ?? ""), LogTone.Error),
            DownloadStatus.Expired or DownloadStatus.Refused => (Tr.T("{0}: {1}", name, s.Error ?? ""), LogTone.Warn),
            _ => null,
        };
        if (line is { } l) Add(l.Text, l.Tone);
    };
}
