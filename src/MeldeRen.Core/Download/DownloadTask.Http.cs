/*
 * Runs a plain HTTP download for a DownloadTask. It probes the server, trying HTTPS first when
 * PreferHttps asks for it, and decides whether saved segments can be resumed. It picks a target
 * path, then fetches the file as parallel segments into a ".part" file that is moved onto the
 * target at the end. The worker tasks share a queue of pending segments, the _active counter and
 * _connectionLimit; the limit halves when the server throttles and climbs back after
 * ThrottleRecovery. If the server reports a changed file on the first attempt, the whole transfer
 * restarts once from zero.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using MeldeRen.Core.Localization;
using Microsoft.Win32.SafeHandles;

namespace MeldeRen.Core.Download;

public sealed partial class DownloadTask
{
    /// <summary>El servidor cambió el archivo (If-Range no valió): se empieza de nuevo.</summary>
    sealed class FileChangedException() : Exception("changed");

    async Task RunHttpAsync(CancellationToken ct)
    {
        var options = _owner.Options;
        var request = _state.Request;
        var probe = await ProbePreferringHttpsAsync(request, options, ct);
        var s = _state;
        // Resuming requires saved segments, range support in both the old state and the new probe,
        // an unchanged length, matching stored validators and a surviving .part file; otherwise
        // the transfer starts over.
        bool resume = s.Segments.Count > 0 && s.SupportsRanges && probe.SupportsRanges
                      && probe.Length == s.TotalBytes && s.FilePath is not null
                      && (s.ETag is null || s.ETag == probe.ETag)
                      && (s.LastModified is null || s.LastModified == probe.LastModified)
                      && File.Exists(s.FilePath + ".part");

        var path = s.FilePath;
        string? note = null;
        // A target is chosen only when the task has none yet; an existing path is reused even when
        // not resuming.
        if (path is null)
        {
            bool skip;
            (path, note, skip) = _owner.ChooseTarget(this, request, probe);
            // With SkipExisting the file already on disk becomes the result and nothing is
            // fetched.
            if (skip)
            {
                CompleteSkipped(path, note);
                return;
            }
        }

        // Speed sampling runs alongside without being awaited, on the same token.
        _ = SampleSpeedAsync(ct);
        for (int attempt = 0; ; attempt++)
        {
            // A fresh plan, a zeroed counter and a deleted .part go together, so old bytes are not
            // counted as progress.
            if (!resume)
            {
                lock (_lock)
                {
                    _live = Plan(probe, options);
                    _downloaded = 0;
                }
                File.Delete(path + ".part");
            }
            var target = path;
            var changeNote = note;
            // The probe's validators are stored so a later run can compare them in the resume
            // check; an existing note is replaced only by a new one.
            Update(st => st with
            {
                FilePath = target, TotalBytes = probe.Length, SupportsRanges = probe.SupportsRanges,
                ETag = probe.ETag, LastModified = probe.LastModified, ContentType = probe.ContentType,
                Note = changeNote ?? st.Note,
            });
            SetStatus(DownloadStatus.Downloading);
            try
            {
                await TransferAsync(request, probe, path + ".part", options, resume, ct);
                break;
            }
            catch (FileChangedException) when (attempt == 0)
            {
                // Lo guardado ya no sirve: se baja todo de nuevo, una vez.
                resume = false;
                // The file is probed again so the new plan uses the current length and validators;
                // a second change on attempt 1 is not caught and propagates.
                probe = await AnsweredAsync(t => _owner.Client.ProbeAsync(request, probe.Url, t), options, ct);
            }
        }

        // Only a finished transfer reaches here; the .part replaces any file at the target.
        File.Move(path + ".part", path, overwrite: true);
        Complete();
    }

    /// <summary>Con SkipExisting: queda apuntando al archivo que ya estaba, con su tamaño, y no se baja nada.</summary>
    void CompleteSkipped(string existing, string? note)
    {
        lock (_lock) _downloaded = new FileInfo(existing).Length;
        Update(st => st with { FilePath = existing });
        Complete(note);
    }

    async Task<ProbeResult> ProbePreferringHttpsAsync(DownloadRequest request, DownloadOptions options, CancellationToken ct)
    {
        if (options.PreferHttps && request.Url.Scheme == Uri.UriSchemeHttp)
        {
            // Only the scheme changes; a default port becomes -1 so the HTTPS default applies,
            // while an explicit port is kept.
            var https = new UriBuilder(request.Url) { Scheme = Uri.UriSchemeHttps, Port = request.Url.IsDefaultPort ? -1 : request.Url.Port }.Uri;
            // Network, TLS, timeout or per-request cancellation failures of the HTTPS probe fall
            // back to the original URL; cancellation of ct itself still propagates.
            try { return await AnsweredAsync(t => _owner.Client.ProbeAsync(request, https, t), options, ct); }
            catch (Exception ex) when (ex is HttpRequestException or IOException or System.Security.Authentication.AuthenticationException
                                         or TimeoutException
                                         || (ex is OperationCanceledException && !ct.IsCancellationRequested)) { }
        }
        return await AnsweredAsync(t => _owner.Client.ProbeAsync(request, request.Url, t), options, ct);
    }

    /// <summary>Un pedido sin respuesta en <see cref="DownloadOptions.StallTimeout"/> se da por perdido,
    /// como el cuerpo que deja de llegar.</summary>
    static async Task<T> AnsweredAsync<T>(Func<CancellationToken, Task<T>> send, DownloadOptions options, CancellationToken ct)
    {
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        stall.CancelAfter(options.StallTimeout);
        // The linked source times out just this request; when it fires while ct is still live, the
        // cancellation is turned into a TimeoutException.
        try { return await send(stall.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException(Tr.T("El servidor no responde (se agotó el tiempo de espera)."));
        }
    }

    static LiveSegment[] Plan(ProbeResult probe, DownloadOptions options)
    {
        // Without ranges or a known positive length, one segment covers everything, with Length -1
        // when the size is unknown.
        if (!probe.SupportsRanges || probe.Length is not > 0) return [new LiveSegment(0, probe.Length ?? -1, 0)];
        long length = probe.Length.Value;
        // E.g. 100,000,000 bytes with MinSegmentSize 10,000,000 and MaxConnections 8: 10 clamped
        // to 8 segments of 12,500,000; a file smaller than MinSegmentSize gets 0, clamped to 1.
        int count = (int)Math.Clamp(length / Math.Max(1, options.MinSegmentSize), 1, Math.Max(1, options.MaxConnections));
        long size = length / count;
        // The last segment takes the division remainder, e.g. 10 bytes in 3 gives 3, 3 and 4.
        return Enumerable.Range(0, count)
            .Select(i => new LiveSegment(i * size, i == count - 1 ? length - i * size : size, 0)).ToArray();
    }

    async Task TransferAsync(DownloadRequest request, ProbeResult probe, string partPath, DownloadOptions options,
        bool resumed, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(partPath)!);
        // Shared read/write access and offset-based RandomAccess writes let every worker use this
        // one handle without seeking.
        using var file = File.OpenHandle(partPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        // Only unfinished segments are queued, so on resume each picks up at its own Done.
        var pending = new ConcurrentQueue<LiveSegment>(_live.Where(x => !x.IsComplete));
        int max = probe.SupportsRanges ? Math.Max(1, options.MaxConnections) : 1;
        _connectionLimit = max;
        long lastThrottle = 0;
        var clock = Stopwatch.StartNew();
        var workers = new List<Task>();
        // Cancelled as soon as any worker throws, which stops the other workers' reads and delays.
        using var failed = CancellationTokenSource.CreateLinkedTokenSource(ct);

        async Task Worker()
        {
            Interlocked.Increment(ref _active);
            try
            {
                while (!failed.IsCancellationRequested && pending.TryDequeue(out var seg))
                {
                    // A throttled, half-done segment goes back on the queue; the worker then exits
                    // if more workers are active than the lowered limit, which shrinks the pool.
                    if (!await SegmentAsync(seg)) continue;
                    pending.Enqueue(seg);
                    if (Volatile.Read(ref _active) > _connectionLimit) return;
                }
            }
            catch
            {
                failed.Cancel();
                throw;
            }
            finally { Interlocked.Decrement(ref _active); }
        }

        // true si el servidor pidió ir más despacio y el tramo quedó a medias.
        async Task<bool> SegmentAsync(LiveSegment seg)
        {
            // Throttling halves the limit (minimum 1) and waits 200 ms × attempt; other transient
            // errors wait 250 ms × attempt, capped at 5 s; past MaxRetriesPerSegment, or for
            // FileChangedException, the error escapes.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    await ReadSegmentAsync(request, probe, file, seg, options, resumed, failed.Token);
                    return false;
                }
                catch (ThrottledException) when (!failed.IsCancellationRequested && attempt <= options.MaxRetriesPerSegment)
                {
                    lock (_lock) _connectionLimit = Math.Max(1, _connectionLimit / 2);
                    Interlocked.Exchange(ref lastThrottle, clock.ElapsedMilliseconds);
                    await Task.Delay(TimeSpan.FromMilliseconds(200 * attempt), failed.Token);
                    if (Volatile.Read(ref _active) > _connectionLimit) return true;
                }
                catch (Exception ex) when (ex is not FileChangedException && ErrorText.IsTransient(ex, failed.Token)
                                            && attempt <= options.MaxRetriesPerSegment)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(5000, 250 * attempt)), failed.Token);
                }
            }
        }

        long lastSave = 0;
        while (true)
        {
            // Cleanly finished workers are dropped; faulted or cancelled ones stay so their error
            // can be raised.
            workers.RemoveAll(w => w.IsCompleted && !w.IsFaulted && !w.IsCanceled);
            var faulted = workers.FirstOrDefault(w => w.IsFaulted || w.IsCanceled);
            if (faulted is not null)
            {
                // All workers settle without throwing; user cancellation is then reported ahead of
                // any worker error.
                await Task.WhenAll(workers).ContinueWith(_ => { }, CancellationToken.None);
                ct.ThrowIfCancellationRequested();
                // El error de verdad, no la cancelación que provocó en los demás.
                await (workers.FirstOrDefault(w => w.IsFaulted && w.Exception!.InnerException is not OperationCanceledException) ?? faulted);
            }
            if (workers.Count == 0 && pending.IsEmpty) break;
            ct.ThrowIfCancellationRequested();

            long now = clock.ElapsedMilliseconds;
            // Once ThrottleRecovery has passed since the last throttle or increase, one connection
            // is added back, up to max.
            if (_connectionLimit < max && now - Interlocked.Read(ref lastThrottle) >= options.ThrottleRecovery.TotalMilliseconds)
            {
                lock (_lock) _connectionLimit++;
                Interlocked.Exchange(ref lastThrottle, now);
            }
            // New workers start until the running ones equal the smaller of the current limit and
            // the pending count.
            while (workers.Count(w => !w.IsCompleted) < Math.Min(_connectionLimit, pending.Count))
                workers.Add(Task.Run(Worker));

            // Progress is persisted every SaveInterval, and once more after the loop.
            if (now - lastSave >= options.SaveInterval.TotalMilliseconds)
            {
                Update(st => st);
                lastSave = now;
            }
            // Rechecks at least every 100 ms, or sooner when all workers end.
            await Task.WhenAny(Task.WhenAll(workers), Task.Delay(100, CancellationToken.None));
        }
        Update(st => st);
    }

    async Task ReadSegmentAsync(DownloadRequest request, ProbeResult probe, SafeFileHandle file, LiveSegment seg,
        DownloadOptions options, bool resumed, CancellationToken ct)
    {
        bool ranged = probe.SupportsRanges;
        // A segment that cannot be continued drops its bytes from the task's total and restarts at
        // zero.
        if (!ranged && seg.Done > 0)
        {
            // Sin rangos no se puede seguir a medias: de nuevo desde el principio.
            Interlocked.Add(ref _downloaded, -Interlocked.Exchange(ref seg.Done, 0));
        }
        long from = seg.Start + seg.Done;
        // to is inclusive: Start 1000 with Length 500 asks for bytes 1000 to 1499.
        long? to = seg.Length >= 0 ? seg.Start + seg.Length - 1 : null;
        // When continuing saved data, If-Range carries the ETag, or else Last-Modified in RFC 1123
        // form, so a changed file yields a full response instead of 206.
        string? ifRange = ranged && (resumed || seg.Done > 0)
            ? probe.ETag ?? probe.LastModified?.ToString("R") : null;
        using var resp = await AnsweredAsync(t => _owner.Client.SendAsync(request, probe.Url, ranged ? from : null, ranged ? to : null, ifRange, t),
            options, ct);
        // Any answer other than 206 to a ranged request counts as a changed file.
        if (ranged && resp.StatusCode != HttpStatusCode.PartialContent) throw new FileChangedException();

        await using var body = await resp.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[options.LowMemory ? 16 * 1024 : 128 * 1024];
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        while (!seg.IsComplete)
        {
            // Re-armed before each read, so the timeout limits the gap between chunks, not the
            // whole body.
            stall.CancelAfter(options.StallTimeout);
            int n;
            try { n = await body.ReadAsync(buffer, stall.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException(Tr.T("El servidor dejó de mandar datos."));
            }
            if (n == 0) break;
            // Bytes beyond the segment end are cut off, leaving only what the segment still owes.
            if (seg.Length >= 0) n = (int)Math.Min(n, seg.Length - seg.Done);
            // Each chunk passes the task's limiter, the shared global one and the options one
            // before being written.
            await Limiter.WaitAsync(n, ct);
            await _owner.GlobalLimiter.WaitAsync(n, ct);
            await _owner.OptionsLimiter.WaitAsync(n, ct);
            // Written at Start + Done, so each segment touches only its own region.
            await RandomAccess.WriteAsync(file, buffer.AsMemory(0, n), seg.Start + seg.Done, ct);
            Interlocked.Add(ref seg.Done, n);
            Interlocked.Add(ref _downloaded, n);
        }
        // With an unknown size, end of body closes the segment and fixes TotalBytes; a known-size
        // segment cut short throws IOException to the retry logic.
        if (seg.Length < 0)
        {
            seg.Length = seg.Done;
            lock (_lock) _state = _state with { TotalBytes = seg.Done };
        }
        else if (!seg.IsComplete) throw new IOException(Tr.T("Se cortó la conexión con el servidor."));
    }
}
