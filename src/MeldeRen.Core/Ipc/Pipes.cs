using System.IO.Pipes;
using System.Text.Json;

namespace MeldeRen.Core.Ipc;

public static class PipeNames
{
    /// <summary>Un canal por usuario, como el mutex de la app.</summary>
    public static string Default { get; } = "MeldeRen-" + Environment.UserName;
}

/// <summary>Un mensaje por conexión: se manda y se espera la respuesta.</summary>
public static class PipeClient
{
    public static async Task<IpcMessage> SendAsync(string pipe, IpcMessage msg, TimeSpan timeout)
    {
        await using var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        // ConnectAsync lanza TimeoutException si nadie atiende a tiempo.
        await client.ConnectAsync((int)timeout.TotalMilliseconds);
        await NativeMessaging.WriteAsync(client, msg.ToJson());
        var reply = await NativeMessaging.ReadAsync(client)
                    ?? throw new IOException("MeldeRen cerró el canal sin responder.");
        try
        {
            return IpcMessage.FromJson(reply) ?? throw new IOException("Respuesta vacía.");
        }
        catch (JsonException ex) { throw new IOException("Respuesta ilegible: " + ex.Message, ex); }
    }
}

/// <summary>Atiende a cada cliente por separado: un mensaje, el handler, la respuesta.</summary>
public sealed class PipeServer(string pipe, Func<IpcMessage, CancellationToken, Task<IpcMessage>> handler)
    : IAsyncDisposable
{
    readonly CancellationTokenSource _cts = new();
    Task? _loop;

    public void Start() => _loop = Task.Run(() => AcceptLoopAsync(_cts.Token));

    NamedPipeServerStream Listen() => new(pipe, PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
        PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    async Task AcceptLoopAsync(CancellationToken ct)
    {
        var server = Listen();
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await server.WaitForConnectionAsync(ct);
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException)
            {
                await server.DisposeAsync();
                if (ct.IsCancellationRequested) return;
                server = Listen();
                continue;
            }
            // La próxima instancia ya escucha antes de atender esta: nunca queda el canal sin nadie.
            var accepted = server;
            server = Listen();
            _ = ServeAsync(accepted, ct);
        }
        await server.DisposeAsync();
    }

    async Task ServeAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        await using (server)
        {
            try
            {
                IpcMessage reply;
                try
                {
                    var json = await NativeMessaging.ReadAsync(server, ct);
                    if (json is null) return;
                    var msg = IpcMessage.FromJson(json) ?? throw new InvalidDataException("Mensaje vacío.");
                    reply = await handler(msg, ct);
                }
                catch (Exception ex) when (ex is not (OperationCanceledException or IOException))
                {
                    // Un mensaje que no se entiende, o que el handler no pudo atender, igual tiene respuesta.
                    reply = IpcMessage.Failure(ex.Message);
                }
                await NativeMessaging.WriteAsync(server, reply.ToJson(), ct);
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
            {
                // El cliente se fue o la app cierra: no hay a quién responder.
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        if (_loop is not null)
        {
            try { await _loop; } catch (OperationCanceledException) { }
        }
        _cts.Dispose();
    }
}
