/*
 * Parses an ICC colour profile from a byte buffer into an immutable object and decodes selected
 * tags on demand. Parse checks the header, copies exactly the declared profile size, then walks
 * the tag table into an ordered list and a lookup by signature. Both point into that private copy.
 * Header fields are read last, through big-endian helpers and signature mappers that throw
 * InvalidDataException on bad input. TryParse and the text readers catch that exception.
 * Properties such as the description or white point slice tag data from the stored copy on each
 * access and turn bad tag contents into null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using App.Resources;

namespace AlnoTo.Imaging.Farbe;

/// <summary>
/// An ICC profile version 2 or version 4. The profile keeps a copy of the bytes it was parsed from.
/// </summary>
public sealed class IccProfile
{
    /// <summary>
    /// 128-byte header plus the 4-byte tag count: the smallest buffer that can hold a tag count.
    /// </summary>
    private const int HeaderSize = 132;
    /// <summary>
    /// The tag count follows the 128-byte header, and the 12-byte tag records begin 4 bytes after
    /// it.
    /// </summary>
    private const int TagCountOffset = 128;
    /// <summary>
    /// Upper bound checked before the list and dictionary are allocated, so a corrupt count cannot
    /// request an enormous capacity.
    /// </summary>
    private const int AbsoluteMaximumTagCount = 4096;

    /// <summary>
    /// Copy of the profile truncated to the declared size. Tag offsets index into it and GetTagData
    /// returns spans over it without copying, so it must never be modified.
    /// </summary>
    private readonly byte[] _bytes;
    /// <summary>
    /// Lookup by signature with ordinal comparison. When signatures repeat, it holds only the first
    /// record.
    /// </summary>
    private readonly Dictionary<string, IccTag> _tags;
    /// <summary>
    /// Every tag record in table order, duplicates included.
    /// </summary>
    private readonly IReadOnlyList<IccTag> _orderedTags;

    /// <summary>
    /// Called only from Parse, which fills the header properties through their init accessors.
    /// </summary>
    private IccProfile(byte[] bytes, Dictionary<string, IccTag> tags, IReadOnlyList<IccTag> ordered)
    {
        _bytes = bytes;
        _tags = tags;
        _orderedTags = ordered;
    }

    /// <summary>Total byte length of the profile, reported in the header.</summary>
    public int Size { get; private init; }

    /// <summary>Four-byte identifier of the preferred colour-management module, or empty.</summary>
    public string PreferredCmm { get; private init; } = string.Empty;

    /// <summary>Major version: 2 or 4.</summary>
    public int VersionMajor { get; private init; }

    /// <summary>Minor version, in BCD.</summary>
    public int VersionMinor { get; private init; }

    /// <summary>What kind of device the profile describes.</summary>
    public IccDeviceClass DeviceClass { get; private init; }

    /// <summary>The device's colour space.</summary>
    public IccColorSpace DataColorSpace { get; private init; }

    /// <summary>The profile connection space (<see cref="IccColorSpace.Xyz"/> or <see cref="IccColorSpace.Lab"/>).</summary>
    public IccColorSpace ProfileConnectionSpace { get; private init; }

    /// <summary>The rendering intent declared in the header.</summary>
    public IccRenderingIntent RenderingIntent { get; private init; }

    /// <summary>Illuminant under which the profile was measured.</summary>
    public IccXyz Illuminant { get; private init; }

    /// <summary>Number of components in the device colour space.</summary>
    public int ChannelCount => DataColorSpace.ChannelCount();

    /// <summary>
    /// The tags, in the order the profile stores them.
    /// </summary>
    public IReadOnlyList<IccTag> Tags => _orderedTags;

    /// <summary>
    /// The <c>desc</c> profile description, decoded across the v2 <c>textDescriptionType</c>, the
    /// v4 <c>multiLocalizedUnicodeType</c>, and the obsolete <c>textType</c>.
    /// </summary>
    public string? Description => ReadText(StringTable.GetString71());

    /// <summary>The <c>cprt</c> copyright string.</summary>
    public string? Copyright => ReadText(StringTable.GetString72());

    /// <summary>The declared <c>wtpt</c> media white point.</summary>
    public IccXyz? MediaWhitePoint => ReadXyz(StringTable.GetString73());

    /// <summary>The <c>bkpt</c> media black point.</summary>
    public IccXyz? MediaBlackPoint => ReadXyz(StringTable.GetString74());

    /// <summary>
    /// True when the profile carries the six colorant and tone-curve tags of a three-channel
    /// matrix model.
    /// </summary>
    public bool HasMatrixTrc =>
        HasTag(StringTable.GetString19()) && HasTag(StringTable.GetString20()) && HasTag(StringTable.GetString21()) &&
        HasTag(StringTable.GetString16()) && HasTag(StringTable.GetString17()) && HasTag(StringTable.GetString18());

    /// <summary>True when the profile carries a greyscale tone-reproduction curve.</summary>
    public bool HasGrayTrc => HasTag(StringTable.GetString75());

    /// <summary>Parses a profile.</summary>
    /// <exception cref="InvalidDataException">The bytes are not a well-formed ICC profile.</exception>
    public static IccProfile Parse(ReadOnlyMemory<byte> bytes)
    {
        ReadOnlySpan<byte> b = bytes.Span;
        // A buffer shorter than the header is rejected before any field is read.
        if (b.Length < HeaderSize)
        {
            throw new InvalidDataException($"{StringTable.GetString76()}{b.Length}{StringTable.GetString77()}{HeaderSize}{StringTable.GetString44()}");
        }
        // Bytes 36 to 39 are read as ASCII and compared with a table entry; a mismatch rejects the
        // buffer.
        if (ReadSignature(in b, 36, 4) != StringTable.GetString78())
        {
            throw new InvalidDataException(StringTable.GetString79());
        }
        // ReadInt32 maps values above int.MaxValue to -1, so a huge declared size fails the
        // lower-bound test. A buffer longer than the declared size is accepted, and its trailing
        // bytes are ignored.
        int size = ReadInt32(in b, 0);
        if (size < HeaderSize || size > b.Length)
        {
            throw new InvalidDataException($"{StringTable.GetString80()}{size}{StringTable.GetString81()}{b.Length}{StringTable.GetString82()}");
        }
        // Copying only the declared size confines every later bounds check to the profile itself,
        // and the caller may reuse its memory afterwards.
        byte[] copy = bytes.Slice(0, size).ToArray();
        ReadOnlySpan<byte> c = copy.AsSpan();
        // Byte 8 is the major version and the high nibble of byte 9 the minor. For example,
        // 0x04300000 gives major 4 and minor 3.
        uint version = ReadUInt32(in c, 8);
        int count = ReadInt32(in c, TagCountOffset);
        // A count above int.MaxValue arrives here as -1 and is rejected too.
        if (count < 0 || count > AbsoluteMaximumTagCount)
        {
            throw new InvalidDataException($"{StringTable.GetString83()}{count}{StringTable.GetString24()}");
        }
        // The arithmetic is done in long to avoid overflow. For example, 10 tags need 128 + 4 +
        // 120 = 252 bytes within size.
        if (TagCountOffset + 4 + (long)count * 12 > size)
        {
            throw new InvalidDataException($"{StringTable.GetString84()}{count}{StringTable.GetString85()}");
        }
        var list = new List<IccTag>(count);
        var dictionary = new Dictionary<string, IccTag>(count, StringComparer.Ordinal);
        for (int i = 0; i < count; i++)
        {
            // Record i starts at 132 + 12i and holds the signature, the data offset and the data
            // length.
            int record = TagCountOffset + 4 + i * 12;
            string signature = ReadSignature(in c, record, 4);
            int offset = ReadInt32(in c, record + 4);
            int length = ReadInt32(in c, record + 8);
            // Data must start at or after byte 128 and end within size, checked in long. For
            // example, offset 300 with length 50 needs a size of at least 350.
            if (offset < TagCountOffset || length < 0 || (long)offset + length > size)
            {
                throw new InvalidDataException($"{StringTable.GetString86()}{signature}{StringTable.GetString87()}{offset}{StringTable.GetString88()}{length}{StringTable.GetString89()}");
            }
            // The element type is read only when the data has room for it; otherwise it is an
            // empty string.
            string element = length >= 4 ? ReadSignature(in c, offset, 4) : string.Empty;
            var tag = new IccTag(signature, offset, length, element);
            list.Add(tag);
            // TryAdd lets the first record win for HasTag, Tag and GetTagData, while the list
            // still keeps later duplicates.
            dictionary.TryAdd(signature, tag);
        }
        // Header fields are read only after the tag table is validated. An unknown device class,
        // colour space or intent throws from its mapper, so Parse fails there. PreferredCmm drops
        // nul and space padding, so an all-nul field becomes empty.
        return new IccProfile(copy, dictionary, list)
        {
            Size = size,
            PreferredCmm = ReadSignature(in c, 4, 4).TrimEnd('\0', ' '),
            VersionMajor = (int)(version >> 24) & 0xFF,
            VersionMinor = (int)(version >> 20) & 0x0F,
            DeviceClass = ReadDeviceClass(ReadSignature(in c, 12, 4)),
            DataColorSpace = ReadColorSpace(ReadSignature(in c, 16, 4)),
            ProfileConnectionSpace = ReadColorSpace(ReadSignature(in c, 20, 4)),
            RenderingIntent = ReadRenderingIntent(ReadUInt32(in c, 64)),
            Illuminant = new IccXyz(ReadS15Fixed16(c, 68), ReadS15Fixed16(c, 72), ReadS15Fixed16(c, 76)),
        };
    }

    /// <summary>Parses <paramref name="bytes"/>, returning <see langword="false"/> on malformed input.</summary>
    public static bool TryParse(ReadOnlyMemory<byte> bytes, [NotNullWhen(true)] out IccProfile? profile)
    {
        // Only InvalidDataException is turned into false; any other exception propagates to the
        // caller.
        try
        {
            profile = Parse(bytes);
            return true;
        }
        catch (InvalidDataException)
        {
            profile = null;
            return false;
        }
    }

    /// <summary>True when the profile contains a tag by that four-byte signature.</summary>
    public bool HasTag(string signature) => _tags.ContainsKey(signature);

    /// <summary>The tag record for a signature, or nothing.</summary>
    public IccTag? Tag(string signature)
        => _tags.TryGetValue(signature, out IccTag tag) ? tag : null;

    /// <summary>
    /// The element bytes of a tag, without copying.
    /// </summary>
    internal ReadOnlySpan<byte> GetTagData(string signature)
        => _tags.TryGetValue(signature, out IccTag tag) ? _bytes.AsSpan(tag.Offset, tag.Length) : ReadOnlySpan<byte>.Empty;

    /// <summary>True when the profile can convert from its device space to the connection space.</summary>
    public bool HasLutAToB(IccRenderingIntent intent) => HasTag(StringTable.GetString90() + Enumeration(intent).ToString());

    /// <summary>True when the profile can convert from the connection space to its device space.</summary>
    public bool HasLutBToA(IccRenderingIntent intent) => HasTag(StringTable.GetString91() + Enumeration(intent).ToString());

    // Table 0 is perceptual, 1 colorimetric, 2 saturation; the absolute intent uses the colorimetric table.
    private static int Enumeration(IccRenderingIntent intent)
        => intent switch
        {
            IccRenderingIntent.Perceptual => 0,
            IccRenderingIntent.MediaRelativeColorimetric => 1,
            IccRenderingIntent.Saturation => 2,
            IccRenderingIntent.IccAbsoluteColorimetric => 1,
            _ => 1,
        };

    /// <inheritdoc/>
    public override string ToString()
        => string.Create(CultureInfo.InvariantCulture,
            $"{Description ?? StringTable.GetString92()}{StringTable.GetString93()}{DeviceClass}{StringTable.GetString6()}{DataColorSpace}{StringTable.GetString94()}{ChannelCount}{StringTable.GetString95()}{ProfileConnectionSpace}{StringTable.GetString96()}{VersionMajor}{StringTable.GetString24()}{VersionMinor}");

    /// <summary>
    /// A missing tag yields an empty span and so null. The 8-byte minimum covers the type code and
    /// the reserved bytes that every text type starts with.
    /// </summary>
    private string? ReadText(string signature)
    {
        ReadOnlySpan<byte> element = GetTagData(signature);
        if (element.Length < 8)
        {
            return null;
        }
        string type = ReadSignature(in element, 0, 4);
        try
        {
            // Dispatches on the element's type code; an unrecognised type gives null.
            return type == StringTable.GetString71() ? Ascii(element)
                 : type == StringTable.GetString97() ? Utf16mluc(element)
                 : type == StringTable.GetString98() ? AsciiText(element)
                 : null;
        }
        catch (InvalidDataException)
        {
            // A malformed text element makes the property return null instead of throwing.
            return null;
        }
    }

    // textDescriptionType: the ASCII count at byte 8, the nul-terminated string from byte 12.
    private static string? Ascii(ReadOnlySpan<byte> element)
    {
        if (element.Length < 12)
        {
            return null;
        }
        // The count includes the terminator. For example, a count of 5 decodes bytes 12 to 16, and
        // the trailing nul is trimmed.
        int length = ReadInt32(in element, 8);
        // A count of 0 or 1 leaves no text, and a count running past the element is rejected.
        if (length <= 1 || 12L + length > element.Length)
        {
            return null;
        }
        return System.Text.Encoding.ASCII.GetString(element.Slice(12, length)).TrimEnd('\0');
    }

    // multiLocalizedUnicodeType: records of (language, country, byte length, byte offset), the
    // offset from the start of the element and the text UTF-16BE. A preferred language is chosen,
    // otherwise the first record.
    private static string? Utf16mluc(ReadOnlySpan<byte> element)
    {
        // The 16-byte header holds the type, reserved bytes, record count and record size.
        if (element.Length < 16)
        {
            return null;
        }
        int records = ReadInt32(in element, 8);
        int recordSize = ReadInt32(in element, 12);
        // The whole record array must fit inside the element, checked in long so that a large
        // count cannot overflow.
        if (records <= 0 || recordSize < 12 || 16L + (long)records * recordSize > element.Length)
        {
            return null;
        }
        int chosen = -1;
        for (int i = 0; i < records; i++)
        {
            // Records are stepped by the declared record size, which may exceed 12; only the first
            // 12 bytes of each record are read.
            int record = 16 + i * recordSize;
            string language = ReadSignature(in element, record, 2);
            if (chosen < 0)
            {
                chosen = record;
            }
            // The first record is kept as a fallback. A record whose two-byte language code
            // matches the preferred entry, ignoring case, replaces it and ends the search.
            if (string.Equals(language, StringTable.GetString99(), StringComparison.OrdinalIgnoreCase))
            {
                chosen = record;
                break;
            }
        }
        if (chosen < 0)
        {
            return null;
        }
        // Length sits at record + 4 and offset at record + 8, counted from the element start. For
        // example, offset 28 and length 10 decode five UTF-16 characters.
        int length = ReadInt32(in element, chosen + 4);
        int offset = ReadInt32(in element, chosen + 8);
        if (length <= 0 || offset < 0 || (long)offset + length > element.Length)
        {
            return null;
        }
        return System.Text.Encoding.BigEndianUnicode.GetString(element.Slice(offset, length)).TrimEnd('\0');
    }

    // The obsolete v2 textType runs to the element's end.
    private static string? AsciiText(ReadOnlySpan<byte> element)
    {
        // ReadText already guarantees at least 8 bytes, so this slice cannot fail; an all-nul or
        // empty body gives null.
        string text = System.Text.Encoding.ASCII.GetString(element.Slice(8)).TrimEnd('\0');
        return text.Length == 0 ? null : text;
    }

    private IccXyz? ReadXyz(string signature)
    {
        ReadOnlySpan<byte> element = GetTagData(signature);
        // Needs 20 bytes: type, reserved, then three s15Fixed16 values at 8, 12 and 16. The type
        // is compared with the same table entry that ReadColorSpace maps to Xyz.
        return element.Length >= 20 && ReadSignature(in element, 0, 4) == StringTable.GetString30() ? new IccXyz(ReadS15Fixed16(element, 8), ReadS15Fixed16(element, 12), ReadS15Fixed16(element, 16)) : null;
    }

    private static string ReadSignature(in ReadOnlySpan<byte> b, int at, int length)
    {
        // Out-of-range reads become InvalidDataException rather than a Slice exception, so Parse,
        // TryParse and ReadText handle them uniformly.
        if (at < 0 || length < 0 || at + length > b.Length)
        {
            throw new InvalidDataException($"{StringTable.GetString100()}{at}{StringTable.GetString101()}{at + length}{StringTable.GetString102()}");
        }
        return System.Text.Encoding.ASCII.GetString(b.Slice(at, length));
    }

    private static int ReadInt32(in ReadOnlySpan<byte> b, int offset)
    {
        uint value = ReadUInt32(in b, offset);
        // -1 stands for values that do not fit in an int, so every caller's negative check rejects
        // them.
        return value > int.MaxValue ? -1 : (int)value;
    }

    private static uint ReadUInt32(in ReadOnlySpan<byte> b, int offset)
    {
        if (offset < 0 || offset + 4 > b.Length)
        {
            throw new InvalidDataException($"{StringTable.GetString100()}{offset}{StringTable.GetString101()}{offset + 4}{StringTable.GetString102()}");
        }
        // Big-endian, as ICC stores all numbers. ReadS15Fixed16 reinterprets the result as signed
        // and divides by 65536; for example, 0x00018000 gives 1.5 and 0xFFFF8000 gives -0.5.
        return ((uint)b[offset] << 24) | ((uint)b[offset + 1] << 16) | ((uint)b[offset + 2] << 8) | b[offset + 3];
    }

    /// <summary>An ICC fixed-point number is 16.16 signed.</summary>
    private static double ReadS15Fixed16(ReadOnlySpan<byte> b, int offset) => (int)ReadUInt32(in b, offset) / 65536.0;

    /// <summary>
    /// Maps the header's class signature; any other value throws, which makes Parse reject the
    /// profile.
    /// </summary>
    private static IccDeviceClass ReadDeviceClass(string signature)
        => signature switch
        {
            _ when signature == StringTable.GetString103() => IccDeviceClass.Input,
            _ when signature == StringTable.GetString104() => IccDeviceClass.Display,
            _ when signature == StringTable.GetString105() => IccDeviceClass.Output,
            _ when signature == StringTable.GetString106() => IccDeviceClass.DeviceLink,
            _ when signature == StringTable.GetString107() => IccDeviceClass.ColorSpace,
            _ when signature == StringTable.GetString108() => IccDeviceClass.Abstract,
            _ when signature == StringTable.GetString109() => IccDeviceClass.NamedColor,
            _ => throw new InvalidDataException(StringTable.GetString110() + signature + StringTable.GetString38()),
        };

    /// <summary>
    /// Serves both the data space and the connection space; an unknown signature throws, which
    /// makes Parse reject the profile.
    /// </summary>
    private static IccColorSpace ReadColorSpace(string signature) => signature switch
    {
        _ when signature == StringTable.GetString30() => IccColorSpace.Xyz,
        _ when signature == StringTable.GetString111() => IccColorSpace.Lab,
        _ when signature == StringTable.GetString112() => IccColorSpace.Luv,
        _ when signature == StringTable.GetString113() => IccColorSpace.YCbCr,
        _ when signature == StringTable.GetString114() => IccColorSpace.Yxy,
        _ when signature == StringTable.GetString115() => IccColorSpace.Rgb,
        _ when signature == StringTable.GetString116() => IccColorSpace.Gray,
        _ when signature == StringTable.GetString117() => IccColorSpace.Hsv,
        _ when signature == StringTable.GetString118() => IccColorSpace.Hls,
        _ when signature == StringTable.GetString119() => IccColorSpace.Cmyk,
        _ when signature == StringTable.GetString120() => IccColorSpace.Cmy,
        _ when signature == StringTable.GetString122() => IccColorSpace.Color2,
        _ when signature == StringTable.GetString123() => IccColorSpace.Color3,
        _ when signature == StringTable.GetString124() => IccColorSpace.Color4,
        _ when signature == StringTable.GetString125() => IccColorSpace.Color5,
        _ when signature == StringTable.GetString126() => IccColorSpace.Color6,
        _ when signature == StringTable.GetString127() => IccColorSpace.Color7,
        _ when signature == StringTable.GetString128() => IccColorSpace.Color8,
        _ when signature == StringTable.GetString129() => IccColorSpace.Color9,
        _ when signature == StringTable.GetString130() => IccColorSpace.Color10,
        _ when signature == StringTable.GetString131() => IccColorSpace.Color11,
        _ when signature == StringTable.GetString121() => IccColorSpace.Color12,
        _ when signature == StringTable.GetString132() => IccColorSpace.Color13,
        _ when signature == StringTable.GetString133() => IccColorSpace.Color14,
        _ when signature == StringTable.GetString134() => IccColorSpace.Color15,
        _ => throw new InvalidDataException(StringTable.GetString135() + signature + StringTable.GetString38()),
    };

    /// <summary>
    /// Only values 0 to 3 are accepted; any other header intent rejects the profile.
    /// </summary>
    private static IccRenderingIntent ReadRenderingIntent(uint value)
        => value switch
        {
            0 => IccRenderingIntent.Perceptual,
            1 => IccRenderingIntent.MediaRelativeColorimetric,
            2 => IccRenderingIntent.Saturation,
            3 => IccRenderingIntent.IccAbsoluteColorimetric,
            _ => throw new InvalidDataException($"{StringTable.GetString136()}{value}{StringTable.GetString24()}"),
        };
}
