/*
 * Frames JSON text as a 4-byte little-endian length followed by its UTF-8 bytes, on any stream.
 * ReadAsync reads the header and then the body through ReadFullAsync, which keeps reading because
 * one stream read may return fewer bytes than asked. WriteAsync puts header and body into one
 * buffer, writes it in a single call, then flushes.
 */
using System.Buffers.Binary;
using System.Text;

namespace MeldeRen.Core.Ipc;

/// <summary>El marco de Native Messaging: 4 bytes de largo (little-endian) y el JSON en UTF-8.</summary>
public static class NativeMessaging
{
    /// <summary>Lo más que el navegador manda en un mensaje (64 MiB).</summary>
    public const int MaxLength = 64 * 1024 * 1024;

    /// <summary>null si la entrada terminó antes de un encabezado.</summary>
    public static async Task<string?> ReadAsync(Stream stream, CancellationToken ct = default)
    {
        var header = new byte[4];
        int got = await ReadFullAsync(stream, header, ct);
        // No bytes at all before a header means the other side closed cleanly, reported as null; a
        // header cut short is a broken frame instead.
        if (got == 0) return null;
        if (got < 4) throw new IOException("El mensaje llegó cortado.");
        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // A header with its top bit set reads as negative, so this rejects negative, zero and
        // over-64 MiB lengths before the body buffer is allocated.
        if (length <= 0 || length > MaxLength)
            throw new InvalidDataException($"Largo de mensaje inválido: {length}.");
        var body = new byte[length];
        if (await ReadFullAsync(stream, body, ct) < length) throw new IOException("El mensaje llegó cortado.");
        return Encoding.UTF8.GetString(body);
    }

    public static async Task WriteAsync(Stream stream, string json, CancellationToken ct = default)
    {
        var body = Encoding.UTF8.GetBytes(json);
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        // The flush pushes the frame out at once, so a reader blocked on the reply does not wait
        // on buffered bytes.
        await stream.WriteAsync(frame, ct);
        await stream.FlushAsync(ct);
    }

    static async Task<int> ReadFullAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            int n = await stream.ReadAsync(buffer.AsMemory(total), ct);
            // A zero read is end of stream; returning the short count lets ReadAsync tell a clean
            // end from a truncated message.
            if (n == 0) break;
            total += n;
        }
        return total;
    }
}
