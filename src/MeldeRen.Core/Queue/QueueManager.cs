/*
 * Keeps download queues: which tasks each holds and in what order, how many of a started queue run
 * at once, retries after errors, timed start and stop, and a rolling data quota. Pump is the
 * central step. It is called after saves, adds and starts, after each task's run ends and on every
 * tick. It starts pending tasks up to the limit and ends the queue once nothing is active, pending
 * or waiting to retry. Tick applies schedules and the quota, then pumps every queue. The queue
 * list and per-run sets sit under _lock, and events are raised outside it.
 */
using MeldeRen.Core.Download;
using MeldeRen.Core.Storage;

namespace MeldeRen.Core.Queue;

/// <summary>
/// Las colas: qué descargas tiene cada una y en qué orden, cuántas corren a la vez, la
/// programación (Pro) y el tope de datos por período.
/// </summary>
public sealed class QueueManager
{
    readonly DownloadManager _downloads;
    readonly SqliteDownloadStore _store;
    readonly Func<DateTime> _clock;
    readonly Lock _lock = new();
    readonly List<DownloadQueue> _queues;
    /// <summary>
    /// Ids of started queues; Pump does nothing for a queue not in this set.
    /// </summary>
    readonly HashSet<Guid> _running = [];
    /// <summary>
    /// Failures per task in the current run, cleared by Start and compared with the queue's
    /// Retries.
    /// </summary>
    readonly Dictionary<Guid, int> _attempts = [];
    /// <summary>
    /// Earliest time a failed task may be restarted, set to the clock plus RetryDelay on each
    /// error.
    /// </summary>
    readonly Dictionary<Guid, DateTime> _retryAt = [];
    // Las colas cuya corrida arrancó alguna descarga: solo esas avisan que terminaron.
    readonly HashSet<Guid> _startedSome = [];
    // Cuota: lo bajado en cada tick y lo visto de cada descarga.
    readonly List<(DateTime At, long Bytes)> _traffic = [];
    /// <summary>
    /// Last DownloadedBytes seen per task, so CheckQuota counts only the growth since the previous
    /// tick.
    /// </summary>
    readonly Dictionary<Guid, long> _seen = [];
    /// <summary>
    /// Tasks the quota paused; LeaveQuota restarts those still Paused.
    /// </summary>
    readonly List<DownloadTask> _pausedByQuota = [];
    /// <summary>
    /// While true, Pump starts nothing in any queue.
    /// </summary>
    bool _quotaReached;

    public QueueManager(DownloadManager downloads, SqliteDownloadStore store, Func<DateTime>? clock)
    {
        _downloads = downloads;
        _store = store;
        // Schedules and retry times are compared against this clock, which defaults to local time.
        _clock = clock ?? (() => DateTime.Now);
        _queues = store.LoadQueues().ToList();
        // The main queue must always exist; if storage lacks it, it is created at the front of the
        // list and saved.
        if (!_queues.Any(q => q.Id == DownloadQueue.MainId))
        {
            var main = DownloadQueue.CreateMain();
            _queues.Insert(0, main);
            store.SaveQueue(main);
        }
        // Seeding with the current byte counts keeps bytes downloaded before this manager existed
        // out of the first quota tick.
        foreach (var t in downloads.Tasks) _seen[t.Id] = t.State.DownloadedBytes;
        downloads.TaskStatusChanged += OnTaskStatusChanged;
        // A task whose run ended frees a slot in its queue, so the queue is pumped to fill it or
        // to end.
        downloads.RunEnded += t =>
        {
            if (t.State.QueueId is { } id) Pump(id);
        };
    }

    public event Action<DownloadQueue>? QueueFinished;
    /// <summary>true al llegar al tope (todo se pausa), false cuando vuelve a haber margen.</summary>
    public event Action<bool>? QuotaChanged;
    public event Action? QueuesChanged;

    /// <summary>Tope de descargas a la vez de cualquier cola; 0 = sin tope.</summary>
    public int MaxActiveCap { get; set; }
    public bool SchedulesEnabled { get; set; }
    public TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(10);
    public DownloadQuota Quota { get; set; } = new(false, 0, 0);

    public IReadOnlyList<DownloadQueue> Queues { get { lock (_lock) return _queues.ToList(); } }

    public DownloadQueue? Get(Guid id)
    {
        lock (_lock) return _queues.FirstOrDefault(q => q.Id == id);
    }

    public bool IsRunning(Guid id)
    {
        lock (_lock) return _running.Contains(id);
    }

    /// <summary>
    /// Reads the download list on each call, so it sees tasks moved or added anywhere.
    /// </summary>
    public IReadOnlyList<DownloadTask> ItemsOf(Guid id) =>
        _downloads.Tasks.Where(t => t.State.QueueId == id).OrderBy(t => t.State.QueueOrder).ToList();

    public DownloadQueue Create(string name)
    {
        var queue = new DownloadQueue { Id = Guid.NewGuid(), Name = name };
        Save(queue);
        return queue;
    }

    public void Save(DownloadQueue queue)
    {
        lock (_lock)
        {
            var i = _queues.FindIndex(q => q.Id == queue.Id);
            if (i >= 0) _queues[i] = queue;
            else _queues.Add(queue);
        }
        _store.SaveQueue(queue);
        QueuesChanged?.Invoke();
        // Pumping after a save lets a changed MaxActive take effect at once in a running queue.
        Pump(queue.Id);
    }

    /// <summary>Borra la cola; sus descargas siguen en la lista, fuera de toda cola. La principal no se borra.</summary>
    public async Task DeleteAsync(Guid id)
    {
        var queue = Get(id);
        if (queue is null || queue.IsMain) return;
        // Stopping first pauses its running and waiting items before they are detached from the
        // queue.
        await StopAsync(id);
        foreach (var t in ItemsOf(id)) t.Update(s => s with { QueueId = null });
        lock (_lock) _queues.Remove(queue);
        _store.DeleteQueue(id);
        QueuesChanged?.Invoke();
    }

    /// <summary>Al final de la cola; espera en pausa salvo que la cola esté corriendo.</summary>
    public void Add(DownloadTask task, Guid queueId)
    {
        // One past the highest order; an empty queue gives 0, so its first item gets 1.
        var last = ItemsOf(queueId).Select(t => t.State.QueueOrder).DefaultIfEmpty(0).Max();
        _downloads.Dequeue(task);
        task.Update(s => s with { QueueId = queueId, QueueOrder = last + 1 });
        // A waiting task becomes Paused, which IsPending counts as ready to start once this queue
        // runs.
        if (!task.IsRunning && task.Status is DownloadStatus.Queued) task.SetStatus(DownloadStatus.Paused);
        QueuesChanged?.Invoke();
        Pump(queueId);
    }

    /// <summary>Sube (-1) o baja (+1) un lugar dentro de su cola.</summary>
    public void Move(DownloadTask task, int direction)
    {
        if (task.State.QueueId is not { } id) return;
        var items = ItemsOf(id).ToList();
        // Math.Sign turns any direction into one step, so -5 moves up one place.
        int i = items.IndexOf(task), j = i + Math.Sign(direction);
        if (i < 0 || j < 0 || j >= items.Count) return;
        (items[i], items[j]) = (items[j], items[i]);
        // Renumbers the whole queue 1..n after the swap, updating only changed items, which also
        // closes gaps left by removed items.
        for (int k = 0; k < items.Count; k++)
        {
            var order = k + 1;
            if (items[k].State.QueueOrder != order) items[k].Update(s => s with { QueueOrder = order });
        }
        QueuesChanged?.Invoke();
    }

    public void RemoveFromQueue(DownloadTask task)
    {
        task.Update(s => s with { QueueId = null, QueueOrder = 0 });
        QueuesChanged?.Invoke();
    }

    public void Start(Guid id)
    {
        lock (_lock)
        {
            // An unknown queue, or one already running (Add returns false), is left as is, so a
            // second Start does not reset its run.
            if (!_queues.Any(q => q.Id == id) || !_running.Add(id)) return;
            // A new run starts with no record of starting anything and with every retry count and
            // wait cleared.
            _startedSome.Remove(id);
            foreach (var t in ItemsOf(id)) { _attempts.Remove(t.Id); _retryAt.Remove(t.Id); }
        }
        QueuesChanged?.Invoke();
        Pump(id);
    }

    public async Task StopAsync(Guid id)
    {
        lock (_lock)
        {
            // Removing the id first makes Pump ignore the queue while the pauses are awaited.
            if (!_running.Remove(id)) return;
        }
        await Task.WhenAll(ItemsOf(id).Where(t => t.IsRunning || t.Status == DownloadStatus.Queued).Select(t => t.PauseAsync()));
        QueuesChanged?.Invoke();
    }

    public void StartOnLaunch()
    {
        foreach (var q in Queues.Where(q => q.Schedule.StartOnAppLaunch)) Start(q.Id);
    }

    void OnTaskStatusChanged(DownloadTask task)
    {
        // Only errors in a running queue count; each one adds an attempt and pushes the next try
        // RetryDelay later.
        if (task.State.QueueId is not { } id || !IsRunning(id)) return;
        if (task.Status == DownloadStatus.Error)
        {
            lock (_lock)
            {
                _attempts[task.Id] = _attempts.GetValueOrDefault(task.Id) + 1;
                _retryAt[task.Id] = _clock() + RetryDelay;
            }
        }
    }

    /// <summary>
    /// With Retries 2, a task that failed twice is still pending once its wait passes; after a
    /// third failure, attempts 3 &gt; 2 drop it, so it no longer keeps the queue from ending.
    /// </summary>
    bool IsPending(DownloadTask t, DownloadQueue q, DateTime now) => !t.IsRunning && t.Status switch
    {
        DownloadStatus.Paused => true,
        DownloadStatus.Error => _attempts.GetValueOrDefault(t.Id) <= q.Retries
                                && (!_retryAt.TryGetValue(t.Id, out var at) || at <= now),
        _ => false,
    };

    /// <summary>Arranca lo que quepa de una cola que corre; si no queda nada, la termina.</summary>
    void Pump(Guid id)
    {
        DownloadQueue? finished = null;
        bool ended = false;
        var toStart = new List<DownloadTask>();
        lock (_lock)
        {
            var q = _queues.FirstOrDefault(x => x.Id == id);
            if (q is null || !_running.Contains(id) || _quotaReached) return;
            var now = _clock();
            var items = ItemsOf(id);
            // Las que esperan lugar en el manager (Queued) ya cuentan para el tope de la cola.
            int active = items.Count(t => t.IsRunning || t.Status == DownloadStatus.Queued);
            // With MaxActive 3, MaxActiveCap 2 and one active, the limit is 2 and one pending task
            // starts.
            int limit = q.MaxActive > 0 ? q.MaxActive : int.MaxValue;
            if (MaxActiveCap > 0) limit = Math.Min(limit, MaxActiveCap);
            var pending = items.Where(t => IsPending(t, q, now)).ToList();
            toStart.AddRange(pending.Take(Math.Max(0, limit - active)));
            // Recorded so QueueFinished fires only for runs that started something.
            if (toStart.Count > 0) _startedSome.Add(id);
            // Failed tasks still allowed a retry but not started now; one without a retry time
            // counts as due now.
            var waitingRetry = items.Where(t => !t.IsRunning && t.Status == DownloadStatus.Error
                                                && _attempts.GetValueOrDefault(t.Id) <= q.Retries && !toStart.Contains(t))
                                    .Select(t => _retryAt.GetValueOrDefault(t.Id, now)).ToList();
            if (waitingRetry.Count > 0)
            {
                // Se vuelve a mirar cuando toque el próximo reintento.
                var wait = waitingRetry.Min() - now;
                // Pumps again at the earliest retry time, at least 20 ms later; while any task
                // waits, the queue does not end.
                _ = Task.Delay(wait > TimeSpan.FromMilliseconds(20) ? wait : TimeSpan.FromMilliseconds(20)).ContinueWith(_ => Pump(id));
            }
            else if (active == 0 && pending.Count == 0)
            {
                // Nothing active, pending or waiting: the queue stops running, and only a run that
                // started something reports finishing.
                _running.Remove(id);
                ended = true;
                if (_startedSome.Remove(id)) finished = q;
            }
        }
        // Starts and events happen after the lock is released, since the handlers may call back
        // into this manager.
        foreach (var t in toStart) _ = t.StartAsync();
        if (ended) QueuesChanged?.Invoke();
        if (finished is not null) QueueFinished?.Invoke(finished);
    }

    /// <summary>Cada 10 s, desde un hilo del pool: la programación (Pro) y la cuota.</summary>
    public void Tick()
    {
        // A separate lock keeps ticks from overlapping without holding _lock, which Save, Start
        // and Pump take themselves.
        lock (_tickLock) TickLocked();
    }

    readonly Lock _tickLock = new();

    void TickLocked()
    {
        var now = _clock();
        if (SchedulesEnabled)
        {
            foreach (var q in Queues)
            {
                var s = q.Schedule;
                // OnceOn pins a single date; otherwise an empty Days list matches every day.
                bool IsDay(DateOnly d) => s.OnceOn is { } once ? once == d : s.Days.Count == 0 || s.Days.Contains(d.DayOfWeek);
                // Cada hora cuenta en el día en que cayó; la parada, en el día de su arranque (23:00 → 07:00).
                if (s.StartEnabled && DueOn(now, s.StartAt) is { } startDay && IsDay(startDay) && q.LastScheduledStart != startDay)
                {
                    // Saving the day first makes the start fire once per day, even though DueOn
                    // stays true over several ticks.
                    Save(q with { LastScheduledStart = startDay });
                    Start(q.Id);
                }
                // When the stop is earlier on the clock than the start, for instance 23:00 to
                // 07:00, a stop due on Tuesday is checked against Monday, when its run began.
                if (s.StopEnabled && DueOn(now, s.StopAt) is { } stopDay && IsDay(s.StopAt < s.StartAt ? stopDay.AddDays(-1) : stopDay)
                    && Get(q.Id) is { } current && current.LastScheduledStop != stopDay)
                {
                    // The queue is read again because the start above may have replaced it, so
                    // LastScheduledStart is kept.
                    Save(current with { LastScheduledStop = stopDay });
                    // Blocks this tick until the queue's downloads are paused.
                    StopAsync(q.Id).Wait();
                }
            }
        }
        CheckQuota(now);
        // Every queue is pumped each tick so due retries and quota or schedule changes take
        // effect.
        foreach (var id in Queues.Select(q => q.Id)) Pump(id);
    }

    /// <summary>El día en que cayó la hora, si llegó hace menos de un cuarto de hora (un tick perdido
    /// no la salta); null si no.</summary>
    static DateOnly? DueOn(DateTime now, TimeOnly at)
    {
        // TimeOnly subtraction wraps past midnight. At 00:05, a time of 23:55 gives 10 minutes and
        // the previous day. At 10:00, a time of 10:05 gives 23:55, which is not due.
        var since = TimeOnly.FromDateTime(now) - at;
        return since < TimeSpan.FromMinutes(15) ? DateOnly.FromDateTime(now - since) : null;
    }

    void CheckQuota(DateTime now)
    {
        long delta = 0;
        foreach (var t in _downloads.Tasks)
        {
            var bytes = t.State.DownloadedBytes;
            // A count that shrinks, as when a download starts over, adds nothing rather than a
            // negative amount.
            delta += Math.Max(0, bytes - _seen.GetValueOrDefault(t.Id));
            _seen[t.Id] = bytes;
        }
        var quota = Quota;
        if (delta > 0) _traffic.Add((now, delta));
        // Only traffic within the last Quota.Hours stays, giving a rolling window.
        _traffic.RemoveAll(x => x.At < now - TimeSpan.FromHours(quota.Hours));
        if (!quota.Enabled)
        {
            if (_quotaReached) LeaveQuota();
            return;
        }
        long used = _traffic.Sum(x => x.Bytes);
        // Megabytes to bytes: 500 gives 524,288,000.
        long limit = quota.Megabytes * 1024 * 1024;
        if (!_quotaReached && used >= limit)
        {
            // Every running download is paused, queued or not, and remembered, and the manager's
            // Held flag is set.
            var running = _downloads.Tasks.Where(t => t.IsRunning).ToList();
            lock (_lock)
            {
                _quotaReached = true;
                _pausedByQuota.AddRange(running);
            }
            _downloads.Held = true;
            Task.WhenAll(running.Select(t => t.PauseAsync())).Wait();
            QuotaChanged?.Invoke(true);
        }
        else if (_quotaReached && used < limit) LeaveQuota();
    }

    /// <summary>
    /// Runs when the window drops below the limit or the quota is turned off.
    /// </summary>
    void LeaveQuota()
    {
        List<DownloadTask> resume;
        lock (_lock)
        {
            _quotaReached = false;
            resume = _pausedByQuota.ToList();
            _pausedByQuota.Clear();
        }
        _downloads.Held = false;
        // Only tasks still Paused resume, so one changed in the meantime is left alone.
        foreach (var t in resume.Where(t => t.Status == DownloadStatus.Paused)) _ = t.StartAsync();
        QuotaChanged?.Invoke(false);
    }
}
