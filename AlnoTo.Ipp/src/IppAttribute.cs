using System;

#pragma warning disable CA1062,CA1720 // null args are guard-asserted member-by-member below
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlnoTo.Ipp;

/// <summary>
/// 一个 IPP 属性（§3.1.4）。1setOf 属性的每个成员前都写 value-tag 与名称，
/// 仅首个成员带名称（其余名称长度记 0）（RFC 8010 §3.1.4.1）。
/// </summary>
public sealed class IppAttribute
{
    private readonly List<byte[]> _values;
    /// <summary>
    /// Null for single-tag attributes; then every value uses Tag. When set, it holds one tag per
    /// entry of _values, in the same order.
    /// </summary>
    private readonly IppValueTag[] _valueTags;   // per-value tags (multi-tag attribute)

    public IppAttribute(IppValueTag tag, string name, IEnumerable<byte[]> values)
        : this(tag, name, values, null)
    {
    }

    private IppAttribute(IppValueTag tag, string name, IEnumerable<byte[]> values, IppValueTag[] valueTags)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(values);
        Tag = tag;
        Name = name;
        // ToList runs the caller's sequence exactly once, including the lazy encoders passed by
        // the factories, so the attribute owns its own list from here on.
        _values = values.ToList();
        _valueTags = valueTags;
        // Zero values is rejected because the writer puts the name on the first value. An
        // attribute with no values would leave nothing on the wire to carry its tag or name.
        if (_values.Count == 0)
        {
            throw new ArgumentException("An attribute requires at least one value (RFC 8010 §3.1.4.1).", nameof(values));
        }
    }

    /// <summary>The value-tag effective for value <paramref name="index"/> (per-value for multi-tag attributes).</summary>
    public IppValueTag TagAt(int index)
    {
        // The uint cast catches negative indexes in the same comparison: -1 becomes 4294967295,
        // which is never below Length. A null or too-short tag array falls back to Tag.
        return (_valueTags != null && (uint)index < (uint)_valueTags.Length) ? _valueTags[index] : Tag;
    }

    /// <summary>A 1setOf attribute whose values may carry DIFFERENT value-tags (needed for collection members,
    /// which mix begCollection/memberAttrName/endCollection and member value tags).
    /// <paramref name="entries"/> gives (tag, value) per member; the name is written on the first.
    /// <see cref="Tag"/> = the first member's tag.</summary>
    public static IppAttribute Tagged(string name, IEnumerable<(IppValueTag Tag, byte[] Value)> entries)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(entries);
        // Materialized once so that the two Selects below see the same entries and stay aligned
        // index by index.
        var list = entries.ToArray();
        if (list.Length == 0)
        {
            throw new ArgumentException("An attribute requires at least one value (RFC 8010 §3.1.4.1).", nameof(entries));
        }
        // Tag is the first member's tag. The per-value tag array has the same length as the value
        // list.
        return new IppAttribute(list[0].Tag, name, list.Select(e => e.Value), list.Select(e => e.Tag).ToArray());
    }

    /// <summary>The attribute-syntax value-tag (e.g. <c>1setOf text</c> encoded as <see cref="IppValueTag.TextWithoutLanguage"/>).</summary>
    public IppValueTag Tag { get; }

    /// <summary>The attribute name, e.g. <c>printer-info</c>.</summary>
    public string Name { get; }

    /// <summary>The encoded values, each matching <see cref="Tag"/>'s value syntax.</summary>
    public IReadOnlyList<byte[]> Values => _values;

    // ---- Factories ----

    /// <summary>A collection attribute (RFC 8010 §3.1.6): the member attributes are written as mixed value-tags,
    /// wrapped in begCollection/endCollection. Each <see cref="IppCollection"/> appends all its entries
    /// (including a nested collection's entries) to one flat list, and then this
    /// static assembles them into one attribute.</summary>
    public static IppAttribute Collections(string name, IEnumerable<IppCollection> collections)
    {
        ArgumentNullException.ThrowIfNull(collections);
        var entries = new List<(IppValueTag Tag, byte[] Value)>();
        foreach (IppCollection collection in collections)
        {
            // Each collection appends its entries in order to the shared list. An empty
            // collections sequence leaves the list empty, and Tagged then throws.
            collection.Serialize(entries);
        }
        return Tagged(name, entries);
    }

    public static IppAttribute Text(IppValueTag tag, string name, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new IppAttribute(tag, name, [Encoding.UTF8.GetBytes(value)]);
    }

    /// <summary><c>1setOf keyword</c> — exposed as <see cref="IppValueTag.Keyword"/>.</summary>
    public static IppAttribute Keywords(string name, IEnumerable<string> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Encoding runs lazily inside the constructor's ToList. A null element there makes
        // GetBytes throw an ArgumentNullException.
        return new IppAttribute(IppValueTag.Keyword, name, values.Select(Encoding.UTF8.GetBytes));
    }

    /// <summary>Multi-valued text (e.g. <c>1setOf keyword (uri-authentication-supported)</c>).</summary>
    public static IppAttribute Texts(IppValueTag tag, string name, IEnumerable<string> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return new IppAttribute(tag, name, values.Select(Encoding.UTF8.GetBytes));
    }

    public static IppAttribute Integer(string name, int value)
        => new(IppValueTag.Integer, name, [EncodeInt32(value)]);

    public static IppAttribute Integers(string name, IEnumerable<int> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return new IppAttribute(IppValueTag.Integer, name, values.Select(EncodeInt32));
    }

    /// <summary><c>enum</c> — exposed as a 4-byte integer with the <see cref="IppValueTag.Enum"/> tag.</summary>
    public static IppAttribute Enumeration(string name, int value)
        => new(IppValueTag.Enum, name, [EncodeInt32(value)]);

    public static IppAttribute Enumerations(string name, IEnumerable<int> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return new IppAttribute(IppValueTag.Enum, name, values.Select(EncodeInt32));
    }

    public static IppAttribute Boolean(string name, bool value)
        => new(IppValueTag.Boolean, name, [[(byte)(value ? 1 : 0)]]);

    /// <summary>A single resolution value; <paramref name="unit"/> 3 means dots per inch.</summary>
    public static IppAttribute Resolution(string name, int crossFeed, int feed, byte unit = 3)
    {
        // Resolution:       crossFeed(4) feed(4) unit(1)
        byte[] encoded = new byte[9];
        BinaryPrimitives.WriteInt32BigEndian(encoded.AsSpan(0, 4), crossFeed);
        BinaryPrimitives.WriteInt32BigEndian(encoded.AsSpan(4, 4), feed);
        encoded[8] = unit;
        return new IppAttribute(IppValueTag.Resolution, name, [encoded]);
    }

    /// <summary>RangeOfInteger — 8 bytes per value, the (lower, upper) inclusive (RFC 8010 §3.9).</summary>
    public static IppAttribute Range(string name, int low, int high)
    {
        byte[] encoded = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(encoded.AsSpan(0, 4), low);
        BinaryPrimitives.WriteInt32BigEndian(encoded.AsSpan(4, 4), high);
        return new IppAttribute(IppValueTag.RangeOfInteger, name, [encoded]);
    }

    /// <summary>DateTime — 11-byte form (RFC 8010 §3.9) with one-decimal second precision.</summary>
    public static IppAttribute DateTime(string name, DateTimeOffset value)
    {
        TimeSpan off = value.Offset;
        byte[] encoded = new byte[11];
        // The year is written as two big-endian bytes. A year outside 0..65535 would be truncated
        // by the ushort cast.
        BinaryPrimitives.WriteUInt16BigEndian(encoded.AsSpan(0, 2), (ushort)value.Year);
        encoded[2] = (byte)value.Month;
        encoded[3] = (byte)value.Day;
        encoded[4] = (byte)value.Hour;
        encoded[5] = (byte)value.Minute;
        encoded[6] = (byte)value.Second;
        // Deci-seconds, truncated rather than rounded: 750 ms gives 7, and 999 ms gives 9.
        encoded[7] = (byte)(value.Millisecond / 100);
        // The sign is stored apart from the magnitudes. A -05:30 offset has Hours -5 and Minutes
        // -30, so Abs turns it into '-', 5, 30.
        encoded[8] = (byte)(off < TimeSpan.Zero ? '-' : '+');
        encoded[9] = (byte)Math.Abs(off.Hours);
        encoded[10] = (byte)Math.Abs(off.Minutes);
        return new IppAttribute(IppValueTag.DateTime, name, [encoded]);
    }

    /// <summary>Decodes the first <c>rangeOfInteger</c> value (8 bytes: low,high as signed ints).
    /// Returns <see langword="null"/> on a length mismatch.</summary>
    public (int Low, int High)? AsRange()
        => Values[0].Length == 8
            ? (BinaryPrimitives.ReadInt32BigEndian(Values[0].AsSpan(0, 4)), BinaryPrimitives.ReadInt32BigEndian(Values[0].AsSpan(4, 4)))
            : null;

    /// <summary>Decodes every <c>rangeOfInteger</c> value.</summary>
    public IReadOnlyList<(int Low, int High)> AsRanges()
    {
        var list = new List<(int, int)>();
        // Values that are not exactly 8 bytes are skipped silently, so the result can be shorter
        // than Values.
        list.AddRange(Values.Where(v => v.Length == 8).Select(
            v => (BinaryPrimitives.ReadInt32BigEndian(v.AsSpan(0, 4)), BinaryPrimitives.ReadInt32BigEndian(v.AsSpan(4, 4)))));
        return list.AsReadOnly();
    }

    /// <summary>1setOf <c>rangeOfInteger</c> (e.g. <c>copies-supported</c>).</summary>
    public static IppAttribute Ranges(string name, IEnumerable<(int Low, int High)> ranges)
    {
        ArgumentNullException.ThrowIfNull(ranges);
        return new IppAttribute(IppValueTag.RangeOfInteger, name, ranges.Select(r =>
        {
            byte[] encoded = new byte[8];
            BinaryPrimitives.WriteInt32BigEndian(encoded.AsSpan(0, 4), r.Low);
            BinaryPrimitives.WriteInt32BigEndian(encoded.AsSpan(4, 4), r.High);
            return encoded;
        }));
    }

    /// <summary>1setOf <see cref="IppValueTag.Resolution"/> with the dpi unit (9 bytes/value, RFC 8010 §3.9).</summary>
    public static IppAttribute Resolutions(string name, IEnumerable<int> dotsPerInch)
    {
        ArgumentNullException.ThrowIfNull(dotsPerInch);
        return new IppAttribute(IppValueTag.Resolution, name, dotsPerInch.Select(dpi =>
        {
            byte[] encoded = new byte[9];
            BinaryPrimitives.WriteInt32BigEndian(encoded.AsSpan(0, 4), dpi);
            BinaryPrimitives.WriteInt32BigEndian(encoded.AsSpan(4, 4), dpi);
            // The same dpi goes to both cross-feed and feed.
            encoded[8] = 3;   // 3=dpi
            return encoded;
        }));
    }

    /// <summary>An attribute whose one value is zero-length.</summary>
    public static IppAttribute Empty(IppValueTag tag, string name) => new(tag, name, [[]]);

    /// <summary>The first value decoded as UTF-8 text.</summary>
    public string AsText() => Encoding.UTF8.GetString(Values[0]);

    /// <summary>All values decoded as UTF-8 text (for <c>1setOf keyword</c>).</summary>
    public IReadOnlyList<string> AsTextValues()
        => [.. Values.Select(Encoding.UTF8.GetString)];

    /// <summary>Decodes the first value as a 4-byte signed integer. Returns <see langword="null"/> on length mismatch.</summary>
    public int? AsInteger() => Values[0].Length == 4 ? BinaryPrimitives.ReadInt32BigEndian(Values[0]) : null;

    /// <summary>Decodes the first value as a boolean. Returns <see langword="null"/> on length mismatch.</summary>
    public bool? AsBoolean() => Values[0].Length == 1 ? Values[0][0] != 0 : null;

    private static byte[] EncodeInt32(int value)
    {
        byte[] encoded = new byte[4];
        // Big-endian, the byte order of every IPP integer on the wire.
        BinaryPrimitives.WriteInt32BigEndian(encoded, value);
        return encoded;
    }
}
