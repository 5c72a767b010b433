/*
 * Checks that SqlParameter.FromObject maps CLR values to column types and that the name, type and
 * value survive a write and read through a payload.
 */
namespace CoreNodeSQL.Shared.Tests;

public class SqlParameterTests
{
    /// <summary>
    /// Ints widen to long, floats to double, and bools to 1 or 0. Other types such as DateTime and
    /// Version become text, so the DateTime appears as its round-trip string.
    /// </summary>
    public static TheoryData<object?, ColumnType, object?> Values => new()
    {
        { null, ColumnType.Null, null },
        { 5, ColumnType.Integer, 5L },
        { long.MinValue, ColumnType.Integer, long.MinValue },
        { 2.5, ColumnType.Real, 2.5 },
        { 0.75f, ColumnType.Real, 0.75 },
        { "text", ColumnType.Text, "text" },
        { new byte[] { 1, 2 }, ColumnType.Blob, new byte[] { 1, 2 } },
        { true, ColumnType.Integer, 1L },
        { false, ColumnType.Integer, 0L },
        { new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), ColumnType.Text, "2026-01-02T03:04:05.0000000Z" },
        { new Version(1, 2), ColumnType.Text, "1.2" }
    };

    [Theory]
    [MemberData(nameof(Values))]
    public void FromObjectMapsValueAndCarriesItAcrossPayload(object? value, ColumnType type, object? expected)
    {
        var writer = new PayloadWriter();
        SqlParameter.FromObject("@p", value).WriteTo(writer);
        // A trailing 99 proves ReadFrom consumes exactly the bytes the parameter wrote, no fewer
        // and no more.
        writer.WriteInt32(99);
        var reader = new PayloadReader(writer.ToArray());

        var read = SqlParameter.ReadFrom(reader);

        Assert.Equal("@p", read.Name);
        Assert.Equal(type, read.Type);
        // Only the accessor matching the read type is compared, so Null expects null.
        object? readValue = read.Type switch
        {
            ColumnType.Integer => read.IntegerValue,
            ColumnType.Real => read.RealValue,
            ColumnType.Text => read.TextValue,
            ColumnType.Blob => read.BlobValue,
            _ => null
        };
        Assert.Equal(expected, readValue);
        Assert.Equal(99, reader.ReadInt32());
    }
}
