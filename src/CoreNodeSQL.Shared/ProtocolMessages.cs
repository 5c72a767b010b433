/*
 * Serializes message payloads as a flat run of fields. PayloadWriter appends them, and
 * PayloadReader must read them back in the same order with the same types, because only strings
 * and byte arrays carry length prefixes. SqlParameter uses this pair to send a name, a ColumnType
 * byte and a value whose layout depends on that byte.
 */
using System.Text;

namespace CoreNodeSQL.Shared;

/// <summary>
/// Binary payload writer. Writes length-prefixed fields sequentially.
/// </summary>
public class PayloadWriter
{
    private readonly MemoryStream _ms = new();
    private readonly BinaryWriter _bw;

    public PayloadWriter()
    {
        // BinaryWriter writes numbers little-endian, unlike the big-endian frame header. leaveOpen
        // means disposing the writer would not close the stream.
        _bw = new BinaryWriter(_ms, Encoding.UTF8, leaveOpen: true);
    }

    public PayloadWriter WriteInt32(int value)
    {
        _bw.Write(value);
        return this;
    }

    public PayloadWriter WriteInt64(long value)
    {
        _bw.Write(value);
        return this;
    }

    public PayloadWriter WriteDouble(double value)
    {
        _bw.Write(value);
        return this;
    }

    public PayloadWriter WriteBool(bool value)
    {
        _bw.Write(value);
        return this;
    }

    public PayloadWriter WriteByte(byte value)
    {
        _bw.Write(value);
        return this;
    }

    /// <summary>
    /// A string is a 32-bit byte count followed by its UTF-8 bytes, with -1 for null. An empty
    /// string (count 0) therefore reads back as empty, not null. For example, hé is written as 3
    /// and then three bytes.
    /// </summary>
    public PayloadWriter WriteString(string? value)
    {
        if (value is null)
        {
            _bw.Write(-1); // -1 = null marker
        }
        else
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            _bw.Write(bytes.Length);
            _bw.Write(bytes);
        }
        return this;
    }

    public PayloadWriter WriteBytes(byte[]? value)
    {
        if (value is null)
        {
            _bw.Write(-1);
        }
        else
        {
            _bw.Write(value.Length);
            _bw.Write(value);
        }
        return this;
    }

    /// <summary>
    /// Flushes first so every buffered field is in the stream before the copy. The writer stays
    /// usable, so later writes append to the same buffer.
    /// </summary>
    public byte[] ToArray()
    {
        _bw.Flush();
        return _ms.ToArray();
    }
}

/// <summary>
/// Binary payload reader. Reads length-prefixed fields sequentially.
/// </summary>
public class PayloadReader
{
    private readonly BinaryReader _br;

    public PayloadReader(byte[] data)
    {
        _br = new BinaryReader(new MemoryStream(data), Encoding.UTF8, leaveOpen: false);
    }

    public int ReadInt32() => _br.ReadInt32();
    public long ReadInt64() => _br.ReadInt64();
    public double ReadDouble() => _br.ReadDouble();
    public bool ReadBool() => _br.ReadBoolean();
    public byte ReadByte() => _br.ReadByte();

    /// <summary>
    /// Any negative length reads as null. BinaryReader.ReadBytes returns a shorter array if the
    /// data ends early.
    /// </summary>
    public string? ReadString()
    {
        var length = _br.ReadInt32();
        if (length < 0) return null;
        var bytes = _br.ReadBytes(length);
        return Encoding.UTF8.GetString(bytes);
    }

    public byte[]? ReadBytes()
    {
        var length = _br.ReadInt32();
        if (length < 0) return null;
        return _br.ReadBytes(length);
    }

    public bool HasMore => _br.BaseStream.Position < _br.BaseStream.Length;
}

/// <summary>
/// SQL parameter that can be passed over the wire to the server.
/// </summary>
public class SqlParameter
{
    public string Name { get; set; } = string.Empty;
    public ColumnType Type { get; set; }
    public byte[]? BlobValue { get; set; }
    public string? TextValue { get; set; }
    public long IntegerValue { get; set; }
    public double RealValue { get; set; }

    /// <summary>
    /// Maps CLR values onto the four value kinds plus Null. A bool becomes integer 1 or 0, a float
    /// widens to double, and a DateTime becomes its round-trip O text. Any other type, such as
    /// short or decimal, falls to the default branch and is sent as its ToString text.
    /// </summary>
    public static SqlParameter FromObject(string name, object? value)
    {
        var p = new SqlParameter { Name = name };
        switch (value)
        {
            case null:
                p.Type = ColumnType.Null;
                break;
            case int i:
                p.Type = ColumnType.Integer;
                p.IntegerValue = i;
                break;
            case long l:
                p.Type = ColumnType.Integer;
                p.IntegerValue = l;
                break;
            case double d:
                p.Type = ColumnType.Real;
                p.RealValue = d;
                break;
            case float f:
                p.Type = ColumnType.Real;
                p.RealValue = f;
                break;
            case string s:
                p.Type = ColumnType.Text;
                p.TextValue = s;
                break;
            case byte[] b:
                p.Type = ColumnType.Blob;
                p.BlobValue = b;
                break;
            case bool b:
                p.Type = ColumnType.Integer;
                p.IntegerValue = b ? 1 : 0;
                break;
            case DateTime dt:
                p.Type = ColumnType.Text;
                p.TextValue = dt.ToString("O");
                break;
            default:
                p.Type = ColumnType.Text;
                p.TextValue = value.ToString();
                break;
        }
        return p;
    }

    /// <summary>
    /// Writes the name, then the type byte, then only the field that matches the type. A Null
    /// parameter writes no value, so it takes just the name and one byte. ReadFrom must follow this
    /// order exactly.
    /// </summary>
    public void WriteTo(PayloadWriter writer)
    {
        writer.WriteString(Name);
        writer.WriteByte((byte)Type);
        switch (Type)
        {
            case ColumnType.Integer:
                writer.WriteInt64(IntegerValue);
                break;
            case ColumnType.Real:
                writer.WriteDouble(RealValue);
                break;
            case ColumnType.Text:
                writer.WriteString(TextValue);
                break;
            case ColumnType.Blob:
                writer.WriteBytes(BlobValue);
                break;
        }
    }

    /// <summary>
    /// A null name reads back as empty. A type byte with no case here, Null included, consumes
    /// nothing after the type byte.
    /// </summary>
    public static SqlParameter ReadFrom(PayloadReader reader)
    {
        var p = new SqlParameter
        {
            Name = reader.ReadString() ?? string.Empty,
            Type = (ColumnType)reader.ReadByte()
        };
        switch (p.Type)
        {
            case ColumnType.Integer:
                p.IntegerValue = reader.ReadInt64();
                break;
            case ColumnType.Real:
                p.RealValue = reader.ReadDouble();
                break;
            case ColumnType.Text:
                p.TextValue = reader.ReadString();
                break;
            case ColumnType.Blob:
                p.BlobValue = reader.ReadBytes();
                break;
        }
        return p;
    }
}

/// <summary>
/// Type of a SQL value, sent as one byte ahead of the value.
/// </summary>
public enum ColumnType : byte
{
    /// <summary>
    /// Members take the values 0 to 4 in declaration order, and these numbers are what goes on the
    /// wire, so inserting or reordering members changes the encoding.
    /// </summary>
    Null,
    Integer,
    Real,
    Text,
    Blob
}
