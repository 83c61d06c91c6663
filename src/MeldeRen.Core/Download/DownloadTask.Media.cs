using System.Diagnostics;
using System.Security.Cryptography;
using MeldeRen.Core.Localization;
using MeldeRen.Core.Media;

namespace MeldeRen.Core.Download;

public sealed partial class DownloadTask
{
    /// <summary>
    /// Kind decides first, and UseBrowser matters only for plain downloads. Hls, Video and
    /// Assembled never take the HTTP path.
    /// </summary>
    Task RunKindAsync(CancellationToken ct)
    {
        var request = _state.Request;
        return request.Kind switch
        {
            DownloadKind.Hls => RunHlsAsync(ct),
            DownloadKind.Video => RunYtDlpAsync(ct),
            DownloadKind.Assembled => RunBrowserFileAsync(ct),
            _ when request.UseBrowser => RunBrowserFileAsync(ct),
            _ => RunHttpAsync(ct),
        };
    }

    /// <summary>Los bytes de una parte, por HTTP o, con UseBrowser, a través del navegador.</summary>
    Task<byte[]> FetchAsync(DownloadRequest request, Uri url, ByteRange? range, CancellationToken ct) =>
        request.UseBrowser
            ? _owner.Bridge.FetchAsync(request, url, range?.Offset, range?.Length, ct)
            : _owner.Client.GetBytesAsync(request, url, range?.Offset, range is null ? null : range.Offset + range.Length - 1, ct);

    /// <summary>El destino; null si ya estaba y, con SkipExisting, quedó terminada sin bajar nada.</summary>
    string? TargetFor(DownloadRequest request, string? fallbackName)
    {
        // A path already in state is reused, so a resumed task keeps its file and its .parts
        // folder instead of choosing a new free name.
        if (_state.FilePath is { } path) return path;
        // No request is sent here. The probe only carries the URL and the fallback name; length
        // and range support are unknown.
        var probe = new ProbeResult(request.Url, null, fallbackName, false, null, null, null);
        var (target, note, skip) = _owner.ChooseTarget(this, request, probe);
        // When skipping, the task is already completed, and every caller must return on null
        // without touching the disk.
        if (skip)
        {
            CompleteSkipped(target, note);
            return null;
        }
        Update(s => s with { FilePath = target, Note = note ?? s.Note });
        return target;
    }

    // ---- HLS ----

    async Task RunHlsAsync(CancellationToken ct)
    {
        var request = _state.Request;
        var options = _owner.Options;
        // Playlists are decoded as UTF-8, and their relative URIs resolve against the URL they
        // were fetched from.
        var top = HlsPlaylist.Parse(System.Text.Encoding.UTF8.GetString(await FetchAsync(request, request.Url, null, ct)), request.Url);
        var media = top;
        Uri? audioUri = null;
        if (top.IsMaster)
        {
            var variant = top.Pick(request.Format)!;
            // Only AUDIO renditions in the variant's group that have their own URI count. The
            // default one is preferred.
            var audio = variant.AudioGroup is { } g
                ? top.Renditions.Where(r => r.Type == "AUDIO" && r.GroupId == g && r.Uri is not null)
                      .OrderByDescending(r => r.IsDefault).FirstOrDefault()
                : null;
            // With format "audio" the audio rendition becomes the only track. Otherwise its
            // playlist is added as a second track.
            var videoUri = request.Format == "audio" && audio is not null ? audio.Uri! : variant.Uri;
            if (request.Format != "audio") audioUri = audio?.Uri;
            media = HlsPlaylist.Parse(System.Text.Encoding.UTF8.GetString(await FetchAsync(request, videoUri, null, ct)), videoUri);
        }
        // Track 0 is the video (or only) playlist. Track 1, when present, is the separate audio.
        var tracks = new List<IReadOnlyList<HlsSegment>> { media.Segments };
        if (audioUri is not null)
            tracks.Add(HlsPlaylist.Parse(System.Text.Encoding.UTF8.GetString(await FetchAsync(request, audioUri, null, ct)), audioUri).Segments);

        // El nombre libre se busca con la extensión que va a quedar, no con la de la lista (.m3u8).
        var ext = Ffmpeg.Find() is null ? ".ts" : ".mp4";
        // The extension follows FFmpeg's presence: "clip.m3u8" becomes "clip.mp4" with FFmpeg and
        // "clip.ts" without it.
        var target = TargetFor(request with { FileName = request.FileName is { } f ? Path.ChangeExtension(f, ext) : null },
            (FileNames.FromUrl(request.Url) is { } n ? Path.GetFileNameWithoutExtension(n) : "video") + ext);
        if (target is null) return;
        // "<target>.parts" survives failed runs, so segments saved earlier count as done on the
        // next run.
        var parts = target + ".parts";
        Directory.CreateDirectory(parts);
        // The index in this flat list is the work index that both the workers and _live use.
        var all = tracks.SelectMany((segs, t) => segs.Select((s, i) => (Track: t, Index: i, Segment: s))).ToList();
        // Track 1, segment 42 gives "1-000042.ts". D6 keeps the names in playlist order.
        string PartFile((int Track, int Index, HlsSegment Segment) p) => Path.Combine(parts, $"{p.Track}-{p.Index:D6}.ts");

        lock (_lock)
        {
            // A part file exists only once complete (see the .tmp move below), so an existing file
            // safely marks its segment as done.
            _live = all.Select((p, i) => new LiveSegment(i, 1, File.Exists(PartFile(p)) ? 1 : 0)).ToArray();
            // Progress resumes from the bytes already on disk.
            _downloaded = all.Where(p => File.Exists(PartFile(p))).Sum(p => new FileInfo(PartFile(p)).Length);
        }
        int Done() => _live.Count(s => s.IsComplete);
        SetStatus(DownloadStatus.Downloading, s => s with { MediaSegmentsTotal = all.Count, MediaSegmentsDone = Done() });

        var keys = new Dictionary<Uri, Task<byte[]>>();
        var next = 0;
        // LowMemory caps the workers at 2; for example, MaxConnections 8 gives 2. Max(1, …) keeps
        // one worker even when MaxConnections is 0.
        int workers = Math.Max(1, options.LowMemory ? Math.Min(2, options.MaxConnections) : options.MaxConnections);
        _connectionLimit = workers;
        var clock = Stopwatch.StartNew();
        long lastSave = 0;

        async Task Worker()
        {
            Interlocked.Increment(ref _active);
            try
            {
                while (true)
                {
                    // The shared counter gives each index to exactly one worker. Subtracting 1
                    // makes the indices start at 0.
                    int i = Interlocked.Increment(ref next) - 1;
                    if (i >= all.Count) return;
                    if (_live[i].IsComplete) continue;
                    var part = all[i];
                    byte[] data = await FetchPartAsync(request, part.Segment, keys, options, ct);
                    // Both limiters wait after the fetch, so throttling delays this worker's next
                    // request.
                    await Limiter.WaitAsync(data.Length, ct);
                    await _owner.GlobalLimiter.WaitAsync(data.Length, ct);
                    var file = PartFile(part);
                    // Writing to .tmp and then moving means a crash never leaves a partial file
                    // that the resume check would count as complete.
                    await File.WriteAllBytesAsync(file + ".tmp", data, ct);
                    File.Move(file + ".tmp", file, overwrite: true);
                    Interlocked.Exchange(ref _live[i].Done, 1);
                    Interlocked.Add(ref _downloaded, data.Length);
                    // State is saved at most once per SaveInterval. A race on lastSave only costs
                    // an extra update.
                    if (clock.ElapsedMilliseconds - Interlocked.Read(ref lastSave) >= options.SaveInterval.TotalMilliseconds)
                    {
                        Interlocked.Exchange(ref lastSave, clock.ElapsedMilliseconds);
                        Update(s => s with { MediaSegmentsDone = Done() });
                    }
                }
            }
            finally { Interlocked.Decrement(ref _active); }
        }
        // Not awaited. The loop stops once the status leaves Downloading/Connecting.
        _ = SampleSpeedAsync(ct);
        await Task.WhenAll(Enumerable.Range(0, workers).Select(_ => Task.Run(Worker, ct)));
        // The final count is taken after all workers finish, since the periodic saves may lag.
        Update(s => s with { MediaSegmentsDone = Done() });

        // Cada pista, en orden, en un archivo; el mapa de inicialización va una vez al principio.
        var ffmpeg = Ffmpeg.Find();
        // The .ts fallback can only move a single track, so separate audio needs FFmpeg.
        if (tracks.Count > 1 && ffmpeg is null)
            throw new DownloadException(Tr.T("El video trae el audio aparte y para unirlos hace falta FFmpeg."), "needs-ffmpeg");
        SetStatus(DownloadStatus.Merging);
        var joined = new List<string>();
        for (int t = 0; t < tracks.Count; t++)
        {
            var output = Path.Combine(parts, $"track{t}.ts");
            await using (var outFile = File.Create(output))
            {
                // An init map is written only when it differs from the last one. A map repeated on
                // every segment goes in once; a changed map is written again.
                HlsMap? written = null;
                foreach (var p in all.Where(p => p.Track == t))
                {
                    if (p.Segment.Map is { } map && map != written)
                    {
                        // The map is fetched again at merge time; it is not kept with the parts.
                        await outFile.WriteAsync(await FetchAsync(request, map.Uri, map.Range, ct), ct);
                        written = map;
                    }
                    await using var input = File.OpenRead(PartFile(p));
                    await input.CopyToAsync(outFile, ct);
                }
            }
            joined.Add(output);
        }

        string final;
        string? note = null;
        if (ffmpeg is not null)
        {
            final = Path.ChangeExtension(target, ".mp4");
            await Ffmpeg.RemuxAsync(joined[0], joined.Count > 1 ? joined[1] : null, final, ct);
        }
        else
        {
            final = Path.ChangeExtension(target, ".ts");
            // Exactly one track exists here, because two tracks without FFmpeg threw above.
            File.Move(joined[0], final, overwrite: true);
            note = Tr.T("Sin FFmpeg el video se guardó como .ts.");
        }
        // The parts are deleted only after the final file exists. Any earlier failure leaves them
        // for resuming.
        Directory.Delete(parts, recursive: true);
        var size = new FileInfo(final).Length;
        Update(s => s with { FilePath = final });
        // Progress is reset to the size of the output, which differs from the sum of the segments.
        lock (_lock) _downloaded = size;
        Complete(note);
    }

    /// <summary>
    /// Transient errors are retried until attempt exceeds MaxRetriesPerSegment. Other errors, and
    /// cancellation, propagate at once.
    /// </summary>
    async Task<byte[]> FetchPartAsync(DownloadRequest request, HlsSegment segment, Dictionary<Uri, Task<byte[]>> keys,
        DownloadOptions options, CancellationToken ct)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                var data = await FetchAsync(request, segment.Uri, segment.Range, ct);
                // Only AES-128 with a key URI is decrypted. Every other segment is returned as
                // fetched.
                if (segment.Key is not { Method: "AES-128", Uri: { } keyUri } key) return data;
                Task<byte[]> keyTask;
                // Workers share the key cache. The lock makes each key URI fetched once, with
                // later segments awaiting the same task.
                lock (keys)
                {
                    if (!keys.TryGetValue(keyUri, out keyTask!))
                        keys[keyUri] = keyTask = FetchAsync(request, keyUri, null, ct);
                }
                // Without an IV, a 16-byte IV holds the media sequence number big-endian in its
                // last 8 bytes. Sequence 5 gives 15 zero bytes, then 0x05.
                var iv = key.Iv ?? new byte[16];
                if (key.Iv is null)
                    System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(iv.AsSpan(8), segment.Sequence);
                using var aes = Aes.Create();
                aes.Key = await keyTask;
                return aes.DecryptCbc(data, iv, PaddingMode.PKCS7);
            }
            catch (Exception ex) when (ErrorText.IsTransient(ex, ct) && attempt <= options.MaxRetriesPerSegment)
            {
                // A failed key fetch stays cached as a faulted task, so the cache is cleared
                // before retrying.
                lock (keys) keys.Clear();
                // Backoff is 250 ms per attempt, capped at 5 s; attempt 3 waits 750 ms.
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(5000, 250 * attempt)), ct);
            }
        }
    }

    /// <summary>
    /// Samples every 500 ms and keeps an exponentially smoothed bytes-per-second value in _speed.
    /// </summary>
    async Task SampleSpeedAsync(CancellationToken ct)
    {
        long last = Interlocked.Read(ref _downloaded);
        while (!ct.IsCancellationRequested && Status is DownloadStatus.Downloading or DownloadStatus.Connecting)
        {
            // The delay ignores ct so this unawaited loop never throws. The loop condition ends it
            // on cancellation.
            await Task.Delay(500, CancellationToken.None);
            long now = Interlocked.Read(ref _downloaded);
            // Bytes in 500 ms are doubled to get bytes per second; 300000 bytes gives 600000 B/s.
            // Max(0) covers _downloaded being reset lower.
            double rate = Math.Max(0, now - last) * 2.0;
            // The first sample is taken as is, then each update keeps 70% old and adds 30% new.
            _speed = _speed == 0 ? rate : _speed * 0.7 + rate * 0.3;
            last = now;
        }
    }

    // ---- Un archivo que trae el navegador (blob: de la página, o servidor que solo lo atiende a él) ----

    async Task RunBrowserFileAsync(CancellationToken ct)
    {
        var request = _state.Request;
        _owner.Bridge.EnsureEnabled();
        var target = TargetFor(request, FileNames.FromUrl(request.Url));
        if (target is null) return;
        var part = target + ".part";
        // Resumes from the length of an existing .part, and Append mode continues writing there.
        long offset = File.Exists(part) ? new FileInfo(part).Length : 0;
        lock (_lock) _downloaded = offset;
        _connectionLimit = 1;
        SetStatus(DownloadStatus.Downloading);
        _ = SampleSpeedAsync(ct);
        await using (var file = new FileStream(part, FileMode.Append, FileAccess.Write))
        {
            while (true)
            {
                _active = 1;
                var data = await _owner.Bridge.FetchAsync(request, request.Url, offset, BrowserBridge.ChunkSize, ct);
                await file.WriteAsync(data, ct);
                // Flushing every chunk keeps the .part length on disk equal to offset, which the
                // next resume relies on.
                await file.FlushAsync(ct);
                offset += data.Length;
                Interlocked.Add(ref _downloaded, data.Length);
                Update(s => s);
                // A short chunk ends the file. A file that is an exact multiple of ChunkSize ends
                // with an empty chunk.
                if (data.Length < BrowserBridge.ChunkSize) break;
            }
        }
        // The rename happens only after the last chunk, so a leftover .part always means
        // unfinished.
        File.Move(part, target, overwrite: true);
        Complete();
    }

    // ---- Video de un sitio, con yt-dlp ----

    async Task RunYtDlpAsync(CancellationToken ct)
    {
        var request = _state.Request;
        var exe = YtDlp.Find()
                  ?? throw new DownloadException(Tr.T("Para descargar de este sitio hace falta yt-dlp."), "needs-ytdlp");
        // Without a directory, yt-dlp writes to the temp folder.
        var folder = request.Directory ?? Path.GetTempPath();
        Directory.CreateDirectory(folder);
        var baseName = request.FileName is { } f ? Path.GetFileNameWithoutExtension(f) : null;
        var args = YtDlp.Arguments(request.Url.ToString(), folder, baseName, request.Format ?? "best",
            request.Referrer, Ffmpeg.Find());
        string? cookies = null;
        if (request.Cookies is { Count: > 0 })
        {
            cookies = YtDlp.NewCookiesPath();
            await File.WriteAllTextAsync(cookies, YtDlp.CookiesFile(request.Cookies), ct);
            // The cookies go before the last argument, keeping the list's final entry last.
            args.InsertRange(args.Count - 1, ["--cookies", cookies]);
        }

        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        _connectionLimit = 1;
        SetStatus(DownloadStatus.Downloading);
        var errors = new List<string>();
        string? finalPath = null;
        try
        {
            using var proc = Process.Start(psi)!;
            _active = 1;
            _ = SampleSpeedAsync(ct);
            // El posproceso (unir, pasar a audio) se avisa en stderr, cada aviso terminado en \r: ver YtDlp.Arguments.
            void OnError(string line)
            {
                // Post-processing notices switch to Merging. Other bracketed lines are ignored.
                // Plain non-empty lines are kept as possible error text.
                if (line.StartsWith("[Merger]") || line.StartsWith("[ExtractAudio]") || line.StartsWith("[VideoConvertor]"))
                    SetStatus(DownloadStatus.Merging);
                else if (line.Length > 0 && !line.StartsWith('[')) lock (errors) errors.Add(line);
            }
            // stderr is drained concurrently with stdout so neither pipe fills and stalls yt-dlp.
            // It ignores ct so it always reads to the end.
            var stderr = Task.Run(async () =>
            {
                var buffer = new char[4096];
                var line = new System.Text.StringBuilder();
                int n;
                while ((n = await proc.StandardError.ReadAsync(buffer, CancellationToken.None)) > 0)
                    for (int i = 0; i < n; i++)
                    {
                        // Both \r and \n end a notice, and the empty pieces between them are
                        // dropped in OnError.
                        if (buffer[i] is not ('\r' or '\n')) { line.Append(buffer[i]); continue; }
                        OnError(line.ToString());
                        line.Clear();
                    }
                // Flushes the last notice when it has no terminator.
                OnError(line.ToString());
            }, CancellationToken.None);
            try
            {
                // stdout carries progress lines and, once done, the final file as a rooted path.
                while (await proc.StandardOutput.ReadLineAsync(ct) is { } line)
                {
                    if (YtDlp.ParseProgress(line) is { } p)
                    {
                        Interlocked.Exchange(ref _downloaded, p.Downloaded);
                        if (p.Total is { } total) lock (_lock) _state = _state with { TotalBytes = total };
                    }
                    else if (!line.StartsWith('[') && Path.IsPathRooted(line.Trim()))
                        finalPath = line.Trim();
                }
                await proc.WaitForExitAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // Killing the whole tree also stops child processes such as FFmpeg. The exception
                // only means the process already exited.
                try { proc.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                throw;
            }
            // The stderr reader is awaited before errors is read, so the list is complete.
            await stderr;
            if (proc.ExitCode != 0 || finalPath is null || !File.Exists(finalPath))
            {
                // "ERROR:" lines are preferred. Otherwise the last three plain lines are used.
                var text = string.Join("\n", errors.Where(e => e.StartsWith("ERROR:"))).Trim();
                if (text.Length == 0) text = string.Join("\n", errors.TakeLast(3)).Trim();
                if (text.Contains("ffmpeg", StringComparison.OrdinalIgnoreCase) && Ffmpeg.Find() is null)
                    throw new DownloadException(Tr.T("Para unir el video y el audio hace falta FFmpeg."), "needs-ffmpeg");
                throw new DownloadException(text.Length > 0 ? text : Tr.T("yt-dlp no pudo descargar el video."), "ytdlp");
            }
        }
        finally
        {
            // The cookies file is removed on every exit path, including failures and cancellation.
            if (cookies is not null) File.Delete(cookies);
        }
        // finalPath is non-null here, because the check above threw otherwise.
        var size = new FileInfo(finalPath).Length;
        lock (_lock) _downloaded = size;
        Update(s => s with { FilePath = finalPath, TotalBytes = size });
        Complete();
    }
}
