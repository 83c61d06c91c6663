/*
 * End-to-end tests of the download engine. Each test builds a DownloadManager over a new SQLite
 * store, points it at a LocalServer on loopback that serves seeded random bytes, and waits for an
 * end state. It then checks the status, the exact file bytes and the stored state. Data, Small,
 * NewManager and WaitEnd are shared helpers that MediaTests imports statically. The resume tests
 * dispose the first store before opening a second manager on the same directory, so the second
 * manager loads what the first one saved.
 */
using System.Diagnostics;
using MeldeRen.Core.Download;
using MeldeRen.Core.Storage;

namespace MeldeRen.Tests;

public class EngineTests
{
    /// <summary>
    /// Random is seeded with the size, so the same size always gives the same bytes. The file check
    /// can then compare against a buffer rebuilt from the size alone.
    /// </summary>
    internal static byte[] Data(int size)
    {
        var data = new byte[size];
        new Random(size).NextBytes(data);
        return data;
    }

    /// <summary>
    /// Segments of 256 KiB and four connections make files of a few MiB go out as several ranged
    /// requests, which the request-count checks depend on. Tests derive variants from this with
    /// 'with'.
    /// </summary>
    internal static readonly DownloadOptions Small = new() { MinSegmentSize = 256 * 1024, MaxConnections = 4 };

    /// <summary>
    /// Passing an existing dir reopens the same db/downloads.db, which is how the resume tests act
    /// out a restart. Without one, a new temp subdirectory is created, and callers also use it as
    /// the download directory.
    /// </summary>
    internal static (DownloadManager Manager, SqliteDownloadStore Store, string Dir) NewManager(DownloadOptions? options = null, string? dir = null)
    {
        dir ??= Directory.CreateTempSubdirectory("melderen-").FullName;
        var store = new SqliteDownloadStore(Path.Combine(dir, "db", "downloads.db"));
        return (new DownloadManager(store, new HttpDownloadClient(), options ?? Small), store, dir);
    }

    /// <summary>
    /// Polls every 50 ms. In the condition the pattern 'or's bind first and '&amp;&amp;' comes
    /// after, so it returns only when the status is one of the four end states and the worker has
    /// also stopped running. After the given seconds it throws a TimeoutException carrying the last
    /// status.
    /// </summary>
    internal static async Task<DownloadTask> WaitEnd(DownloadTask task, int seconds = 60)
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < TimeSpan.FromSeconds(seconds))
        {
            if (task.Status is DownloadStatus.Completed or DownloadStatus.Error or DownloadStatus.Expired
                or DownloadStatus.Refused && !task.IsRunning) return task;
            await Task.Delay(50);
        }
        throw new TimeoutException($"Sigue en {task.Status}");
    }

    [Fact]
    public async Task SegmentedDownload_ArrivesByteExact()
    {
        // The extra 17 bytes make the length uneven, so a segment boundary that is off by one
        // shows up in the byte comparison.
        var data = Data(3 * 1024 * 1024 + 17);
        using var srv = new LocalServer((me, ctx) => me.Serve(ctx, data));
        var (m, _, dir) = NewManager();
        // No Content-Disposition is sent, so the file name comes from the URL path, as the check
        // on FilePath expects.
        var task = m.Add(new DownloadRequest { Url = srv.Url("files/big.bin"), Directory = dir }, autoStart: true);
        await WaitEnd(task);

        Assert.Equal(DownloadStatus.Completed, task.Status);
        Assert.Equal(Path.Combine(dir, "big.bin"), task.State.FilePath);
        Assert.Equal(data, File.ReadAllBytes(task.State.FilePath!));
        // At least five requests proves the body came through several ranged requests rather than
        // one full GET.
        Assert.True(srv.Requests >= 5, $"{srv.Requests} pedidos");
        // The temporary .part file must be renamed or removed once the download completes.
        Assert.False(File.Exists(task.State.FilePath + ".part"));
        Assert.Equal(1.0, task.GetProgress().Fraction);
        // Lo que consulta FileInfoDialog: sin Content-Disposition, el nombre sale de la dirección.
        Assert.Equal("big.bin", (await m.Client.ProbeAsync(new DownloadRequest { Url = srv.Url("files/big.bin") }, default)).FileName);
    }

    [Fact]
    public async Task PauseThenNewManager_ResumesFromSavedSegments()
    {
        var data = Data(2 * 1024 * 1024);
        // 16 KiB chunks with a 10 ms pause each slow the server enough for the loop below to catch
        // the download partway through.
        using var srv = new LocalServer((me, ctx) => me.Serve(ctx, data, chunk: 16 * 1024, delayMs: 10));
        var (m, store, dir) = NewManager();
        var task = m.Add(new DownloadRequest { Url = srv.Url("r.bin"), Directory = dir }, autoStart: true);
        while (task.State.DownloadedBytes < 512 * 1024) await Task.Delay(20);
        await task.PauseAsync();
        Assert.Equal(DownloadStatus.Paused, task.Status);
        var saved = task.State.DownloadedBytes;
        // Snapshot taken before disposing, so the bytes sent after the restart can be measured on
        // their own.
        var servedBefore = Interlocked.Read(ref srv.BytesServed);
        // The store is disposed so the second manager can open the same database file.
        store.Dispose();

        var (m2, _, _) = NewManager(dir: dir);
        var again = Assert.Single(m2.Tasks);
        Assert.Equal(DownloadStatus.Paused, again.Status);
        Assert.Equal(saved, again.State.DownloadedBytes);
        // StartAsync is awaited to the end here, with no WaitEnd, because the checks that follow
        // expect it to return only once the task has finished.
        await again.StartAsync();

        Assert.Equal(DownloadStatus.Completed, again.Status);
        Assert.Equal(data, File.ReadAllBytes(again.State.FilePath!));
        // With at least 512 KiB saved, a resume needs at most 1.5 MiB. The bound is 2 MiB minus
        // 256 KiB, or 1.75 MiB, which leaves slack for bytes in flight, while a restart from zero
        // would send the full 2 MiB and fail.
        Assert.True(Interlocked.Read(ref srv.BytesServed) - servedBefore < data.Length - 256 * 1024);
    }

    [Fact]
    public async Task InterruptedByShutdown_IsOfferedAgainAndFinishes()
    {
        var data = Data(1024 * 1024);
        using var srv = new LocalServer((me, ctx) => me.Serve(ctx, data, chunk: 16 * 1024, delayMs: 20));
        var (m, store, dir) = NewManager();
        var task = m.Add(new DownloadRequest { Url = srv.Url("i.bin"), Directory = dir }, autoStart: true);
        while (task.State.DownloadedBytes == 0) await Task.Delay(20);
        // Disposing mid-transfer acts out an app shutdown with the task still running.
        m.Dispose();
        store.Dispose();

        var (m2, _, _) = NewManager(dir: dir);
        // The cut-off task is expected in Interrupted, not resumed by itself; Enqueue hands it
        // back to the queue.
        var left = Assert.Single(m2.Interrupted);
        m2.Enqueue(left);
        await WaitEnd(left);
        Assert.Equal(data, File.ReadAllBytes(left.State.FilePath!));
    }

    [Fact]
    public async Task ServerWithoutRanges_OneConnection()
    {
        var data = Data(700 * 1024);
        // With ranges off, the server sends no Accept-Ranges, ignores Range and always returns the
        // whole body with status 200.
        using var srv = new LocalServer((me, ctx) => me.Serve(ctx, data, ranges: false));
        var (m, _, dir) = NewManager();
        var task = await WaitEnd(m.Add(new DownloadRequest { Url = srv.Url("plain.bin"), Directory = dir }, true));
        Assert.Equal(DownloadStatus.Completed, task.Status);
        Assert.False(task.State.SupportsRanges);
        Assert.Single(task.State.Segments);
        Assert.Equal(data, File.ReadAllBytes(task.State.FilePath!));
    }

    [Fact]
    public async Task NotFound_IsErrorWithReadableText_CapturedForbidden_IsExpired()
    {
        // Every request gets an empty response: 403 for /gone and 404 for any other path.
        using var srv = new LocalServer((_, ctx) => { ctx.Response.StatusCode = ctx.Request.Url!.AbsolutePath == "/gone" ? 403 : 404; return Task.CompletedTask; });
        var (m, _, dir) = NewManager();
        var task = await WaitEnd(m.Add(new DownloadRequest { Url = srv.Url("nada.zip"), Directory = dir }, true));
        Assert.Equal(DownloadStatus.Error, task.Status);
        Assert.Equal("El servidor respondió con un error (HTTP 404).", task.State.Error);
        // A plain 404 is expected to carry the error code "moved".
        Assert.Equal("moved", task.State.ErrorCode);

        // The same kind of failure on a download captured from the browser (FromBrowser) with a
        // 403 is expected to end as Expired, not Error.
        var captured = await WaitEnd(m.Add(new DownloadRequest { Url = srv.Url("gone"), Directory = dir, FromBrowser = true }, true));
        Assert.Equal(DownloadStatus.Expired, captured.Status);
        Assert.StartsWith("El enlace venció", captured.State.Error);
    }

    [Fact]
    public async Task UnansweredRequest_TimesOut_SegmentIsRetried_FirstRequestFails()
    {
        var data = Data(600 * 1024);
        // Set to 1 by the first ranged request other than bytes=0-0. Interlocked.Exchange makes
        // sure only one request is held.
        int held = 0;
        using var srv = new LocalServer(async (me, ctx) =>
        {
            // Sin respuesta: todo pedido de «mudo» y el primer tramo de «lento.bin».
            var range = ctx.Request.Headers["Range"];
            if (ctx.Request.Url!.AbsolutePath == "/mudo"
                || (range is not null && range != "bytes=0-0" && Interlocked.Exchange(ref held, 1) == 0))
            {
                // Forty seconds of silence is far past the 1 s StallTimeout, so the client must
                // give up on that request and retry the segment.
                await Task.Delay(TimeSpan.FromSeconds(40));
                return;
            }
            await me.Serve(ctx, data);
        });
        var (m, _, dir) = NewManager(Small with { StallTimeout = TimeSpan.FromSeconds(1) });
        // Here the wait budget is cut to 20 s: a retry after a 1 s stall should finish long before
        // that.
        var seg = await WaitEnd(m.Add(new DownloadRequest { Url = srv.Url("lento.bin"), Directory = dir }, true), 20);
        Assert.Equal(DownloadStatus.Completed, seg.Status);
        Assert.Equal(data, File.ReadAllBytes(seg.State.FilePath!));

        var first = await WaitEnd(m.Add(new DownloadRequest { Url = srv.Url("mudo"), Directory = dir }, true), 20);
        // /mudo never answers any request, so the very first request times out and the task fails
        // with the timeout code.
        Assert.Equal(("timeout", "El servidor no responde (se agotó el tiempo de espera)."), (first.State.ErrorCode, first.State.Error));
    }

    [Fact]
    public async Task TooManyRequests_HalvesConnections_AndStillFinishes()
    {
        var data = Data(2 * 1024 * 1024);
        using var srv = new LocalServer(async (me, ctx) =>
        {
            // Concurrent already counts this request, so three or more handlers running at once
            // cause ranged requests, other than bytes=0-0, to get a 429.
            if (ctx.Request.Headers["Range"] is { } r && r != "bytes=0-0" && Volatile.Read(ref me.Concurrent) > 2)
            {
                ctx.Response.StatusCode = 429;
                return;
            }
            await me.Serve(ctx, data, chunk: 32 * 1024, delayMs: 5);
        });
        // Five minutes of ThrottleRecovery keeps the connection limit from climbing back up during
        // the test.
        var (m, _, dir) = NewManager(Small with { MaxConnections = 8, ThrottleRecovery = TimeSpan.FromMinutes(5) });
        var task = await WaitEnd(m.Add(new DownloadRequest { Url = srv.Url("t.bin"), Directory = dir }, true));
        Assert.Equal(DownloadStatus.Completed, task.Status);
        // Starting from 8, a single halving gives 4, so any limit from 1 to 4 shows that the 429
        // answers lowered it.
        Assert.InRange(task.GetProgress().ConnectionLimit, 1, 4);
        Assert.Equal(data, File.ReadAllBytes(task.State.FilePath!));
    }

    [Fact]
    public async Task TakenName_GetsFreeNameAndNote_SkipExistingCompletesWithoutDownloading()
    {
        var data = Data(10_000);
        using var srv = new LocalServer((me, ctx) => me.Serve(ctx, data));
        var (m, _, dir) = NewManager();
        // A file of the same name already exists and must stay untouched.
        File.WriteAllText(Path.Combine(dir, "a.bin"), "mío");
        var task = await WaitEnd(m.Add(new DownloadRequest { Url = srv.Url("a.bin"), Directory = dir }, true));
        // The free name puts " (2)" before the extension.
        Assert.Equal(Path.Combine(dir, "a (2).bin"), task.State.FilePath);
        Assert.Contains("a (2).bin", task.State.Note);
        Assert.Equal("mío", File.ReadAllText(Path.Combine(dir, "a.bin")));

        m.Options = m.Options with { SkipExisting = true };
        // The URL differs through "?x", but FileName names the existing file, so SkipExisting
        // applies to it.
        var skipped = await WaitEnd(m.Add(new DownloadRequest { Url = srv.Url("a.bin?x"), Directory = dir, FileName = "a.bin" }, true));
        Assert.Equal(DownloadStatus.Completed, skipped.Status);
        Assert.NotNull(skipped.State.Note);
        Assert.Equal(Path.Combine(dir, "a.bin"), skipped.State.FilePath);
        // Both sizes come from the existing file on disk, not from the server's 10,000 bytes.
        Assert.Equal((4L, 4L), (skipped.State.DownloadedBytes, skipped.State.TotalBytes)); // «mío» en UTF-8
    }

    [Fact]
    public async Task SpeedLimit_HoldsTheRate()
    {
        var data = Data(768 * 1024);
        using var srv = new LocalServer((me, ctx) => me.Serve(ctx, data));
        var (m, _, dir) = NewManager();
        m.GlobalLimiter.BytesPerSecond = 256 * 1024;
        var sw = Stopwatch.StartNew();
        var task = await WaitEnd(m.Add(new DownloadRequest { Url = srv.Url("slow.bin"), Directory = dir }, true));
        // At 256 KiB/s, 768 KiB should take about 3 s. The 1.3 factor allows up to 332.8 KiB/s, so
        // the download must still take at least about 2.3 s.
        var rate = data.Length / sw.Elapsed.TotalSeconds;
        Assert.Equal(DownloadStatus.Completed, task.Status);
        Assert.True(rate < 256 * 1024 * 1.3, $"{rate:0} B/s");
    }

    [Fact]
    public void Store_DamagedFileSurfacesAsNotADatabase_AndUnreadableRowsAreCounted()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var bad = Path.Combine(dir, "bad.db");
        // 4096 'x' characters, with no SQLite header, so opening the file as a database fails.
        File.WriteAllText(bad, new string('x', 4096));
        var ex = Assert.Throws<Microsoft.Data.Sqlite.SqliteException>(() => new SqliteDownloadStore(bad));
        // The error code that the test name describes as "not a database".
        Assert.Equal(26, ex.SqliteErrorCode);

        var path = Path.Combine(dir, "ok.db");
        var store = new SqliteDownloadStore(path);
        var state = new DownloadState { Id = Guid.NewGuid(), Request = new DownloadRequest { Url = new Uri("https://a/b.zip") }, Status = DownloadStatus.Paused };
        store.Save(state);
        using (var db = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + path))
        {
            db.Open();
            using var cmd = db.CreateCommand();
            // A row whose state is not valid JSON, written past the store.
            cmd.CommandText = "INSERT INTO downloads (id, state) VALUES ('x', '{roto');";
            cmd.ExecuteNonQuery();
        }
        var loaded = store.LoadAll();
        // LoadAll is expected to skip the broken row, return only the good one and count the
        // skipped row in UnreadableRows.
        Assert.Equal(state.Id, Assert.Single(loaded).Id);
        Assert.Equal(1, store.UnreadableRows);
    }
}
