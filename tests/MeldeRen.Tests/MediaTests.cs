/*
 * Media tests that drive the manager as the app does: each JSON message goes through
 * IpcMessage.FromJson and ToRequest before Add. Files serves a directory or an in-memory map
 * through LocalServer, and Run calls ffmpeg to make real HLS and MP4 inputs. Ffmpeg.Override and
 * YtDlp.Override are static: setting one to "none" hides that tool, and setting it to a path
 * supplies it. That is why each phase sets them before it adds a download.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using MeldeRen.Core.Download;
using MeldeRen.Core.Ipc;
using MeldeRen.Core.Media;
using static MeldeRen.Tests.EngineTests;

namespace MeldeRen.Tests;

// yt-dlp y ffmpeg de Debian, con los Override (Find busca los .exe de Windows). Las pruebas de esta
// clase corren una tras otra porque los Override son estáticos.
public class MediaTests
{
    const string FfmpegPath = "/usr/bin/ffmpeg", YtDlpPath = "/usr/bin/yt-dlp";

    static DownloadTask AddLikeTheApp(DownloadManager m, string json, string dir) =>
        m.Add(IpcMessage.FromJson(json)!.ToRequest(dir), autoStart: true);

    static void Run(string exe, string args, string dir)
    {
        var p = Process.Start(new ProcessStartInfo(exe, args) { WorkingDirectory = dir, RedirectStandardError = true, RedirectStandardOutput = true })!;
        // Reading stderr to the end before WaitForExit keeps the child from blocking on a full
        // pipe.
        p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    static LocalServer Files(string dir, Func<string, byte[]?>? extra = null) => new((me, ctx) =>
    {
        var name = ctx.Request.Url!.AbsolutePath.TrimStart('/');
        // The in-memory map wins; only names it lacks fall back to files in dir, and anything else
        // gets a 404.
        var data = extra?.Invoke(name) ?? (File.Exists(Path.Combine(dir, name)) ? File.ReadAllBytes(Path.Combine(dir, name)) : null);
        if (data is null) { ctx.Response.StatusCode = 404; return Task.CompletedTask; }
        return me.Serve(ctx, data, contentType: name.EndsWith(".mp4") ? "video/mp4" : null);
    });

    static byte[] Encrypt(byte[] plain, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        // AES-CBC with PKCS7 padding, the scheme that HLS AES-128 segments use.
        return aes.EncryptCbc(plain, iv, PaddingMode.PKCS7);
    }

    [Fact]
    public async Task Hls_PicksTheQuality_DecryptsAes128_KeepsTsWithoutFfmpeg()
    {
        // With ffmpeg hidden, the segments must be joined as-is into a .ts file.
        Ffmpeg.Override = "none";
        var key = RandomNumberGenerator.GetBytes(16);
        var p = Enumerable.Range(0, 4).Select(i => Data(5000 + i)).ToArray();
        // Without an IV attribute, HLS uses the segment's media sequence number as a big-endian
        // 128-bit IV. The list starts at 7, so s1.ts is number 8.
        var ivSeq = new byte[16]; ivSeq[15] = 8;
        // Matches the IV=0x000102…0f attribute on s2.ts in the playlist.
        var ivFixed = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
        // The 720p list has five entries: s0 in clear, s1 with the sequence IV, s2 with the fixed
        // IV, and both.ts twice. The byte ranges are 3000@0 and then 2003 continuing at 3000,
        // which covers all 5003 bytes of p[3].
        var files = new Dictionary<string, byte[]>
        {
            ["m.m3u8"] = Encoding.UTF8.GetBytes("#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=500000,RESOLUTION=640x360\nlow/i.m3u8\n" +
                "#EXT-X-STREAM-INF:BANDWIDTH=1500000,RESOLUTION=1280x720\nhd/i.m3u8\n#EXT-X-STREAM-INF:BANDWIDTH=3000000,RESOLUTION=1920x1080\nfhd/i.m3u8\n"),
            ["hd/i.m3u8"] = Encoding.UTF8.GetBytes("#EXTM3U\n#EXT-X-MEDIA-SEQUENCE:7\n#EXTINF:1.0,\ns0.ts\n" +
                "#EXT-X-KEY:METHOD=AES-128,URI=\"/key.bin\"\n#EXTINF:1.0,\ns1.ts\n" +
                "#EXT-X-KEY:METHOD=AES-128,URI=\"/key.bin\",IV=0x000102030405060708090a0b0c0d0e0f\n#EXTINF:1.0,\ns2.ts\n" +
                "#EXT-X-KEY:METHOD=NONE\n#EXTINF:1.0,\n#EXT-X-BYTERANGE:3000@0\nboth.ts\n#EXTINF:1.0,\n#EXT-X-BYTERANGE:2003\nboth.ts\n#EXT-X-ENDLIST\n"),
            ["hd/s0.ts"] = p[0], ["hd/s1.ts"] = Encrypt(p[1], key, ivSeq), ["hd/s2.ts"] = Encrypt(p[2], key, ivFixed),
            ["hd/both.ts"] = p[3], ["key.bin"] = key,
        };
        var dir = Directory.CreateTempSubdirectory().FullName;
        using var srv = Files(dir, n => files.GetValueOrDefault(n));
        var (m, _, _) = NewManager();
        // Format "720" must select the 1280x720 variant, hd/i.m3u8.
        var task = await WaitEnd(AddLikeTheApp(m, $$"""{"type":"download","url":"{{srv.Url("m.m3u8")}}","kind":"hls","format":"720","fileName":"clip.mp4"}""", dir));

        Assert.Equal(DownloadStatus.Completed, task.Status);
        // Without ffmpeg the output keeps the .ts extension in place of the requested .mp4.
        Assert.Equal(Path.Combine(dir, "clip.ts"), task.State.FilePath);
        Assert.Equal(p[0].Concat(p[1]).Concat(p[2]).Concat(p[3]).ToArray(), File.ReadAllBytes(task.State.FilePath!));
        Assert.Equal((5, 5), (task.State.MediaSegmentsTotal, task.State.MediaSegmentsDone));
        Assert.NotNull(task.State.Note);
        // The temporary parts directory is removed after a successful join.
        Assert.False(Directory.Exists(Path.Combine(dir, "clip.mp4.parts")));

        // La misma lista otra vez: el nombre libre se busca con la extensión final y no pisa la primera.
        var json = $$"""{"type":"download","url":"{{srv.Url("m.m3u8")}}","kind":"hls","format":"720","fileName":"clip.m3u8"}""";
        // The free-name check uses the final .ts name, so it finds clip.ts taken and picks "clip
        // (2).ts".
        var again = await WaitEnd(AddLikeTheApp(m, json, dir));
        Assert.Equal(Path.Combine(dir, "clip (2).ts"), again.State.FilePath);
        Assert.Equal(p[0].Concat(p[1]).Concat(p[2]).Concat(p[3]).ToArray(), File.ReadAllBytes(task.State.FilePath!));

        // Con SkipExisting se queda el que ya estaba: tras las listas no se pide ninguna parte.
        m.Options = m.Options with { SkipExisting = true };
        // "previo" is 6 bytes, so the skip can be told apart from a new download by
        // DownloadedBytes and by the file's content.
        File.WriteAllText(task.State.FilePath!, "previo");
        var served = srv.Requests;
        var skipped = await WaitEnd(AddLikeTheApp(m, json, dir));
        Assert.Equal((DownloadStatus.Completed, task.State.FilePath, 6L), (skipped.Status, skipped.State.FilePath, skipped.State.DownloadedBytes));
        Assert.Contains("no se volvió a descargar", skipped.State.Note);
        // Only the master and the variant playlist are fetched; no segment is requested.
        Assert.Equal((2, "previo"), (srv.Requests - served, File.ReadAllText(task.State.FilePath!)));
        Assert.False(Directory.Exists(task.State.FilePath + ".parts"));
        m.Options = m.Options with { SkipExisting = false };

        // Partes que no son video: ffmpeg no puede unirlas, y eso se dice con su texto, no como un corte de red.
        Ffmpeg.Override = FfmpegPath;
        var merge = await WaitEnd(AddLikeTheApp(m, json, dir));
        Assert.Equal((DownloadStatus.Error, "ffmpeg"), (merge.Status, merge.State.ErrorCode));
        Assert.StartsWith("ffmpeg no pudo unir el video", merge.State.Error);
    }

    [Fact]
    public async Task Hls_SeparateAudio_NeedsFfmpeg_ThenResumesAndMergesToMp4()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Two seconds of test video cut into 1 s HLS segments, v0.ts and onward, listed in v.m3u8.
        Run(FfmpegPath, "-f lavfi -i testsrc=size=128x96:rate=10 -t 2 -c:v libx264 -g 10 -f hls -hls_time 1 -hls_list_size 0 -hls_segment_filename v%d.ts v.m3u8", dir);
        Run(FfmpegPath, "-f lavfi -i sine=f=440:d=2 -c:a aac -f hls -hls_time 1 -hls_list_size 0 -hls_segment_filename a%d.ts a.m3u8", dir);
        // The master list points the video variant at a separate audio group, so joining the
        // streams requires ffmpeg.
        File.WriteAllText(Path.Combine(dir, "master.m3u8"), "#EXTM3U\n#EXT-X-MEDIA:TYPE=AUDIO,GROUP-ID=\"aud\",NAME=\"es\",DEFAULT=YES,URI=\"a.m3u8\"\n" +
            "#EXT-X-STREAM-INF:BANDWIDTH=200000,RESOLUTION=128x96,AUDIO=\"aud\"\nv.m3u8\n");
        using var srv = Files(dir);
        var (m, _, _) = NewManager();
        var outDir = Directory.CreateTempSubdirectory().FullName;

        Ffmpeg.Override = "none";
        var task = await WaitEnd(AddLikeTheApp(m, $$"""{"type":"download","url":"{{srv.Url("master.m3u8")}}","kind":"hls","fileName":"tv.mp4"}""", outDir));
        Assert.Equal(DownloadStatus.Error, task.Status);
        Assert.Equal("needs-ffmpeg", task.State.ErrorCode);
        // The parts already downloaded are kept after the needs-ffmpeg error, so a later start can
        // reuse them.
        Assert.NotEmpty(Directory.GetFiles(task.State.FilePath + ".parts"));

        Ffmpeg.Override = FfmpegPath;
        var served = srv.Requests;
        await task.StartAsync();
        Assert.Equal(DownloadStatus.Completed, task.Status);
        Assert.Equal(Path.Combine(outDir, "tv.mp4"), task.State.FilePath);
        // Bytes 4 to 8 of an MP4 file hold the "ftyp" box type.
        Assert.Equal("ftyp", Encoding.ASCII.GetString(File.ReadAllBytes(task.State.FilePath!)[4..8]));
        // At most three requests allows the playlists to be fetched again, but no segment.
        Assert.True(srv.Requests - served <= 3, "las partes ya bajadas no se piden otra vez");
    }

    [Fact]
    public async Task SiteVideo_ThroughYtDlp_LandsAtThePrintedPath_OrNeedsYtDlp()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // A one-second MP4 with audio. Faststart puts the moov box first.
        Run(FfmpegPath, "-f lavfi -i testsrc=size=128x96:rate=10 -f lavfi -i sine=f=440:d=1 -t 1 -c:v libx264 -c:a aac -movflags +faststart clip.mp4", dir);
        using var srv = Files(dir);
        var (m, _, _) = NewManager();
        var outDir = Directory.CreateTempSubdirectory().FullName;
        // The message carries a cookie for the test host.
        var json = $$"""{"type":"download","url":"{{srv.Url("clip.mp4")}}","kind":"video","fileName":"mi video.mp4","cookies":[{"name":"s","value":"1","domain":"127.0.0.1","hostOnly":true}]}""";

        YtDlp.Override = "none";
        var missing = await WaitEnd(AddLikeTheApp(m, json, outDir));
        Assert.Equal(("needs-ytdlp", DownloadStatus.Error), (missing.State.ErrorCode, missing.Status));

        YtDlp.Override = YtDlpPath;
        Ffmpeg.Override = FfmpegPath;
        var task = await WaitEnd(AddLikeTheApp(m, json, outDir), 120);
        Assert.True(task.Status == DownloadStatus.Completed, task.State.Error);
        Assert.Equal(Path.Combine(outDir, "mi video.mp4"), task.State.FilePath);
        Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "clip.mp4")), File.ReadAllBytes(task.State.FilePath!));
        // Each cookie file written for yt-dlp must be deleted once the download ends.
        Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "melderen-cookies-*.txt"));

        // Solo audio: mientras yt-dlp lo pasa a mp3 la descarga se ve «uniendo».
        var seen = new List<DownloadStatus>();
        m.TaskStatusChanged += t => { lock (seen) seen.Add(t.Status); };
        // The name becomes "canción" with no extension, and "format":"audio" is inserted just
        // before "kind". The final name is expected to get .mp3.
        var audio = await WaitEnd(AddLikeTheApp(m, json.Replace("mi video.mp4", "canción").Replace("\"kind\"", "\"format\":\"audio\",\"kind\""), outDir), 120);
        Assert.True(audio.Status == DownloadStatus.Completed, audio.State.Error);
        Assert.Equal(Path.Combine(outDir, "canción.mp3"), audio.State.FilePath);
        Assert.Contains(DownloadStatus.Merging, seen);
    }

    [Fact]
    public async Task BrowserBridge_RefusedWhenOff_FetchesThroughJobsWhenOn()
    {
        var (m, _, dir) = NewManager();
        // A blob: URL of kind "assembled" can only be fetched through the browser bridge.
        var json = """{"type":"download","url":"blob:https://page.example/6f1c","kind":"assembled","fileName":"armado.bin"}""";
        var refused = await WaitEnd(AddLikeTheApp(m, json, dir));
        Assert.Equal(DownloadStatus.Refused, refused.Status);
        Assert.Contains("Pro", refused.State.Error);
        Assert.Null(refused.State.FilePath);        // ni archivo ni nombre tomado
        Assert.Empty(Directory.GetFiles(dir));

        m.Bridge.Enabled = true;
        // A 300 ms job timeout lets the test see an unanswered job offered again.
        m.Bridge.JobTimeout = TimeSpan.FromMilliseconds(300);
        var task = AddLikeTheApp(m, json, dir);
        List<BrowserJob> jobs = [];
        // Polls until the manager has queued its job for the browser.
        while (jobs.Count == 0) { await Task.Delay(20); jobs = m.Bridge.TakeJobs(6).ToList(); }
        var job = Assert.Single(jobs);
        Assert.Equal(("blob:https://page.example/6f1c", 0L), (job.Url, job.Offset));
        Assert.Empty(m.Bridge.TakeJobs(6));          // entregado una sola vez
        // Waits 400 ms, past the 300 ms timeout, so the unanswered job becomes pending again.
        await Task.Delay(400);
        Assert.Single(m.Bridge.TakeJobs(6));          // no volvió a tiempo: pendiente otra vez
        // An unknown job id is refused.
        Assert.False(m.Bridge.Complete("otro", [1]));
        var data = Data(1000);
        Assert.True(m.Bridge.Complete(job.Id, data));
        // A second completion of the same job is refused.
        Assert.False(m.Bridge.Complete(job.Id, data));
        await WaitEnd(task);
        Assert.Equal(data, File.ReadAllBytes(task.State.FilePath!));

        // Con SkipExisting el mismo nombre no manda nada al navegador ni toca el archivo.
        m.Options = m.Options with { SkipExisting = true };
        // A 5 s budget, since with nothing to fetch the skip should finish quickly.
        var skipped = await WaitEnd(AddLikeTheApp(m, json, dir), 5);
        Assert.Equal((DownloadStatus.Completed, task.State.FilePath), (skipped.Status, skipped.State.FilePath));
        Assert.Empty(m.Bridge.TakeJobs(6));
        Assert.Equal(data, File.ReadAllBytes(task.State.FilePath!));
        Assert.False(File.Exists(task.State.FilePath + ".part"));
    }
}
