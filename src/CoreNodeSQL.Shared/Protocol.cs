/*
 * Frames messages on a stream as a five-byte header, which is a type byte then a big-endian 32-bit
 * payload length, followed by the payload. A read returns null when the stream ends before a whole
 * frame arrives. It throws ProtocolException when the length is negative or above the size limit.
 */
using System.Buffers.Binary;

namespace CoreNodeSQL.Shared;

/// <summary>
/// Length-prefixed protocol helpers for reading and writing framed messages over streams.
/// </summary>
public static class Protocol
{
    public const int HeaderSize = 5; // 1 byte type + 4 byte length
    /// <summary>
    /// 64 MB is 67,108,864 bytes. ReadMessageAsync checks this limit before it allocates the
    /// payload buffer.
    /// </summary>
    public const int MaxPayloadSize = 64 * 1024 * 1024; // 64 MB
    public const int ProtocolVersion = 2;

    public static async Task SendMessageAsync(Stream stream, MessageType type, byte[] payload, CancellationToken ct = default)
    {
        var header = new byte[HeaderSize];
        header[0] = (byte)type;
        // For example, a 300-byte payload gives the length bytes 00 00 01 2C after the type byte.
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(1), payload.Length);

        await stream.WriteAsync(header, ct).ConfigureAwait(false);
        if (payload.Length > 0)
        {
            await stream.WriteAsync(payload, ct).ConfigureAwait(false);
        }
        // Flushing after each message pushes buffered bytes out so the peer can read the whole
        // frame.
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    public static async Task<(MessageType Type, byte[] Payload)?> ReadMessageAsync(Stream stream, CancellationToken ct = default)
    {
        var header = new byte[HeaderSize];
        var bytesRead = await ReadExactlyAsync(stream, header, 0, HeaderSize, ct).ConfigureAwait(false);
        if (bytesRead < HeaderSize)
        {
            return null;
        }

        var type = (MessageType)header[0];
        var length = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(1));

        // The check runs before allocation, so a corrupt header cannot ask for a negative or
        // oversized array.
        if (length < 0 || length > MaxPayloadSize)
        {
            throw new ProtocolException($"Invalid payload length: {length}");
        }

        var payload = new byte[length];
        if (length > 0)
        {
            var payloadRead = await ReadExactlyAsync(stream, payload, 0, length, ct).ConfigureAwait(false);
            if (payloadRead < length)
            {
                return null;
            }
        }

        return (type, payload);
    }

    /// <summary>
    /// Loops because one ReadAsync may return fewer bytes than asked for. When the stream ends it
    /// returns the count read so far, and callers treat a short count as a closed connection.
    /// </summary>
    private static async Task<int> ReadExactlyAsync(Stream stream, byte[] buffer, int offset, int count, CancellationToken ct)
    {
        var totalRead = 0;
        while (totalRead < count)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(offset + totalRead, count - totalRead), ct).ConfigureAwait(false);
            if (read == 0)
            {
                return totalRead; // Stream closed
            }
            totalRead += read;
        }
        return totalRead;
    }
}

public class ProtocolException(string message) : Exception(message);

/// <summary>
/// Kind of a framed message, sent as the header's one type byte.
/// </summary>
public enum MessageType : byte
{
}
