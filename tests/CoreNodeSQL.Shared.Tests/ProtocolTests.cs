/*
 * Tests the frame format: one type byte, a four-byte big-endian payload length, then the payload.
 * Reads must reassemble frames from partial reads, return null when the stream ends inside a
 * frame, and throw on negative or oversized lengths.
 */
using System.Buffers.Binary;

namespace CoreNodeSQL.Shared.Tests;

public class ProtocolTests
{
    [Fact]
    public async Task SendWritesFrameThatReadReturnsWhenBytesArriveFewAtATime()
    {
        using var sent = new MemoryStream();
        await Protocol.SendMessageAsync(sent, (MessageType)7, [1, 2, 3]);

        // Type 7, length 3 as 0,0,0,3, then payload 1,2,3.
        Assert.Equal(new byte[] { 7, 0, 0, 0, 3, 1, 2, 3 }, sent.ToArray());
        var message = await Protocol.ReadMessageAsync(new TrickleStream(sent.ToArray()));
        Assert.Equal((MessageType)7, message!.Value.Type);
        Assert.Equal(new byte[] { 1, 2, 3 }, message.Value.Payload);
    }

    [Fact]
    public async Task EmptyPayloadRoundTrips()
    {
        using var stream = new MemoryStream();
        await Protocol.SendMessageAsync(stream, (MessageType)1, []);
        stream.Position = 0;

        var message = await Protocol.ReadMessageAsync(stream);

        // An empty payload leaves only the header, so the stream length equals HeaderSize.
        Assert.Equal(Protocol.HeaderSize, stream.Length);
        Assert.Empty(message!.Value.Payload);
    }

    /// <summary>
    /// The first row ends inside the header; the second declares 4 payload bytes but supplies only
    /// 2.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 1, 0, 0 })]
    [InlineData(new byte[] { 1, 0, 0, 0, 4, 9, 9 })]
    public async Task StreamEndingInsideFrameGivesNull(byte[] bytes)
    {
        Assert.Null(await Protocol.ReadMessageAsync(new MemoryStream(bytes)));
    }

    [Theory]
    [InlineData(-1)]
    [InlineData(Protocol.MaxPayloadSize + 1)]
    public async Task InvalidLengthThrows(int length)
    {
        var header = new byte[Protocol.HeaderSize];
        // Offset 1 skips the type byte, so the length lands where the reader expects it.
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(1), length);

        await Assert.ThrowsAsync<ProtocolException>(() => Protocol.ReadMessageAsync(new MemoryStream(header)));
    }

    /// <summary>
    /// Returns at most two bytes per read, forcing the reader to loop until the frame is complete.
    /// </summary>
    private sealed class TrickleStream(byte[] data) : MemoryStream(data)
    {
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
            => base.ReadAsync(buffer[..Math.Min(2, buffer.Length)], cancellationToken);
    }
}
