using System.Buffers.Binary;
using System.Text;

namespace AlnoTo.Ipp;

/// <summary>
/// Ein einzelnes IPP-Attribut: ein Name, ein oder mehrere rohe Werte und die wire-genaue Wert-Kennung
/// je Wert. Meist steht eine Kennung fuer alle Werte; je Wert eigene Kennungen baut <see cref="Tagged"/>.
/// Die Werte bleiben roh; typisierte Arten bilden Hilfsfabriken wie <see cref="Integers(string,System.Collections.Generic.IEnumerable{int})"/>.
/// Nicht unterstuetzte Arten lassen sich stets ausdruecken, indem die Rohwerte uebergeben werden.
/// </summary>
public sealed class IppAttribute
{
    /// <summary>
    /// The constructor guarantees at least one entry, so members that read index 0 never meet an
    /// empty list.
    /// </summary>
    private readonly List<byte[]> _values;

    // Eine Kennung je Wert, sofern die Instanz sie bestimmt. Die normalen Fabriken vereinheitlichen
    // die Kennung und lassen dieses Feld null; je Wert unterschiedliche Kennungen baut
    // Tagged(name, entries).
    private readonly IppValueTag[] _valueTags;

    /// <summary>Baut ein Attribut mit einer einzigen Kennung fuer alle Werte.</summary>
    public IppAttribute(IppValueTag tag, string name, IEnumerable<byte[]> values)
        : this(tag, name, values, valueTags: null)
    {
    }

    private IppAttribute(IppValueTag tag, string name, IEnumerable<byte[]> values, IppValueTag[]? valueTags)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(values);
        Tag = tag;
        Name = name;
        // ToList runs the factories' lazy Select exactly once, so the encoding happens here. The
        // empty check comes after it because the count is only known once enumeration is done.
        _values = values.ToList();
        // This array's length is not checked against the values. TagAt returns Tag for any index
        // past its end.
        _valueTags = valueTags;
        if (_values.Count == 0)
        {
            throw new ArgumentException("Ein Attribut braucht mindestens einen Wert.", nameof(values));
        }
    }

    /// <summary>Die Wert-Kennung, unter der das Attribut geschrieben und gelesen wird.</summary>
    public IppValueTag Tag { get; }

    /// <summary>Der Attributname.</summary>
    public string Name { get; }

    /// <summary>Die Rohwerte in geschriebener Reihenfolge.</summary>
    public IReadOnlyList<byte[]> Values => _values;

    /// <summary>
    /// Die wire-genaue Kennung des Werts am Index. Ohne je Wert bestimmte Kennung traegt jeder Wert
    /// die Gesamtkennung des Attributs.
    /// </summary>
    public IppValueTag TagAt(int index) => _valueTags == null || (uint)index >= (uint)_valueTags.Length ? Tag : _valueTags[index];

    /// <summary>
    /// Baut ein Attribut aus mindestens einem Wert mit je eigener Kennung. Die Kennung des ersten
    /// Werts gilt als Gesamtkennung des Attributs.
    /// </summary>
    public static IppAttribute Tagged(string name, IEnumerable<(IppValueTag Tag, byte[] Bytes)> entries)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(entries);
        // ToArray takes a snapshot. The reader passes a list it keeps appending to, and an
        // attribute already built must not change with it.
        var pairs = entries.ToArray();
        if (pairs.Length == 0)
        {
            throw new ArgumentException("Ein Attribut braucht mindestens einen Wert.", nameof(entries));
        }

        // The first entry's tag becomes Tag, so a reader that only looks at Tag sees the first
        // value's kind.
        return new IppAttribute(
            pairs[0].Tag,
            name,
            pairs.Select(static e => e.Bytes),
            pairs.Select(static e => e.Tag).ToArray());
    }

    /// <summary>
    /// Ein Attribut aus eingebetteten Sammelwerten: die Werte aller Sammlungen werden flach und
    /// mit je eigener Kennung aneinandergereiht.
    /// </summary>
    public static IppAttribute Collections(string name, IEnumerable<IppCollection> collections)
    {
        ArgumentNullException.ThrowIfNull(collections);
        var entries = new List<(IppValueTag Tag, byte[] Bytes)>();
        foreach (var collection in collections)
        {
            // If the collections add no entries, Tagged throws for the empty list. A null name is
            // also rejected there.
            collection.Flatten(entries);
        }

        return Tagged(name, entries);
    }

    /// <summary>Ein Attribut aus einem einzelnen Text-Wert (UTF-8).</summary>
    public static IppAttribute Text(IppValueTag tag, string name, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new IppAttribute(tag, name, [Encoding.UTF8.GetBytes(value)]);
    }

    /// <summary>Ein Schlüsselwort-Attribut je Wert als Folgewert.</summary>
    public static IppAttribute Keywords(string name, IEnumerable<string> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return new IppAttribute(IppValueTag.Keyword, name, values.Select(Encoding.UTF8.GetBytes));
    }

    /// <summary>Ein Text-Attribut je Wert als Folgewert. Die Kennung bestimmt die Art, etwa Text oder Name.</summary>
    public static IppAttribute Texts(IppValueTag tag, string name, IEnumerable<string> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return new IppAttribute(tag, name, values.Select(Encoding.UTF8.GetBytes));
    }

    /// <summary>Ein Integer-Attribut.</summary>
    public static IppAttribute Integer(string name, int value) => new(IppValueTag.Integer, name, [Int32Bytes(value)]);

    /// <summary>Ein Integer-Attribut je Wert als Folgewert.</summary>
    public static IppAttribute Integers(string name, IEnumerable<int> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return new IppAttribute(IppValueTag.Integer, name, values.Select(Int32Bytes));
    }

    /// <summary>Ein Enumerations-Attribut.</summary>
    public static IppAttribute Enumeration(string name, int value) => new(IppValueTag.Enum, name, [Int32Bytes(value)]);

    /// <summary>Ein Enumerations-Attribut je Wert als Folgewert.</summary>
    public static IppAttribute Enumerations(string name, IEnumerable<int> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return new IppAttribute(IppValueTag.Enum, name, values.Select(Int32Bytes));
    }

    /// <summary>Ein Boolean-Attribut.</summary>
    public static IppAttribute Boolean(string name, bool value) => new(IppValueTag.Boolean, name, [[value ? (byte)0x01 : (byte)0x00]]);

    /// <summary>Ein Auflösungs-Attribut (9 Byte).</summary>
    public static IppAttribute Resolution(string name, int crossFeed, int feed, byte unit = 3)
    {
        // Layout: cross-feed, then feed, each a 4-byte big-endian int, then one unit byte. For
        // example, 600 by 600 with unit 3 gives 00 00 02 58 00 00 02 58 03. The default 3 is the
        // unit Resolutions writes for inch.
        var value = new byte[9];
        BinaryPrimitives.WriteInt32BigEndian(value.AsSpan(0, 4), crossFeed);
        BinaryPrimitives.WriteInt32BigEndian(value.AsSpan(4, 4), feed);
        value[8] = unit;
        return new IppAttribute(IppValueTag.Resolution, name, [value]);
    }

    /// <summary>Ein Bereichs-Attribut (ganze Zahl, 8 Byte), etwa copies-supported.</summary>
    public static IppAttribute Range(string name, int low, int high)
    {
        // Low comes before high, 4 big-endian bytes each. Low is not checked against high. For
        // example, (1, 99) gives 00 00 00 01 00 00 00 63.
        var value = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(value.AsSpan(0, 4), low);
        BinaryPrimitives.WriteInt32BigEndian(value.AsSpan(4, 4), high);
        return new IppAttribute(IppValueTag.RangeOfInteger, name, [value]);
    }

    /// <summary>Ein Datum-Attribut aus einem Zeitmoment inklusive Zeitzonenversatz.</summary>
    public static IppAttribute DateTime(string name, DateTimeOffset value)
    {
        var offset = value.Offset;
        // 11 bytes: 16-bit big-endian year, month, day, hour, minute, second, tenths of a second,
        // sign, offset hours, offset minutes. The fields stay in the value's own offset and are
        // not converted to UTC.
        var raw = new byte[11];
        BinaryPrimitives.WriteUInt16BigEndian(raw.AsSpan(0, 2), (ushort)value.Year);
        raw[2] = (byte)value.Month;
        raw[3] = (byte)value.Day;
        raw[4] = (byte)value.Hour;
        raw[5] = (byte)value.Minute;
        raw[6] = (byte)value.Second;
        // Only tenths survive: 750 ms becomes 7, and 99 ms becomes 0.
        raw[7] = (byte)(value.Millisecond / 100);
        // A zero offset is written with '+'.
        raw[8] = (byte)(offset < TimeSpan.Zero ? '-' : '+');
        // Hours and minutes are stored without sign, and the sign byte carries the direction. For
        // example, -05:30 gives '-', 5, 30.
        raw[9] = (byte)Math.Abs(offset.Hours);
        raw[10] = (byte)Math.Abs(offset.Minutes);
        return new IppAttribute(IppValueTag.DateTime, name, [raw]);
    }

    /// <summary>
    /// Der erste Wert als Bereich (Untergrenze, Obergrenze), sofern er acht Byte lang ist,
    /// sonst <see langword="null"/>. Alle Bereiche liefert <see cref="AsRanges"/>.
    /// </summary>
    public (int Low, int High)? AsRange() => _values[0].Length != 8
        ? null
        : (BinaryPrimitives.ReadInt32BigEndian(_values[0].AsSpan(0, 4)), BinaryPrimitives.ReadInt32BigEndian(_values[0].AsSpan(4, 4)));

    /// <summary>
    /// Alle Bereiche je Wert – wer <see cref="Ranges"/> schrieb, liest die ganze Liste zurueck.
    /// Werte mit einer anderen Laenge als acht Byte fehlen in der Antwort.
    /// </summary>
    public IReadOnlyList<(int Low, int High)> AsRanges()
    {
        var ranges = new List<(int Low, int High)>();
        // Values of any other length are skipped silently, so the result can be shorter than
        // Values.
        ranges.AddRange(from v in _values where v.Length == 8 select (BinaryPrimitives.ReadInt32BigEndian(v.AsSpan(0, 4)), BinaryPrimitives.ReadInt32BigEndian(v.AsSpan(4, 4))));
        return ranges.AsReadOnly();
    }

    /// <summary>Ein Bereichs-Attribut je Wert als Folgewert.</summary>
    public static IppAttribute Ranges(string name, IEnumerable<(int Low, int High)> ranges)
    {
        ArgumentNullException.ThrowIfNull(ranges);
        return new IppAttribute(
            IppValueTag.RangeOfInteger,
            name,
            ranges.Select(static r =>
            {
                var value = new byte[8];
                BinaryPrimitives.WriteInt32BigEndian(value.AsSpan(0, 4), r.Low);
                BinaryPrimitives.WriteInt32BigEndian(value.AsSpan(4, 4), r.High);
                return value;
            }));
    }

    /// <summary>
    /// Ein Auflösungs-Attribut je Wert als Folgewert mit gleicher horizontaler und vertikaler
    /// Auflösung (Einheit Zoll).
    /// </summary>
    public static IppAttribute Resolutions(string name, IEnumerable<int> dotsPerInch)
    {
        ArgumentNullException.ThrowIfNull(dotsPerInch);
        return new IppAttribute(
            IppValueTag.Resolution,
            name,
            dotsPerInch.Select(static dpi =>
            {
                // Each dpi fills both directions. For example, 300 gives 00 00 01 2C twice, then
                // 03.
                var value = new byte[9];
                BinaryPrimitives.WriteInt32BigEndian(value.AsSpan(0, 4), dpi);
                BinaryPrimitives.WriteInt32BigEndian(value.AsSpan(4, 4), dpi);
                value[8] = 3; // Einheit Zoll
                return value;
            }));
    }

    /// <summary>Ein Attribut ohne Wert (out-of-band).</summary>
    public static IppAttribute Empty(IppValueTag tag, string name) => new(tag, name, [Array.Empty<byte>()]);

    /// <summary>Der erste Wert als UTF-8-Text.</summary>
    public string AsText() => Encoding.UTF8.GetString(_values[0]);

    /// <summary>Alle Werte als UTF-8-Text in geschriebener Reihenfolge, etwa Unterstützungslisten.</summary>
    public IReadOnlyList<string> AsTextValues()
    {
        var texts = new List<string>();
        // Every value is decoded regardless of its tag. An Empty attribute yields one empty
        // string.
        texts.AddRange(from v in _values select Encoding.UTF8.GetString(v));
        return texts.AsReadOnly();
    }

    /// <summary>Der erste Wert als ganze Zahl, sofern er vier Byte lang ist.</summary>
    public int? AsInteger() => _values[0].Length != 4 ? null : BinaryPrimitives.ReadInt32BigEndian(_values[0]);

    /// <summary>Der erste Wert als Booleschwert, sofern er ein Byte lang ist.</summary>
    public bool? AsBoolean() => _values[0].Length != 1 ? null : _values[0][0] != 0;

    private static byte[] Int32Bytes(int value)
    {
        // Big-endian, so 258 becomes 00 00 01 02.
        var raw = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(raw, value);
        return raw;
    }
}
