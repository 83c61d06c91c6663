/*
 * Tests for the native-messaging host process and the named-pipe IPC it relays to. One test starts
 * MeldeRen.Host.dll under dotnet with stdin and stdout redirected. It writes framed JSON with
 * NativeMessaging.WriteAsync and reads one framed reply, while an in-process PipeServer answers
 * whatever the host forwards. Other tests call PipeServer and PipeClient directly, and check the
 * length-prefixed framing on MemoryStreams.
 */
using System.Diagnostics;
using System.Text;
using MeldeRen.Core.Download;
using MeldeRen.Core.Ipc;

namespace MeldeRen.Tests;

public class HostTests
{
    static Process StartHost()
    {
        // UseShellExecute must be false for the standard streams to be redirected.
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MeldeRen.Host.dll"));
        return Process.Start(psi)!;
    }

    static async Task<IpcMessage> Exchange(Process host, string json)
    {
        await NativeMessaging.WriteAsync(host.StandardInput.BaseStream, json);
        // The 20 s WaitAsync makes a host that never replies fail the test instead of hanging it.
        var reply = await NativeMessaging.ReadAsync(host.StandardOutput.BaseStream).WaitAsync(TimeSpan.FromSeconds(20));
        return IpcMessage.FromJson(reply!)!;
    }

    [Fact]
    public async Task Host_RelaysToPipe_AndAnswersBadMessagesWithoutStopping()
    {
        var seen = new List<string>();
        // The server listens on PipeNames.Default, the pipe the test expects the host to relay to.
        // It records each message type and always answers with a fixed pong.
        await using var server = new PipeServer(PipeNames.Default, (m, _) =>
        {
            lock (seen) seen.Add(m.Type);
            return Task.FromResult(new IpcMessage { Type = "pong", Ok = true, Version = "9.9.9" });
        });
        server.Start();
        using var host = StartHost();

        var pong = await Exchange(host, """{"type":"ping","browser":"firefox"}""");
        Assert.Equal(("pong", true, "9.9.9"), (pong.Type, pong.Ok, pong.Version));

        // Text that is not JSON must get a "result" reply with Ok false and an error from the host
        // itself, and the host must keep running for the next message.
        var bad = await Exchange(host, "esto no es json");
        Assert.Equal(("result", false), (bad.Type, bad.Ok));
        Assert.False(string.IsNullOrEmpty(bad.Error));

        Assert.True((await Exchange(host, """{"type":"ping"}""")).Ok);
        // Closing stdin is the end of input; the host is expected to exit with code 0 within 10 s.
        host.StandardInput.Close();
        Assert.True(host.WaitForExit(10_000));
        Assert.Equal(0, host.ExitCode);
        // Only the two well-formed pings reached the pipe server; the bad message never got past
        // the host.
        Assert.Equal(["ping", "ping"], seen);
    }

    [Fact]
    public async Task Pipe_BadMessageGetsFailureReply_AndNoServerTimesOut()
    {
        // A unique pipe name keeps this test apart from PipeNames.Default and from other runs.
        var name = "melderen-test-" + Guid.NewGuid().ToString("N")[..8];
        await using var server = new PipeServer(name, (m, _) => Task.FromResult(IpcMessage.Success()));
        server.Start();
        Assert.True((await PipeClient.SendAsync(name, new IpcMessage { Type = "show" }, TimeSpan.FromSeconds(5))).Ok);
        // Mil avisos, de a cuatro a la vez: ninguno se pierde entre una conexión y la siguiente.
        var pings = await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => Task.Run(async () =>
        {
            int ok = 0;
            for (int i = 0; i < 250; i++)
                if ((await PipeClient.SendAsync(name, new IpcMessage { Type = "ping" }, TimeSpan.FromSeconds(5))).Ok) ok++;
            return ok;
        })));
        // Four tasks times 250 sends each gives 1000 replies, all of which must be Ok.
        Assert.Equal(1000, pings.Sum());

        using var raw = new System.IO.Pipes.NamedPipeClientStream(".", name, System.IO.Pipes.PipeDirection.InOut);
        await raw.ConnectAsync(5000);
        // "[1,2" is a correctly framed message whose body is broken JSON; the server must still
        // send a failure reply.
        await NativeMessaging.WriteAsync(raw, "[1,2");
        var reply = IpcMessage.FromJson((await NativeMessaging.ReadAsync(raw))!)!;
        Assert.False(reply.Ok);

        // No server listens on this name, so the 200 ms connect timeout must surface as a
        // TimeoutException.
        await Assert.ThrowsAsync<TimeoutException>(() =>
            PipeClient.SendAsync(name + "-nadie", new IpcMessage { Type = "ping" }, TimeSpan.FromMilliseconds(200)));
    }

    [Fact]
    public async Task Framing_EndOfInput_CutMessage_AndImpossibleLength()
    {
        // An empty stream is a clean end of input and reads as null.
        Assert.Null(await NativeMessaging.ReadAsync(new MemoryStream()));
        // Only 2 of the 4 prefix bytes arrive, so the read fails with IOException.
        await Assert.ThrowsAsync<IOException>(() => NativeMessaging.ReadAsync(new MemoryStream([5, 0])));
        // The prefix announces 5 bytes, but only 1 follows.
        await Assert.ThrowsAsync<IOException>(() => NativeMessaging.ReadAsync(new MemoryStream([5, 0, 0, 0, (byte)'{'])));
        // A zero length is rejected as invalid data.
        await Assert.ThrowsAsync<InvalidDataException>(() => NativeMessaging.ReadAsync(new MemoryStream([0, 0, 0, 0])));
        // The prefix is little-endian, so 0x7f in the last byte announces about 2.1 billion bytes,
        // which is rejected before any read.
        await Assert.ThrowsAsync<InvalidDataException>(() => NativeMessaging.ReadAsync(new MemoryStream([0, 0, 0, 0x7f])));

        var ms = new MemoryStream();
        await NativeMessaging.WriteAsync(ms, "{\"a\":\"ñ\"}");
        // The JSON {"a":"ñ"} is 9 characters, but ñ takes 2 bytes in UTF-8, so the little-endian
        // prefix is 10.
        Assert.Equal(new byte[] { 10, 0, 0, 0 }, ms.ToArray()[..4]);
        ms.Position = 0;
        Assert.Equal("{\"a\":\"ñ\"}", await NativeMessaging.ReadAsync(ms));
    }

    [Fact]
    public void DownloadMessage_GivesTheRequestTheAppAdds()
    {
        var msg = IpcMessage.FromJson("""
            {"type":"download","url":"https://cdn.example/v.m3u8","fileName":"clip.mp4","referrer":"https://example/page",
             "headers":{"X-A":"1"},"cookies":[{"name":"s","value":"v","domain":".example","hostOnly":false,"expirationDate":17.5}],
             "kind":"hls","format":"720","size":1234,"useBrowser":true,"captured":true}
            """)!;
        var r = msg.ToRequest("/dl");
        Assert.Equal(new Uri("https://cdn.example/v.m3u8"), r.Url);
        Assert.Equal(("clip.mp4", "/dl", DownloadKind.Hls, "720", 1234L), (r.FileName, r.Directory, r.Kind, r.Format, r.KnownSize));
        // The message's "captured" maps to FromBrowser and "useBrowser" to UseBrowser.
        Assert.True(r.FromBrowser && r.UseBrowser);
        Assert.Equal("1", r.Headers!["X-A"]);
        Assert.Equal(17.5, r.Cookies![0].ExpirationDate);
        // A message without a kind gives an Http request.
        Assert.Equal(DownloadKind.Http, new IpcMessage { Url = "https://a/b" }.ToRequest("/dl").Kind);
        // The JSON literal null gives a null message, not an exception.
        Assert.Null(IpcMessage.FromJson("null"));
    }
}
