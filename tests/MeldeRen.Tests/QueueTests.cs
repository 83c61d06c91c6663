/*
 * Exercises the queue layer that sits over the download manager. Each test builds a manager, store
 * and directory with NewManager, wraps them in a QueueManager and adds paused tasks to a queue. It
 * then drives the queue through Start, Tick or StopAsync. Concurrency is measured by recounting
 * running tasks on every TaskStatusChanged, and completion is awaited by polling with Until. The
 * schedule and quota tests pass a lambda over a local variable as the clock, so time moves only
 * when the test reassigns it and calls Tick.
 */
using MeldeRen.Core.Download;
using MeldeRen.Core.Queue;
using static MeldeRen.Tests.EngineTests;

namespace MeldeRen.Tests;

public class QueueTests
{
    /// <summary>
    /// Polls the condition every 20 ms and throws TimeoutException once the deadline passes, so a
    /// stuck queue fails the test instead of hanging it; the default allows 30 seconds.
    /// </summary>
    static async Task Until(Func<bool> done, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException();
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Wraps Serve with a 16 KiB chunk size and a delay, so transfers last long enough for running
    /// tasks to overlap and be counted.
    /// </summary>
    static LocalServer Slow(byte[] data, int delayMs = 15) => new((me, ctx) => me.Serve(ctx, data, chunk: 16 * 1024, delayMs: delayMs));

    [Fact]
    public async Task QueueWithMaxActiveOne_RunsInTurn_AndFinishesOnce()
    {
        var data = Data(200 * 1024);
        using var srv = Slow(data, 5);
        var (m, store, dir) = NewManager();
        var queues = new QueueManager(m, store, null);
        var q = queues.Create("Noche");
        int finished = 0, most = 0;
        queues.QueueFinished += f => { if (f.Id == q.Id) Interlocked.Increment(ref finished); };
        // Keeps the peak number of running tasks seen at any status change; the lock serialises
        // handlers that may fire on different threads.
        m.TaskStatusChanged += _ => { lock (queues) most = Math.Max(most, m.Tasks.Count(t => t.IsRunning)); };
        queues.Start(q.Id); // vacía: termina sin avisar, nada que festejar ni apagar
        Assert.False(queues.IsRunning(q.Id));
        var tasks = Enumerable.Range(1, 3).Select(i =>
        {
            // With autoStart false each task stays paused, so only the queue decides when it runs,
            // as the assertion below checks.
            var t = m.Add(new DownloadRequest { Url = srv.Url($"f{i}.bin"), Directory = dir }, autoStart: false);
            queues.Add(t, q.Id);
            return t;
        }).ToList();
        Assert.All(tasks, t => Assert.Equal(DownloadStatus.Paused, t.Status));

        queues.Start(q.Id);
        await Until(() => finished > 0);
        // Waits a further 300 ms after the first notification so that a duplicate QueueFinished
        // would push the count past one.
        await Task.Delay(300);
        Assert.Equal(1, finished);
        // A peak of one shows the three tasks ran in turn, never two together.
        Assert.Equal(1, most);
        Assert.False(queues.IsRunning(q.Id));
        Assert.All(tasks, t => Assert.Equal(data, File.ReadAllBytes(t.State.FilePath!)));
    }

    [Fact]
    public async Task MaxActiveCap_HoldsForUnlimitedQueue()
    {
        var data = Data(150 * 1024);
        using var srv = Slow(data);
        var (m, store, dir) = NewManager();
        var queues = new QueueManager(m, store, null) { MaxActiveCap = 2 };
        // The with expression returns a modified copy, so the queue only takes effect after Save;
        // MaxActive 0 leaves MaxActiveCap as the only limit, and four tasks must peak at exactly
        // two.
        var q = queues.Create("Todo") with { MaxActive = 0 };
        queues.Save(q);
        int most = 0;
        m.TaskStatusChanged += _ => { lock (queues) most = Math.Max(most, m.Tasks.Count(t => t.IsRunning)); };
        for (int i = 0; i < 4; i++)
            queues.Add(m.Add(new DownloadRequest { Url = srv.Url($"c{i}.bin"), Directory = dir }, false), q.Id);
        bool done = false;
        queues.QueueFinished += _ => done = true;
        queues.Start(q.Id);
        await Until(() => done);
        Assert.Equal(2, most);
    }

    [Fact]
    public async Task EveryStart_WaitsForAPlaceUnderMaxActive()
    {
        var data = Data(300 * 1024);
        using var srv = Slow(data, 10);
        var (m, store, dir) = NewManager();
        m.MaxActive = 2; // Free, como App.ApplySettings
        var queues = new QueueManager(m, store, null) { MaxActiveCap = 2 };
        var q = queues.Create("Dos") with { MaxActive = 2 };
        queues.Save(q);
        int most = 0;
        m.TaskStatusChanged += _ => { lock (queues) most = Math.Max(most, m.Tasks.Count(t => t.IsRunning)); };
        DownloadTask New(string name, bool start) => m.Add(new DownloadRequest { Url = srv.Url(name), Directory = dir }, start);

        // Two tasks start from the list, two through the queue and three by a direct StartAsync:
        // seven starts compete for MaxActive 2, yet the peak must stay 2 and every file must
        // arrive whole.
        var all = new List<DownloadTask> { New("l1.bin", true), New("l2.bin", true) };       // desde la lista
        foreach (var name in new[] { "q1.bin", "q2.bin" }) { all.Add(New(name, false)); queues.Add(all[^1], q.Id); }
        queues.Start(q.Id);                                                                 // la cola
        foreach (var name in new[] { "r1.bin", "r2.bin", "r3.bin" })
        {
            all.Add(New(name, false));
            // The returned task is discarded; completion is awaited through WaitEnd below.
            _ = all[^1].StartAsync();                                                       // «Reanudar» de la fila
        }
        foreach (var t in all) await WaitEnd(t);
        Assert.All(all, t => Assert.Equal(data, File.ReadAllBytes(t.State.FilePath!)));
        Assert.Equal(2, most);
        // The queue's running flag may change after its last task ends, so it is polled rather
        // than asserted at once.
        await Until(() => !queues.IsRunning(q.Id));
    }

    [Fact]
    public void MoveRemoveAndDelete_KeepOrder_AndSurviveNewManager()
    {
        var (m, store, dir) = NewManager();
        var queues = new QueueManager(m, store, null);
        var q = queues.Create("Orden");
        // These tasks are never started, so their URLs only give them identities for the order
        // checks.
        var a = m.Add(new DownloadRequest { Url = new Uri("http://127.0.0.1:9/a") }, false);
        var b = m.Add(new DownloadRequest { Url = new Uri("http://127.0.0.1:9/b") }, false);
        var c = m.Add(new DownloadRequest { Url = new Uri("http://127.0.0.1:9/c") }, false);
        foreach (var t in new[] { a, b, c }) queues.Add(t, q.Id);
        // Moves c up one place, so a,b,c becomes a,c,b.
        queues.Move(c, -1);
        queues.Move(a, -1); // ya es la primera: no cambia
        Assert.Equal([a.Id, c.Id, b.Id], queues.ItemsOf(q.Id).Select(t => t.Id));
        queues.RemoveFromQueue(a);
        Assert.Equal([c.Id, b.Id], queues.ItemsOf(q.Id).Select(t => t.Id));
        // The store is disposed before a second manager opens the same directory, so the reload
        // reads what the first one persisted.
        store.Dispose();

        var (m2, store2, _) = NewManager(dir: dir);
        var again = new QueueManager(m2, store2, null);
        Assert.Equal("Orden", again.Get(q.Id)!.Name);
        Assert.True(again.Get(DownloadQueue.MainId)!.IsMain);
        Assert.Equal([c.Id, b.Id], again.ItemsOf(q.Id).Select(t => t.Id));
        // Deleting a queue detaches its tasks rather than removing them, and the main queue
        // survives its delete request: all three tasks remain, none with a QueueId.
        again.DeleteAsync(q.Id).Wait();
        again.DeleteAsync(DownloadQueue.MainId).Wait();
        Assert.Null(again.Get(q.Id));
        Assert.NotNull(again.Get(DownloadQueue.MainId));
        Assert.Equal(3, m2.Tasks.Count);
        Assert.All(m2.Tasks, t => Assert.Null(t.State.QueueId));
    }

    [Fact]
    public async Task Schedule_StartsAndStopsOnceADay_OnlyWhenEnabled()
    {
        // 4 MiB with a 50 ms delay keeps the download running across the ticks below.
        var data = Data(4 * 1024 * 1024);
        using var srv = Slow(data, 50);
        var (m, store, dir) = NewManager();
        var now = new DateTime(2026, 12, 14, 8, 0, 0);
        // The clock lambda captures the local now, so each reassignment followed by Tick simulates
        // time passing without waiting.
        var queues = new QueueManager(m, store, () => now);
        var q = queues.Create("Programada") with
        {
            Schedule = new QueueSchedule
            {
                StartEnabled = true, StartAt = new TimeOnly(9, 0), StopEnabled = true, StopAt = new TimeOnly(10, 0),
                Days = [DayOfWeek.Monday],
            },
        };
        queues.Save(q);
        var t = m.Add(new DownloadRequest { Url = srv.Url("s.bin"), Directory = dir }, false);
        queues.Add(t, q.Id);

        // One minute after the start time on a Monday, but SchedulesEnabled is still false, so
        // Tick must not start anything.
        now = new DateTime(2026, 12, 14, 9, 1, 0);
        queues.Tick();
        Assert.False(queues.IsRunning(q.Id)); // Free: nada

        queues.SchedulesEnabled = true;
        queues.Tick();
        Assert.True(queues.IsRunning(q.Id));
        // LastScheduledStart holds the day of the start, which is what blocks a second start later
        // on the same day.
        Assert.Equal(DateOnly.FromDateTime(now), queues.Get(q.Id)!.LastScheduledStart);
        await Until(() => t.IsRunning);

        // Thirty seconds after the stop time, Tick stops the queue and leaves its running task
        // paused, not cancelled.
        now = new DateTime(2026, 12, 14, 10, 0, 30);
        queues.Tick();
        Assert.False(queues.IsRunning(q.Id));
        Assert.Equal(DownloadStatus.Paused, t.Status);

        now = new DateTime(2026, 12, 14, 9, 5, 0); // mismo día otra vez: ya arrancó hoy
        queues.Tick();
        Assert.False(queues.IsRunning(q.Id));
        now = new DateTime(2026, 12, 15, 9, 5, 0); // martes: no es su día
        queues.Tick();
        Assert.False(queues.IsRunning(q.Id));
        await queues.StopAsync(q.Id);

        // De noche, lunes y martes de 23:51 a 07:00: cada hora es del día en que cayó, la parada del de su arranque.
        var night = queues.Create("Noche") with
        {
            Schedule = new QueueSchedule
            {
                StartEnabled = true, StartAt = new TimeOnly(23, 51), StopEnabled = true, StopAt = new TimeOnly(7, 0),
                Days = [DayOfWeek.Monday, DayOfWeek.Tuesday],
            },
        };
        queues.Save(night);
        DateOnly? Started() => queues.Get(night.Id)!.LastScheduledStart;
        DateOnly? Stopped() => queues.Get(night.Id)!.LastScheduledStop;
        // At 07:01 on Tuesday the stop is recorded for Tuesday while the start stays Monday's; at
        // 07:01 on Wednesday a stop is still recorded because the start came on Tuesday.
        foreach (var (at, start, stop) in new (DateTime, DateOnly?, DateOnly?)[]
        {
            (new(2026, 12, 14, 23, 52, 0), new(2026, 12, 14), null),
            (new(2026, 12, 15, 0, 1, 0), new(2026, 12, 14), null),               // la misma de las 23:51
            (new(2026, 12, 15, 7, 1, 0), new(2026, 12, 14), new(2026, 12, 15)),
            (new(2026, 12, 15, 23, 52, 0), new(2026, 12, 15), new(2026, 12, 15)),
            (new(2026, 12, 16, 7, 1, 0), new(2026, 12, 15), new(2026, 12, 16)),  // miércoles, pero arrancó el martes
            (new(2026, 12, 16, 23, 52, 0), new(2026, 12, 15), new(2026, 12, 16)), // miércoles no es su día
        })
        {
            now = at;
            queues.Tick();
            Assert.Equal((start, stop), (Started(), Stopped()));
        }
    }

    [Fact]
    public async Task Quota_PausesAtTheLimit_AndResumesWhenThePeriodLeavesRoom()
    {
        var data = Data(3 * 1024 * 1024);
        using var srv = Slow(data, 10);
        var (m, store, dir) = NewManager();
        var now = new DateTime(2026, 12, 14, 12, 0, 0);
        var queues = new QueueManager(m, store, () => now) { Quota = new DownloadQuota(true, 1, 1) };
        var changes = new List<bool>();
        queues.QuotaChanged += r => { lock (changes) changes.Add(r); };
        var t = m.Add(new DownloadRequest { Url = srv.Url("q.bin"), Directory = dir }, autoStart: true);
        while (t.State.DownloadedBytes < 1024 * 1024 + 1) await Task.Delay(20);
        // More than 1 MiB plus one byte has been read by now, so Tick raises QuotaChanged(true)
        // and pauses the running task.
        queues.Tick();
        Assert.Equal([true], changes);
        Assert.Equal(DownloadStatus.Paused, t.Status);
        // While the quota is reached, a newly added task with autoStart must stay idle.
        var other = m.Add(new DownloadRequest { Url = srv.Url("q2.bin"), Directory = dir }, autoStart: true);
        await Task.Delay(200);
        Assert.False(other.IsRunning);

        // Two hours later the period leaves room again: Tick reports false and the paused task
        // resumes to completion.
        now = now.AddHours(2);
        queues.Tick();
        Assert.Equal([true, false], changes);
        await WaitEnd(t);
        Assert.Equal(data, File.ReadAllBytes(t.State.FilePath!));
    }

    [Fact]
    public async Task FailedDownload_IsTriedAgainAfterTheDelay_UpToTheQueueRetries()
    {
        var data = Data(50_000);
        var seen = new HashSet<string>();
        using var srv = new LocalServer((me, ctx) =>
        {
            // El primer pedido de cada archivo falla; los demás salen bien.
            lock (seen)
                if (seen.Add(ctx.Request.Url!.AbsolutePath)) { ctx.Response.StatusCode = 404; return Task.CompletedTask; }
            return me.Serve(ctx, data);
        });
        // MaxRetriesPerSegment 0 turns off the engine's own retries, so any second attempt must
        // come from the queue's Retries after RetryDelay.
        var (m, store, dir) = NewManager(Small with { MaxRetriesPerSegment = 0 });
        var queues = new QueueManager(m, store, null) { RetryDelay = TimeSpan.FromMilliseconds(100) };
        // Retries 1 allows one more attempt after the 404, which then succeeds; Retries 0 leaves b
        // in Error.
        var retried = queues.Create("Reintenta") with { Retries = 1 };
        var once = queues.Create("Sin reintentos") with { Retries = 0 };
        queues.Save(retried);
        queues.Save(once);
        var finished = new List<Guid>();
        queues.QueueFinished += q => { lock (finished) finished.Add(q.Id); };
        var a = m.Add(new DownloadRequest { Url = srv.Url("a.bin"), Directory = dir }, false);
        queues.Add(a, retried.Id);
        queues.Start(retried.Id);
        await Until(() => finished.Contains(retried.Id));
        Assert.Equal(DownloadStatus.Completed, a.Status);

        var b = m.Add(new DownloadRequest { Url = srv.Url("b.bin"), Directory = dir }, false);
        queues.Add(b, once.Id);
        queues.Start(once.Id);
        await Until(() => finished.Contains(once.Id));
        Assert.Equal(DownloadStatus.Error, b.Status);
    }
}
