/*
 * Writes one value of each payload field kind, including null strings and byte arrays, and checks
 * the reader returns them in written order.
 */
namespace CoreNodeSQL.Shared.Tests;

public class PayloadTests
{
    [Fact]
    public void ReaderReturnsFieldsInWrittenOrder()
    {
        var data = new PayloadWriter()
            .WriteInt32(-5)
            .WriteInt64(long.MaxValue)
            .WriteDouble(1.25)
            .WriteBool(true)
            .WriteByte(200)
            .WriteString("héllo")
            .WriteString(null)
            .WriteBytes([4, 5])
            .WriteBytes(null)
            .ToArray();

        var reader = new PayloadReader(data);

        Assert.Equal(-5, reader.ReadInt32());
        Assert.Equal(long.MaxValue, reader.ReadInt64());
        Assert.Equal(1.25, reader.ReadDouble());
        Assert.True(reader.ReadBool());
        Assert.Equal(200, reader.ReadByte());
        // Non-ASCII text checks that the string encoding round-trips beyond single-byte
        // characters.
        Assert.Equal("héllo", reader.ReadString());
        Assert.Null(reader.ReadString());
        Assert.Equal(new byte[] { 4, 5 }, reader.ReadBytes());
        // HasMore stays true before the final null byte array, so even a null field takes up
        // bytes.
        Assert.True(reader.HasMore);
        Assert.Null(reader.ReadBytes());
        Assert.False(reader.HasMore);
    }
}
