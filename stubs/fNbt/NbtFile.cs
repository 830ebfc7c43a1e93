// Stand-in for the fNbt package (not served here): reads and writes Java edition NBT files
// (big-endian, modified UTF-8 names, a named root compound), plain or GZip. Own code written from this repository's callers.
using System.Buffers.Binary;
using System.IO.Compression;

namespace fNbt;

/// <summary>
/// Unlike fNbt, whose NbtCompression also has a ZLib member, this stub knows only uncompressed and
/// GZip data.
/// </summary>
public enum NbtCompression { None, GZip, AutoDetect }

public sealed class NbtFile
{
    // The game refuses NBT nested deeper than 512 levels; the same bound keeps the reader's recursion finite.
    const int MaxDepth = 512;

    public NbtFile() { }
    public NbtFile(NbtCompound rootTag) => RootTag = rootTag;
    public NbtFile(string fileName) => LoadFromFile(fileName);

    /// <summary>
    /// This setter accepts any compound, even null, an unnamed one or one that already has a
    /// parent, where fNbt's setter throws; an unnamed root is saved here with an empty name.
    /// </summary>
    public NbtCompound RootTag { get; set; } = new("");

    public long LoadFromFile(string fileName, NbtCompression compression = NbtCompression.AutoDetect)
    {
        using var stream = File.OpenRead(fileName);
        LoadFromStream(stream, compression);
        return stream.Position;
    }

    public void LoadFromStream(Stream stream, NbtCompression compression = NbtCompression.AutoDetect)
    {
        if (compression == NbtCompression.AutoDetect)
        {
            if (!stream.CanSeek) { var copy = new MemoryStream(); stream.CopyTo(copy); copy.Position = 0; stream = copy; }
            long start = stream.Position; int first = stream.ReadByte(); stream.Position = start;
            // Only the GZip magic byte is recognised, so a ZLib stream is taken for uncompressed
            // NBT and fails to parse, whereas fNbt's auto-detection also picks ZLib.
            compression = first == 0x1F ? NbtCompression.GZip : NbtCompression.None;
        }
        using var input = compression == NbtCompression.GZip ? new BufferedStream(new GZipStream(stream, CompressionMode.Decompress, leaveOpen: true)) : null;
        var reader = new Reader(input ?? stream);
        if ((NbtTagType)reader.Byte() != NbtTagType.Compound) throw new InvalidDataException("NBT root must be a compound tag.");
        var name = reader.String();
        var root = (NbtCompound)reader.Payload(NbtTagType.Compound, 0);
        root.Name = name;
        RootTag = root;
    }

    public long SaveToFile(string fileName, NbtCompression compression)
    {
        using var stream = File.Create(fileName);
        SaveToStream(stream, compression);
        stream.Flush(true);
        return stream.Length;
    }

    public void SaveToStream(Stream stream, NbtCompression compression)
    {
        if (compression == NbtCompression.AutoDetect) throw new ArgumentException("Choose None or GZip to save.", nameof(compression));
        using var gzip = compression == NbtCompression.GZip ? new GZipStream(stream, CompressionLevel.Optimal, leaveOpen: true) : null;
        var output = new BufferedStream(gzip ?? stream);
        var writer = new Writer(output);
        writer.Byte((byte)NbtTagType.Compound); writer.String(RootTag.Name ?? ""); writer.Payload(RootTag);
        output.Flush();
    }

    sealed class Reader(Stream stream)
    {
        readonly byte[] _buffer = new byte[8];

        Span<byte> Read(int count) { stream.ReadExactly(_buffer, 0, count); return _buffer.AsSpan(0, count); }
        public byte Byte() => Read(1)[0];
        short Short() => BinaryPrimitives.ReadInt16BigEndian(Read(2));
        int Int() => BinaryPrimitives.ReadInt32BigEndian(Read(4));
        long Long() => BinaryPrimitives.ReadInt64BigEndian(Read(8));
        int Length() { int n = Int(); return n >= 0 ? n : throw new InvalidDataException("Negative NBT length."); }
        byte[] Bytes(int count) { var data = new byte[count]; stream.ReadExactly(data); return data; }

        /// <summary>
        /// Names and string values are decoded as modified UTF-8 here, and a four-byte UTF-8
        /// sequence is rejected, whereas fNbt decodes them with standard UTF-8.
        /// </summary>
        public string String()
        {
            var data = Bytes(BinaryPrimitives.ReadUInt16BigEndian(Read(2)));
            // Modified UTF-8: 1-3 byte sequences each giving one UTF-16 unit (NUL as C0 80, surrogates encoded one by one).
            var chars = new char[data.Length]; int n = 0;
            for (int i = 0; i < data.Length;)
            {
                int b = data[i];
                if (b < 0x80) { chars[n++] = (char)b; i++; }
                else if ((b & 0xE0) == 0xC0 && i + 1 < data.Length) { chars[n++] = (char)((b & 0x1F) << 6 | data[i + 1] & 0x3F); i += 2; }
                else if ((b & 0xF0) == 0xE0 && i + 2 < data.Length) { chars[n++] = (char)((b & 0x0F) << 12 | (data[i + 1] & 0x3F) << 6 | data[i + 2] & 0x3F); i += 3; }
                else throw new InvalidDataException("Malformed NBT string.");
            }
            return new string(chars, 0, n);
        }

        public NbtTag Payload(NbtTagType type, int depth)
        {
            if (depth > MaxDepth) throw new InvalidDataException("NBT nested too deeply.");
            switch (type)
            {
                case NbtTagType.Byte: return new NbtByte(Byte());
                case NbtTagType.Short: return new NbtShort(Short());
                case NbtTagType.Int: return new NbtInt(Int());
                case NbtTagType.Long: return new NbtLong(Long());
                case NbtTagType.Float: return new NbtFloat(BitConverter.Int32BitsToSingle(Int()));
                case NbtTagType.Double: return new NbtDouble(BitConverter.Int64BitsToDouble(Long()));
                case NbtTagType.ByteArray: return new NbtByteArray(Bytes(Length()));
                case NbtTagType.String: return new NbtString(String());
                case NbtTagType.IntArray: { var values = new int[Length()]; for (int i = 0; i < values.Length; i++) values[i] = Int(); return new NbtIntArray(values); }
                case NbtTagType.LongArray: { var values = new long[Length()]; for (int i = 0; i < values.Length; i++) values[i] = Long(); return new NbtLongArray(values); }
                case NbtTagType.List:
                {
                    var itemType = (NbtTagType)Byte(); int count = Length();
                    if (count > 0 && itemType is NbtTagType.End or > NbtTagType.LongArray) throw new InvalidDataException($"Unknown NBT list type {(byte)itemType}.");
                    var list = new NbtList(itemType);
                    for (int i = 0; i < count; i++) list.Add(Payload(itemType, depth + 1));
                    return list;
                }
                case NbtTagType.Compound:
                {
                    var compound = new NbtCompound();
                    for (var child = (NbtTagType)Byte(); child != NbtTagType.End; child = (NbtTagType)Byte())
                    {
                        var name = String(); var tag = Payload(child, depth + 1); tag.Name = name;
                        compound[name] = tag;
                    }
                    return compound;
                }
                default: throw new InvalidDataException($"Unknown NBT tag type {(byte)type}.");
            }
        }
    }

    sealed class Writer(Stream stream)
    {
        readonly byte[] _buffer = new byte[8];

        public void Byte(byte value) => stream.WriteByte(value);
        void Short(short value) { BinaryPrimitives.WriteInt16BigEndian(_buffer, value); stream.Write(_buffer, 0, 2); }
        void Int(int value) { BinaryPrimitives.WriteInt32BigEndian(_buffer, value); stream.Write(_buffer, 0, 4); }
        void Long(long value) { BinaryPrimitives.WriteInt64BigEndian(_buffer, value); stream.Write(_buffer, 0, 8); }

        /// <summary>
        /// Writes modified UTF-8 (NUL as two bytes, each surrogate as its own three-byte sequence),
        /// where fNbt writes standard UTF-8, so NUL and characters outside the Basic Multilingual
        /// Plane come out as different bytes.
        /// </summary>
        public void String(string value)
        {
            var data = new List<byte>(value.Length);
            foreach (char c in value)
            {
                if (c is > '\0' and < '\u0080') data.Add((byte)c);
                else if (c < '\u0800') { data.Add((byte)(0xC0 | c >> 6)); data.Add((byte)(0x80 | c & 0x3F)); }
                else { data.Add((byte)(0xE0 | c >> 12)); data.Add((byte)(0x80 | c >> 6 & 0x3F)); data.Add((byte)(0x80 | c & 0x3F)); }
            }
            if (data.Count > ushort.MaxValue) throw new InvalidDataException("NBT string longer than 65535 bytes.");
            Short((short)data.Count); stream.Write(data.ToArray());
        }

        public void Payload(NbtTag tag)
        {
            switch (tag)
            {
                case NbtByte t: Byte(t.Value); break;
                case NbtShort t: Short(t.Value); break;
                case NbtInt t: Int(t.Value); break;
                case NbtLong t: Long(t.Value); break;
                case NbtFloat t: Int(BitConverter.SingleToInt32Bits(t.Value)); break;
                case NbtDouble t: Long(BitConverter.DoubleToInt64Bits(t.Value)); break;
                case NbtByteArray t: Int(t.Value.Length); stream.Write(t.Value); break;
                case NbtString t: String(t.Value); break;
                case NbtIntArray t: Int(t.Value.Length); foreach (var v in t.Value) Int(v); break;
                case NbtLongArray t: Int(t.Value.Length); foreach (var v in t.Value) Long(v); break;
                case NbtList t:
                    Byte((byte)(t.ListType is NbtTagType.Unknown ? NbtTagType.End : t.ListType)); Int(t.Count);
                    foreach (var item in t) Payload(item);
                    break;
                case NbtCompound t:
                    foreach (var item in t) { Byte((byte)item.TagType); String(item.Name ?? ""); Payload(item); }
                    Byte((byte)NbtTagType.End);
                    break;
                default: throw new InvalidDataException($"Cannot write NBT tag {tag.TagType}.");
            }
        }
    }
}
