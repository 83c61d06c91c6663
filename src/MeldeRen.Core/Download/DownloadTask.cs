using MeldeRen.Core.Localization;

namespace MeldeRen.Core.Download;

/// <summary>
/// Una descarga: su estado guardado y, mientras corre, la transferencia. Los cambios de estado
/// se guardan y se avisan por <see cref="DownloadManager.TaskStatusChanged"/>.
/// </summary>
public sealed partial class DownloadTask
{
    readonly DownloadManager _owner;
    readonly Lock _lock = new();
    DownloadState _state;
    CancellationTokenSource? _cts;
    Task _run = Task.CompletedTask;
    bool _shutdown;

    // Lo que cambia mientras corre; se vuelca al estado al guardar.
    LiveSegment[] _live = [];
    long _downloaded;
    int _active;
    int _connectionLimit;
    double _speed;

    internal SpeedLimiter Limiter { get; } = new();

    internal DownloadTask(DownloadManager owner, DownloadState state)
    {
        _owner = owner;
        _state = state;
        _downloaded = state.DownloadedBytes;
        _live = state.Segments.Select(s => new LiveSegment(s.Start, s.Length, s.Done)).ToArray();
    }

    public Guid Id => _state.Id;
    public DownloadStatus Status => _state.Status;

    /// <summary>Hay una transferencia en marcha (no cuenta la que espera en la cola).</summary>
    public bool IsRunning => !_run.IsCompleted;

    /// <summary>Tope propio en bytes por segundo; 0 = sin tope.</summary>
    public long SpeedLimit
    {
        get => Limiter.BytesPerSecond;
        set => Limiter.BytesPerSecond = Math.Max(0, value);
    }

    /// <summary>El estado con el avance de este momento.</summary>
    public DownloadState State
    {
        get
        {
            lock (_lock) return _state with { Segments = Snapshot(), DownloadedBytes = Interlocked.Read(ref _downloaded) };
        }
    }

    SegmentState[] Snapshot() => _live.Select(s => new SegmentState(s.Start, s.Length, Interlocked.Read(ref s.Done))).ToArray();

    public DownloadProgress GetProgress()
    {
        var s = State;
        var done = s.DownloadedBytes;
        double? fraction = s.Status == DownloadStatus.Completed ? 1
            : s.MediaSegmentsTotal > 0 ? (double)s.MediaSegmentsDone / s.MediaSegmentsTotal
            : s.TotalBytes is > 0 and var total ? Math.Min(1, (double)done / total) : null;
        var speed = IsRunning ? _speed : 0;
        TimeSpan? eta = speed > 1 && s.TotalBytes is { } t && t > done && s.MediaSegmentsTotal == 0
            ? TimeSpan.FromSeconds((t - done) / speed)
            : speed > 1 && fraction is > 0 and < 1 && s.MediaSegmentsTotal > 0
                ? TimeSpan.FromSeconds(done * (1 - fraction.Value) / fraction.Value / speed) : null;
        return new DownloadProgress
        {
            Status = s.Status,
            DownloadedBytes = done,
            TotalBytes = s.TotalBytes,
            Fraction = fraction,
            BytesPerSecond = speed,
            Eta = eta,
            ActiveConnections = IsRunning ? _active : 0,
            ConnectionLimit = _connectionLimit,
            MediaSegmentsTotal = s.MediaSegmentsTotal,
            MediaSegmentsDone = s.MediaSegmentsDone,
            Segments = s.Segments,
            MapUnits = s.MediaSegmentsTotal > 0 ? s.MediaSegmentsTotal : s.TotalBytes ?? s.Segments.Sum(x => x.Done),
        };
    }

    /// <summary>Arranca o reanuda. Si ya corren <see cref="DownloadManager.MaxActive"/>, espera su lugar
    /// en la lista (Queued) y la tarea termina enseguida; si no, termina cuando la transferencia se
    /// detiene (completa, en pausa o con error).</summary>
    public Task StartAsync() => _owner.StartOrWait(this);

    /// <summary>Arranca ya; solo el manager, que lleva la cuenta de las que corren.</summary>
    internal Task Run()
    {
        lock (_lock)
        {
            if (IsRunning) return _run;
            _owner.Dequeue(this);
            _shutdown = false;
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            _run = Task.Run(() => RunAsync(ct));
            // Después de que la tarea terminó del todo, para que ya no cuente como en marcha.
            _run.ContinueWith(_ => _owner.OnRunEnded(this), TaskScheduler.Default);
            return _run;
        }
    }

    public async Task PauseAsync()
    {
        Task run;
        lock (_lock)
        {
            run = _run;
            _cts?.Cancel();
        }
        await run;
        if (Status == DownloadStatus.Queued)
        {
            _owner.Dequeue(this);
            SetStatus(DownloadStatus.Paused);
        }
    }

    /// <summary>Al cerrar la app: se detiene y guarda, pero el estado queda como estaba para
    /// que el próximo arranque sepa que quedó a medias.</summary>
    internal Task ShutdownAsync()
    {
        lock (_lock)
        {
            _shutdown = true;
            _cts?.Cancel();
            return _run;
        }
    }

    public void SetTags(IEnumerable<string> tags) =>
        Update(s => s with { Tags = tags.Where(t => t.Length > 0).Distinct().ToList() });

    public void SetCategory(string? category) =>
        Update(s => s with { Request = s.Request with { Category = category } });

    public void UpdateRequest(DownloadRequest request) => Update(s => s with { Request = request });

    /// <summary>El archivo terminado se movió a <paramref name="newPath"/>.</summary>
    public void Relocate(string newPath, string? category) => Update(s => s with
    {
        FilePath = newPath,
        Request = s.Request with { Directory = Path.GetDirectoryName(newPath), Category = category },
    });

    internal void Update(Func<DownloadState, DownloadState> change)
    {
        DownloadState saved;
        lock (_lock)
        {
            _state = change(_state with { Segments = Snapshot(), DownloadedBytes = Interlocked.Read(ref _downloaded) });
            saved = _state;
        }
        _owner.Persist(saved);
    }

    internal void SetStatus(DownloadStatus status, Func<DownloadState, DownloadState>? change = null)
    {
        var before = Status;
        Update(s => (change?.Invoke(s) ?? s) with { Status = status });
        if (before != status || status is DownloadStatus.Error) _owner.RaiseStatus(this);
    }

    /// <summary>Vuelve a cero para bajarla de nuevo (misma petición y mismo destino).</summary>
    internal void Reset(string? replaces)
    {
        lock (_lock)
        {
            _live = [];
            _downloaded = 0;
        }
        Update(s => s with
        {
            Segments = [], DownloadedBytes = 0, MediaSegmentsDone = 0, MediaSegmentsTotal = 0,
            Error = null, ErrorCode = null, Note = null, CompletedAt = null, ReplacesFile = replaces,
            ETag = null, LastModified = null, TotalBytes = null,
        });
    }

    async Task RunAsync(CancellationToken ct)
    {
        _speed = 0;
        try
        {
            SetStatus(DownloadStatus.Connecting, s => s with { Error = null, ErrorCode = null });
            await RunKindAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            if (_shutdown) Update(s => s);
            else SetStatus(DownloadStatus.Paused);
        }
        catch (Exception ex)
        {
            Fail(ex);
        }
        finally
        {
            _active = 0;
        }
    }

    internal void Complete(string? note = null)
    {
        var total = Interlocked.Read(ref _downloaded);
        SetStatus(DownloadStatus.Completed, s => s with
        {
            CompletedAt = DateTimeOffset.Now,
            TotalBytes = s.MediaSegmentsTotal > 0 ? total : s.TotalBytes ?? total,
            DownloadedBytes = total,
            Note = note ?? s.Note,
            MediaSegmentsDone = s.MediaSegmentsTotal,
        });
    }

    void Fail(Exception ex)
    {
        var request = _state.Request;
        if (ex is HttpRequestException { StatusCode: System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.Gone }
            && request.FromBrowser)
        {
            SetStatus(DownloadStatus.Expired, s => s with
            {
                Error = Tr.T("El enlace venció: volvé a hacer clic en la página para renovarlo."),
                ErrorCode = "expired",
            });
            return;
        }
        if (ex is DownloadException { Code: "refused" })
        {
            SetStatus(DownloadStatus.Refused, s => s with { Error = ex.Message, ErrorCode = "refused" });
            return;
        }
        SetStatus(DownloadStatus.Error, s => s with { Error = ErrorText.Describe(ex), ErrorCode = CodeOf(ex) });
    }

    static string CodeOf(Exception ex) => ex switch
    {
        DownloadException { Code: { } code } => code,
        IOException io when ErrorText.IsPermanentDiskProblem(io) && io is not (DirectoryNotFoundException or PathTooLongException) => "no-space",
        UnauthorizedAccessException or PathTooLongException or DirectoryNotFoundException => "disk",
        HttpRequestException { StatusCode: System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Gone } => "moved",
        HttpRequestException { StatusCode: not null } => "http",
        InvalidDataException or System.Net.ProtocolViolationException => "protocol",
        TimeoutException or OperationCanceledException => "timeout",
        _ => "network",
    };

    internal sealed class LiveSegment(long start, long length, long done)
    {
        public readonly long Start = start;
        public long Length = length;
        public long Done = done;
        public bool IsComplete => Length >= 0 && Interlocked.Read(ref Done) >= Length;
    }
}
