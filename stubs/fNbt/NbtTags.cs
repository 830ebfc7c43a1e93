// Stand-in for the fNbt package (not served here): the NBT tag tree, own code written from this repository's callers.
using System.Collections;

namespace fNbt;

/// <summary>NBT tag ids as stored in the Java edition's binary format.</summary>
public enum NbtTagType : byte { End = 0, Byte = 1, Short = 2, Int = 3, Long = 4, Float = 5, Double = 6, ByteArray = 7, String = 8, List = 9, Compound = 10, IntArray = 11, LongArray = 12, Unknown = 0xFF }

public abstract class NbtTag
{
    protected NbtTag() { }
    protected NbtTag(string? name) => Name = name;
    public string? Name { get; set; }
    public NbtTag? Parent { get; internal set; }
    public abstract NbtTagType TagType { get; }
}

public sealed class NbtByte(string? name, byte value) : NbtTag(name)
{
    public NbtByte() : this(null, 0) { }
    public NbtByte(byte value) : this(null, value) { }
    public byte Value { get; set; } = value;
    public override NbtTagType TagType => NbtTagType.Byte;
}

public sealed class NbtShort(string? name, short value) : NbtTag(name)
{
    public NbtShort() : this(null, 0) { }
    public NbtShort(short value) : this(null, value) { }
    public short Value { get; set; } = value;
    public override NbtTagType TagType => NbtTagType.Short;
}

public sealed class NbtInt(string? name, int value) : NbtTag(name)
{
    public NbtInt() : this(null, 0) { }
    public NbtInt(int value) : this(null, value) { }
    public int Value { get; set; } = value;
    public override NbtTagType TagType => NbtTagType.Int;
}

public sealed class NbtLong(string? name, long value) : NbtTag(name)
{
    public NbtLong() : this(null, 0) { }
    public NbtLong(long value) : this(null, value) { }
    public long Value { get; set; } = value;
    public override NbtTagType TagType => NbtTagType.Long;
}

public sealed class NbtFloat(string? name, float value) : NbtTag(name)
{
    public NbtFloat() : this(null, 0) { }
    public NbtFloat(float value) : this(null, value) { }
    public float Value { get; set; } = value;
    public override NbtTagType TagType => NbtTagType.Float;
}

public sealed class NbtDouble(string? name, double value) : NbtTag(name)
{
    public NbtDouble() : this(null, 0) { }
    public NbtDouble(double value) : this(null, value) { }
    public double Value { get; set; } = value;
    public override NbtTagType TagType => NbtTagType.Double;
}

public sealed class NbtString(string? name, string value) : NbtTag(name)
{
    public NbtString() : this(null, "") { }
    public NbtString(string value) : this(null, value) { }
    public string Value { get; set; } = value;
    public override NbtTagType TagType => NbtTagType.String;
}

public sealed class NbtByteArray(string? name, byte[] value) : NbtTag(name)
{
    public NbtByteArray() : this(null, []) { }
    public NbtByteArray(byte[] value) : this(null, value) { }
    public byte[] Value { get; set; } = value;
    public override NbtTagType TagType => NbtTagType.ByteArray;
}

public sealed class NbtIntArray(string? name, int[] value) : NbtTag(name)
{
    public NbtIntArray() : this(null, []) { }
    public NbtIntArray(int[] value) : this(null, value) { }
    public int[] Value { get; set; } = value;
    public override NbtTagType TagType => NbtTagType.IntArray;
}

public sealed class NbtLongArray(string? name, long[] value) : NbtTag(name)
{
    public NbtLongArray() : this(null, []) { }
    public NbtLongArray(long[] value) : this(null, value) { }
    public long[] Value { get; set; } = value;
    public override NbtTagType TagType => NbtTagType.LongArray;
}

/// <summary>Unnamed tags of one type; an empty list without a type is written as a list of End.</summary>
public sealed class NbtList : NbtTag, IEnumerable<NbtTag>
{
    readonly List<NbtTag> _items = [];
    public NbtList() { }
    public NbtList(NbtTagType listType) => ListType = listType;
    public NbtList(string? name, NbtTagType listType = NbtTagType.Unknown) { Name = name; ListType = listType; }
    public NbtList(string? name, IEnumerable<NbtTag> items) { Name = name; foreach (var item in items) Add(item); }
    public NbtList(IEnumerable<NbtTag> items) : this(null, items) { }
    public override NbtTagType TagType => NbtTagType.List;
    public NbtTagType ListType { get; set; } = NbtTagType.Unknown;
    public int Count => _items.Count;
    public NbtTag this[int index]
    {
        get => _items[index];
        set { Check(value); _items[index].Parent = null; _items[index] = value; value.Parent = this; }
    }
    public void Add(NbtTag tag) { Check(tag); if (ListType is NbtTagType.Unknown or NbtTagType.End) ListType = tag.TagType; _items.Add(tag); tag.Parent = this; }
    void Check(NbtTag tag)
    {
        if (tag.Parent is not null) throw new ArgumentException("Tag already belongs to a parent.", nameof(tag));
        if (ListType is not (NbtTagType.Unknown or NbtTagType.End) && tag.TagType != ListType) throw new ArgumentException($"List holds {ListType}, not {tag.TagType}.", nameof(tag));
    }
    public IEnumerator<NbtTag> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Named tags in insertion order; the indexer answers null for a missing name.</summary>
public sealed class NbtCompound : NbtTag, IEnumerable<NbtTag>
{
    readonly List<NbtTag> _items = [];
    readonly Dictionary<string, NbtTag> _byName = new(StringComparer.Ordinal);
    public NbtCompound() { }
    public NbtCompound(string? name) => Name = name;
    public NbtCompound(string? name, IEnumerable<NbtTag> tags) { Name = name; foreach (var tag in tags) Add(tag); }
    public NbtCompound(IEnumerable<NbtTag> tags) : this(null, tags) { }
    public override NbtTagType TagType => NbtTagType.Compound;
    public int Count => _items.Count;
    public NbtTag? this[string name]
    {
        get => _byName.GetValueOrDefault(name);
        // Setting null removes the entry here, and a nameless tag takes the key as its name, while
        // fNbt's setter throws in both cases; a replaced tag also moves to the end of the
        // enumeration order.
        set
        {
            if (value is null) { Remove(name); return; }
            if (value.Name is not null && value.Name != name) throw new ArgumentException("Tag name differs from the key.", nameof(value));
            value.Name = name; Remove(name); Add(value);
        }
    }
    public void Add(NbtTag tag)
    {
        if (tag.Name is null) throw new ArgumentException("Tags in a compound need a name.", nameof(tag));
        if (tag.Parent is not null) throw new ArgumentException("Tag already belongs to a parent.", nameof(tag));
        if (!_byName.TryAdd(tag.Name, tag)) throw new ArgumentException($"A tag named \"{tag.Name}\" already exists.", nameof(tag));
        _items.Add(tag); tag.Parent = this;
    }
    public bool Remove(string name)
    {
        if (!_byName.Remove(name, out var tag)) return false;
        _items.Remove(tag); tag.Parent = null; return true;
    }
    /// <summary>
    /// A tag of another type gives null here, whereas fNbt's Get&lt;T&gt; casts and throws
    /// InvalidCastException.
    /// </summary>
    public T? Get<T>(string name) where T : NbtTag => _byName.GetValueOrDefault(name) as T;
    /// <summary>
    /// Because it goes through Get, a tag of the wrong type makes this return false instead of
    /// throwing as fNbt's TryGet&lt;T&gt; does.
    /// </summary>
    public bool TryGet<T>(string name, out T? result) where T : NbtTag { result = Get<T>(name); return result is not null; }
    public IEnumerator<NbtTag> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
