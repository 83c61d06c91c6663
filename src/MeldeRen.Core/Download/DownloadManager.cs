using MeldeRen.Core.Localization;
using MeldeRen.Core.Storage;

namespace MeldeRen.Core.Download;

/// <summary>
/// Todas las descargas: las crea, las guarda, y hace correr a la vez hasta <see cref="MaxActive"/>
/// de las que esperan en orden.
/// </summary>
public sealed class DownloadManager : IDisposable
{
    readonly SqliteDownloadStore _store;
    readonly Lock _lock = new();
    readonly List<DownloadTask> _tasks = [];
    readonly List<DownloadTask> _waiting = [];
    readonly List<DownloadTask> _interrupted = [];
    DownloadOptions _options;
    int _maxActive = 3;
    bool _disposed;

    public DownloadManager(SqliteDownloadStore store, HttpDownloadClient client, DownloadOptions options)
    {
        _store = store;
        Client = client;
        _options = options;
        OptionsLimiter.BytesPerSecond = options.SpeedLimit;
        foreach (var state in store.LoadAll().OrderBy(s => s.CreatedAt))
        {
            var left = state.Status is DownloadStatus.Queued or DownloadStatus.Connecting
                or DownloadStatus.Downloading or DownloadStatus.Merging;
            var task = new DownloadTask(this, left ? state with { Status = DownloadStatus.Paused } : state);
            _tasks.Add(task);
            if (left) _interrupted.Add(task);
        }
    }

    public event Action<DownloadTask>? TaskStatusChanged;

    public HttpDownloadClient Client { get; }
    public BrowserBridge Bridge { get; } = new();
    /// <summary>Tope de velocidad que comparten todas las descargas.</summary>
    public SpeedLimiter GlobalLimiter { get; } = new();
    internal SpeedLimiter OptionsLimiter { get; } = new();

    public DownloadOptions Options
    {
        get => _options;
        set
        {
            _options = value;
            OptionsLimiter.BytesPerSecond = value.SpeedLimit;
        }
    }

    /// <summary>Descargas a la vez de las que esperan su lugar; 0 o menos, sin límite.</summary>
    public int MaxActive
    {
        get => _maxActive;
        set
        {
            _maxActive = value;
            Pump();
        }
    }

    /// <summary>Mientras está puesto (tope de datos alcanzado) no arranca ninguna de las que esperan.</summary>
    internal bool Held
    {
        get => _held;
        set
        {
            _held = value;
            Pump();
        }
    }
    bool _held;

    public IReadOnlyList<DownloadTask> Tasks { get { lock (_lock) return _tasks.ToList(); } }

    /// <summary>Las que la última vez quedaron bajando o esperando.</summary>
    public IReadOnlyList<DownloadTask> Interrupted { get { lock (_lock) return _interrupted.ToList(); } }

    public DownloadTask? FindByUrl(Uri url)
    {
        lock (_lock) return _tasks.FirstOrDefault(t => t.State.Request.Url == url);
    }

    public DownloadTask Add(DownloadRequest request, bool autoStart)
    {
        var task = new DownloadTask(this, new DownloadState
        {
            Id = Guid.NewGuid(), Request = request, Status = DownloadStatus.Paused,
        });
        lock (_lock) _tasks.Add(task);
        Persist(task.State);
        if (autoStart) Enqueue(task);
        return task;
    }

    /// <summary>A la espera de un lugar; arranca cuando lo haya.</summary>
    public void Enqueue(DownloadTask task)
    {
        if (task.IsRunning) return;
        lock (_lock)
        {
            _interrupted.Remove(task);
            if (!_waiting.Contains(task)) _waiting.Add(task);
        }
        task.SetStatus(DownloadStatus.Queued);
        Pump();
    }

    internal void Dequeue(DownloadTask task)
    {
        lock (_lock)
        {
            _waiting.Remove(task);
            _interrupted.Remove(task);
        }
    }

    bool HasRoom() => _maxActive <= 0 || _tasks.Count(t => t.IsRunning) < _maxActive;

    /// <summary>Arranca ya si hay lugar; si no, la deja esperando el suyo.</summary>
    internal Task StartOrWait(DownloadTask task)
    {
        lock (_lock)
        {
            // Dentro del candado: dos arranques a la vez no cuentan el mismo lugar libre.
            if (task.IsRunning || HasRoom()) return task.Run();
        }
        Enqueue(task);
        return Task.CompletedTask;
    }

    void Pump()
    {
        lock (_lock)
        {
            if (_disposed || _held) return;
            while (_waiting.FirstOrDefault() is { } next && HasRoom())
            {
                _waiting.Remove(next);
                _ = next.Run();
            }
        }
    }

    /// <summary>Una transferencia terminó (completa, en pausa o con error): hay un lugar libre.</summary>
    internal event Action<DownloadTask>? RunEnded;

    internal void OnRunEnded(DownloadTask task)
    {
        Pump();
        RunEnded?.Invoke(task);
    }

    internal void Persist(DownloadState state)
    {
        lock (_lock)
        {
            if (!_tasks.Any(t => t.Id == state.Id)) return;
        }
        _store.Save(state);
    }

    internal void RaiseStatus(DownloadTask task) => TaskStatusChanged?.Invoke(task);

    /// <summary>
    /// El destino de una descarga nueva: la carpeta pedida y el nombre pedido, el del servidor o el
    /// de la dirección. Si ya está ocupado, otro libre y una nota; con SkipExisting, el archivo que
    /// ya estaba y Skip (no se baja).
    /// </summary>
    internal (string Path, string? Note, bool Skip) ChooseTarget(DownloadTask task, DownloadRequest request, ProbeResult probe)
    {
        var folder = request.Directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        var name = FileNames.Sanitize(request.FileName ?? probe.FileName ?? FileNames.FromUrl(probe.Url) ?? "descarga");
        Directory.CreateDirectory(folder);
        var wanted = Path.Combine(folder, name);
        lock (_lock)
        {
            bool Taken(string p) => File.Exists(p) || File.Exists(p + ".part") || _tasks.Any(t => t != task
                && string.Equals(t.State.FilePath, p, StringComparison.OrdinalIgnoreCase));
            if (!Taken(wanted)) return (wanted, null, false);
            if (File.Exists(wanted) && Options.SkipExisting)
                return (wanted, Tr.T("«{0}» ya estaba en la carpeta: no se volvió a descargar.", name), true);
            var free = FileNames.FreePath(wanted, Taken);
            return (free, Tr.T("Ya había un archivo «{0}»: se guardó como «{1}».", name, Path.GetFileName(free)), false);
        }
    }

    public async Task PauseAllAsync()
    {
        var tasks = Tasks;
        lock (_lock) _waiting.Clear();
        await Task.WhenAll(tasks.Select(t => t.PauseAsync()));
    }

    /// <summary>La saca de la lista; lo bajado a medias se borra, y el archivo terminado también
    /// con <paramref name="deleteFile"/>.</summary>
    public async Task RemoveAsync(Guid id, bool deleteFile)
    {
        var task = Tasks.FirstOrDefault(t => t.Id == id);
        if (task is null) return;
        Dequeue(task);
        await task.ShutdownAsync();
        lock (_lock) _tasks.Remove(task);
        _store.Delete(id);
        if (task.State.FilePath is { } path)
        {
            TryDelete(path + ".part");
            if (deleteFile) TryDelete(path);
        }
        Pump();
    }

    static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>La misma petición al mismo destino, bajada de cero.</summary>
    public async Task RedownloadAsync(Guid id)
    {
        var task = Tasks.FirstOrDefault(t => t.Id == id);
        if (task is null) return;
        Dequeue(task);
        await task.ShutdownAsync();
        var path = task.State.FilePath;
        if (path is not null) TryDelete(path + ".part");
        task.Reset(path is not null && !File.Exists(path) ? Path.GetFileName(path) : null);
        Enqueue(task);
    }

    /// <summary>Saca de la lista las terminadas hace más de <paramref name="days"/> días (0: ninguna).</summary>
    public Task PurgeHistoryAsync(int days)
    {
        if (days <= 0) return Task.CompletedTask;
        var limit = DateTimeOffset.Now.AddDays(-days);
        List<DownloadTask> old;
        lock (_lock)
        {
            old = _tasks.Where(t => t.Status == DownloadStatus.Completed && (t.State.CompletedAt ?? t.State.CreatedAt) < limit).ToList();
            foreach (var t in old) _tasks.Remove(t);
        }
        foreach (var t in old) _store.Delete(t.Id);
        return Task.CompletedTask;
    }

    /// <summary>Detiene todo y guarda; lo que corría queda como interrumpido para el próximo arranque.</summary>
    public void Dispose()
    {
        List<DownloadTask> tasks;
        lock (_lock)
        {
            _disposed = true;
            tasks = _tasks.ToList();
        }
        Task.WhenAll(tasks.Select(t => t.ShutdownAsync())).Wait(TimeSpan.FromSeconds(5));
        Client.Dispose();
    }
}
