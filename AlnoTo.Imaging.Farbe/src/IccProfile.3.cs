using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace AlnoTo.Imaging.Farbe;

/// <summary>
/// ICC-Profil — gelesen aus den rohen Bytes: Kopf, Tag-Tabelle und die
/// Textinformationen (<c>desc</c>, <c>cprt</c>, <c>wtpt</c>, <c>bkpt</c>).
/// Unveraenderlich und threadsicher.
///
/// Der Kopf muss die Signatur <c>acsp</c> enthalten. Groesse und Tag-Tabelle werden gegen die
/// tatsaechlich vorhandenen Daten geprueft, sodass kein Zugriff ausserhalb des Profils
/// passieren kann.
/// </summary>
public sealed class IccProfile
{
    /// <summary>Laenge des festen Kopfs in Bytes.</summary>
    private const int HeaderLength = 128;

    /// <summary>Mindestlaenge: Kopf plus die vier Bytes des Tag-Zaehlers.</summary>
    private const int MinimumLength = HeaderLength + 4;

    /// <summary>Obergrenze fuer die Tag-Anzahl.</summary>
    private const int MaxTagCount = 4096;

    private readonly byte[] _bytes;
    private readonly Dictionary<string, IccTag> _tags;

    private IccProfile(byte[] bytes, Dictionary<string, IccTag> tags, IReadOnlyList<IccTag> order)
    {
        // The array is the private copy made in Parse and is never written afterwards.
        _bytes = bytes;
        _tags = tags;
        Tags = order;
    }

    /// <summary>Laenge des Profils in Bytes laut Kopf.</summary>
    public int Size { get; private init; }

    /// <summary>CMM-Hersteller-Signatur (<c>preferredCMM</c>), z. B. <c>"HCMS"</c>; leer bei <c>0</c>.</summary>
    public string PreferredCmm { get; private init; } = string.Empty;

    /// <summary>Hauptversion des Profils laut Kopf.</summary>
    public int VersionMajor { get; private init; }

    /// <summary>Unterversion des Profils laut Kopf (0–15).</summary>
    public int VersionMinor { get; private init; }

    /// <summary>Geraeteklasse laut Kopf.</summary>
    public IccDeviceClass DeviceClass { get; private init; }

    /// <summary>Datenfarbraum laut Kopf.</summary>
    public IccColorSpace DataColorSpace { get; private init; }

    /// <summary>Profile-Connection-Space laut Kopf.</summary>
    public IccColorSpace ProfileConnectionSpace { get; private init; }

    /// <summary>Rendering-Intent laut Kopf.</summary>
    public IccRenderingIntent RenderingIntent { get; private init; }

    /// <summary>Lichtart laut Kopf; Feld ab Byte 68.</summary>
    public IccXyz Illuminant { get; private init; }

    /// <summary>Anzahl der Farbkanaele des Datenfarbraums.</summary>
    public int ChannelCount => DataColorSpace.ChannelCount();

    /// <summary>
    /// Die Tag-Tabelle des Profils, in der Reihenfolge der Tabelle. Liegen zwei
    /// Eintraege auf der gleichen Signatur, liefert <see cref="Tag"/> den ersten;
    /// diese Liste fuehrt beide Eintraege.
    /// </summary>
    public IReadOnlyList<IccTag> Tags { get; }

    /// <summary>Profilbeschreibung (<c>desc</c>) aus der Tag-Tabelle; <c>null</c> wenn das Feld nicht verfuegbar ist.</summary>
    public string? Description => TextOf("desc");

    /// <summary>Copyright-Vermerk (<c>cprt</c>) aus der Tag-Tabelle; <c>null</c> wenn das Feld nicht verfuegbar ist.</summary>
    public string? Copyright => TextOf("cprt");

    /// <summary>
    /// Media-White-Point (<c>wtpt</c>) aus der Tag-Tabelle; <c>null</c> wenn das Feld
    /// nicht verfuegbar ist.
    /// </summary>
    public IccXyz? MediaWhitePoint => XyzOf("wtpt");

    /// <summary>
    /// Media-Black-Point (<c>bkpt</c>) aus der Tag-Tabelle; <c>null</c> wenn das Feld
    /// nicht verfuegbar ist.
    /// </summary>
    public IccXyz? MediaBlackPoint => XyzOf("bkpt");

    /// <summary>Hat das Profil die klassische Matrix/TRC-Bauform (<c>rXYZ</c> … <c>bTRC</c>)?</summary>
    public bool HasMatrixTrc =>
        HasTag("rXYZ") && HasTag("gXYZ") && HasTag("bXYZ") &&
        HasTag("rTRC") && HasTag("gTRC") && HasTag("bTRC");

    /// <summary>Hat das Profil eine einkanalige Gray-TRC (<c>kTRC</c>)?</summary>
    public bool HasGrayTrc => HasTag("kTRC");

    /// <summary>
    /// Liest ein Profil aus den rohen Bytes. Wirft <see cref="System.IO.InvalidDataException"/>
    /// bei allem, was kein plausibles ICC-Geruest ist — zu kurze Daten, falsche
    /// Signatur, verbogene Tag-Zaehler.
    /// </summary>
    public static IccProfile Parse(ReadOnlyMemory<byte> bytes)
    {
        ReadOnlySpan<byte> span = bytes.Span;
        if (span.Length < MinimumLength)
        {
            throw new System.IO.InvalidDataException(
                $"ICC-Profil: die Daten sind mit {span.Length} Byte zu kurz (Kopf und Tag-Zaehler brauchen {MinimumLength}).");
        }

        // The signature is checked before the size, so non-ICC data is reported as such and not as
        // a size mismatch.
        if (Ascii(span, 36, 4) != "acsp")
        {
            throw new System.IO.InvalidDataException(
                "ICC-Profil: die Signatur 'acsp' bei Byte 36 fehlt — das sind keine ICC-Daten.");
        }

        int declaredSize = ReadInt32(span, 0);
        // Bytes beyond the declared size are allowed. A size smaller than the header plus the
        // counter is not.
        if (declaredSize < MinimumLength || declaredSize > span.Length)
        {
            throw new System.IO.InvalidDataException(
                $"ICC-Profil: die im Kopf angegebene Groesse {declaredSize} passt nicht zu den {span.Length} gelieferten Bytes.");
        }

        // Only the declared size is copied, so trailing bytes are dropped. Later changes to the
        // caller's buffer never reach this profile.
        byte[] copy = bytes[..declaredSize].ToArray();
        Span<byte> data = copy.AsSpan();
        // The major version is the first byte and the minor version is the high nibble of the
        // second. 0x04300000 gives 4.3 and 0x02100000 gives 2.1.
        uint versionWord = ReadUInt32(data, 8);
        int tagCount = ReadInt32(data, HeaderLength);
        // The cap comes before the list and dictionary are sized with tagCount, so a bogus header
        // cannot force a huge allocation.
        if (tagCount < 0 || tagCount > MaxTagCount)
        {
            throw new System.IO.InvalidDataException($"ICC-Profil: unbrauchbare Tag-Anzahl {tagCount}.");
        }

        // This is computed in long so the product cannot overflow. Three tags need 128 + 4 + 3 ×
        // 12 = 168 bytes.
        if (HeaderLength + 4 + (long)tagCount * 12 > declaredSize)
        {
            throw new System.IO.InvalidDataException(
                $"ICC-Profil: die Tag-Tabelle mit {tagCount} Eintraegen reicht ueber das Profilende hinaus.");
        }

        List<IccTag> order = new(tagCount);
        Dictionary<string, IccTag> index = new(tagCount, StringComparer.Ordinal);
        for (int i = 0; i < tagCount; i++)
        {
            // Entries start right after the tag counter at byte 132 and take twelve bytes each:
            // signature, offset and length.
            int entry = MinimumLength + i * 12;
            string signature = Ascii(data, entry, 4);
            int offset = ReadInt32(data, entry + 4);
            int length = ReadInt32(data, entry + 8);
            // An offset below 128 also catches the -1 that ReadInt32 returns for oversized words.
            // The long sum keeps offset plus length from wrapping around.
            if (offset < HeaderLength || length < 0 || (long)offset + length > declaredSize)
            {
                throw new System.IO.InvalidDataException(
                    $"ICC-Profil: der Tag '{signature}' zeigt mit Versatz {offset} und Laenge {length} aus dem Profil hinaus.");
            }

            // A tag shorter than four bytes gets an empty type instead of a read past its end.
            string type = length >= 4 ? Ascii(data, offset, 4) : string.Empty;
            IccTag tag = new(signature, offset, length, type);
            order.Add(tag);
            // TryAdd keeps the first entry for a repeated signature, and Tag and GetTagData use that
            // entry. The order list still keeps every entry.
            index.TryAdd(signature, tag);
        }

        // The header enums are parsed here, after the tag table. An unknown device class, colour
        // space or intent still makes Parse throw InvalidDataException.
        return new IccProfile(copy, index, order)
        {
            Size = declaredSize,
            PreferredCmm = Ascii(data, 4, 4)
                .TrimEnd('\0', ' '),
            VersionMajor = (int)((versionWord >> 24) & 0xFF),
            VersionMinor = (int)((versionWord >> 20) & 0x0F),
            DeviceClass = ParseDeviceClass(Ascii(data, 12, 4)),
            DataColorSpace = ParseColorSpace(Ascii(data, 16, 4)),
            ProfileConnectionSpace = ParseColorSpace(Ascii(data, 20, 4)),
            RenderingIntent = ParseIntent(ReadUInt32(data, 64)),
            Illuminant = new IccXyz(
                ReadS15Fixed16(data, 68),
                ReadS15Fixed16(data, 72),
                ReadS15Fixed16(data, 76)),
        };
    }

    /// <summary>Wie <see cref="Parse"/>, liefert <c>false</c> statt eine Ausnahme zu werfen.</summary>
    public static bool TryParse(ReadOnlyMemory<byte> bytes, out IccProfile? profile)
    {
        // Only InvalidDataException is caught. That is the type every check in Parse and in the
        // readers throws.
        try
        {
            profile = Parse(bytes);
            return true;
        }
        catch (System.IO.InvalidDataException)
        {
            profile = null;
            return false;
        }
    }

    /// <summary>Ist ein Tag der gegebenen Signatur vorhanden?</summary>
    public bool HasTag(string signature) => _tags.ContainsKey(signature);

    /// <summary>Der Tag der gegebenen Signatur, oder <c>null</c> wenn die Tag-Tabelle ihn nicht fuehrt.</summary>
    public IccTag? Tag(string signature) => _tags.TryGetValue(signature, out IccTag tag) ? tag : null;

    /// <summary>Die Rohbytes eines Tags; leer, wenn das Profil die Signatur nicht hat.</summary>
    internal ReadOnlySpan<byte> GetTagData(string signature)
        => _tags.TryGetValue(signature, out IccTag tag) ? _bytes.AsSpan(tag.Offset, tag.Length) : ReadOnlySpan<byte>.Empty;

    /// <summary>
    /// Hat das Profil ein A-nach-PCS-LUT (<c>A2B0</c>/<c>A2B1</c>/<c>A2B2</c>) fuer den
    /// Rendering-Intent?
    /// </summary>
    public bool HasLutAToB(IccRenderingIntent intent) => HasTag("A2B" + IntentTableIndex(intent));

    /// <summary>
    /// Hat das Profil ein PCS-nach-A-LUT (<c>B2A0</c>/<c>B2A1</c>/<c>B2A2</c>) fuer den
    /// Rendering-Intent?
    /// </summary>
    public bool HasLutBToA(IccRenderingIntent intent) => HasTag("B2A" + IntentTableIndex(intent));

    /// <summary>
    /// Absolute colorimetric shares table 1 with media-relative, and any other value also falls
    /// back to table 1.
    /// </summary>
    private static int IntentTableIndex(IccRenderingIntent intent) => intent switch
    {
        IccRenderingIntent.Perceptual => 0,
        IccRenderingIntent.MediaRelativeColorimetric => 1,
        IccRenderingIntent.Saturation => 2,
        IccRenderingIntent.IccAbsoluteColorimetric => 1,
        _ => 1,
    };

    /// <summary>Eine kurze Zeile fuer Diagnosen: <c>"Beschreibung — Geraeteklasse, Farbraum (n Kanaele) nach PCS-Raum"</c>.</summary>
    public override string ToString()
        => string.Create(CultureInfo.InvariantCulture,
            $"{Description ?? "(ohne Beschreibung)"} — {DeviceClass}, {DataColorSpace} ({ChannelCount} Kanaele) nach {ProfileConnectionSpace}, v{VersionMajor}.{VersionMinor}");

    /// <summary>Liest ein <c>desc</c>-, <c>mluc</c>- oder <c>text</c>-Textfeld; <c>null</c> bei einem anderen Typ.</summary>
    private string? TextOf(string signature)
    {
        ReadOnlySpan<byte> data = GetTagData(signature);
        // Eight bytes cover the type signature and the reserved field that every text type starts
        // with.
        if (data.Length < 8)
        {
            return null;
        }

        string type = Ascii(data, 0, 4);
        // Out-of-range reads inside the readers throw InvalidDataException and turn into null
        // here, so a damaged text tag yields null instead of an exception.
        try
        {
            return type switch
            {
                "desc" => ReadTextDescription(data),
                "mluc" => ReadMultiLocalized(data),
                "text" => ReadAsciiText(data),
                _ => null,
            };
        }
        catch (System.IO.InvalidDataException)
        {
            return null;
        }
    }

    /// <summary><c>textDescriptionType</c> (v2): Laenge (Byte 8), dann ASCII-Text ab Byte 12, abschliessende NUL entfernt.</summary>
    private static string? ReadTextDescription(ReadOnlySpan<byte> data)
    {
        if (data.Length < 12)
        {
            return null;
        }

        int length = ReadInt32(data, 8);
        // A length of 0 or 1 yields null, as does text that runs past the end of the tag.
        return length <= 1 || 12L + length > data.Length
            ? null
            : Encoding.ASCII.GetString(data.Slice(12, length)).TrimEnd('\0');
    }

    /// <summary><c>multiLocalizedUnicodeType</c> (v4): mindestens zwoelf Byte je Uebersetzung, Texte in UTF-16-BE. Bevorzugt Englisch, sonst den ersten.</summary>
    private static string? ReadMultiLocalized(ReadOnlySpan<byte> data)
    {
        if (data.Length < 16)
        {
            return null;
        }

        int count = ReadInt32(data, 8);
        int recordSize = ReadInt32(data, 12);
        // A recordSize of at least 12 keeps each record's language, length and offset fields
        // inside its slot, so the reads below stay in range. The long product keeps count ×
        // recordSize from overflowing.
        if (count <= 0 || recordSize < 12 || 16L + (long)count * recordSize > data.Length)
        {
            return null;
        }

        int chosen = -1;
        for (int i = 0; i < count; i++)
        {
            int record = 16 + i * recordSize;
            string language = Ascii(data, record, 2);
            // The first record is held as a fallback. An English record replaces it and ends the
            // search.
            if (chosen < 0)
            {
                chosen = record;
            }

            // Only the first two bytes of each record are compared, ignoring case.
            if (string.Equals(language, "en", StringComparison.OrdinalIgnoreCase))
            {
                chosen = record;
                break;
            }
        }

        if (chosen < 0)
        {
            return null;
        }

        int textLength = ReadInt32(data, chosen + 4);
        int textOffset = ReadInt32(data, chosen + 8);
        // The text offset counts from the start of the tag, not from the start of the profile.
        if (textLength <= 0 || textOffset < 0 || (long)textOffset + textLength > data.Length)
        {
            return null;
        }

        // The text is UTF-16 big-endian, and trailing NUL characters are stripped.
        return Encoding.BigEndianUnicode.GetString(data.Slice(textOffset, textLength)).TrimEnd('\0');
    }

    /// <summary><c>textType</c>: einfach ASCII ab Byte 8; antik, aber manche Profile bringen noch <c>cprt</c> als Text.</summary>
    private static string? ReadAsciiText(ReadOnlySpan<byte> data)
    {
        // TextOf has already ensured at least eight bytes, so this slice cannot start past the
        // end.
        string text = Encoding.ASCII.GetString(data[8..]).TrimEnd('\0');
        // Text made only of NUL characters counts as absent.
        return text.Length == 0 ? null : text;
    }

    /// <summary>Liest einen <c>XYZType</c>-Tag (eine 12-Byte XYZ-Nummer ab Byte 8); <c>null</c> bei einem anderen Typ.</summary>
    private IccXyz? XyzOf(string signature)
    {
        ReadOnlySpan<byte> data = GetTagData(signature);
        // Twenty bytes hold the type and reserved field, then three s15.16 words. Each word is
        // read as signed and divided by 65536, so 0x00010000 is 1.0 and 0xFFFF0000 is -1.0. The
        // type signature ends in a space.
        if (data.Length < 20 || Ascii(data, 0, 4) != "XYZ ")
        {
            return null;
        }

        return new IccXyz(
            ReadS15Fixed16(data, 8),
            ReadS15Fixed16(data, 12),
            ReadS15Fixed16(data, 16));
    }

    /// <summary>
    /// Bounds failures throw InvalidDataException, the type that TryParse and TextOf catch.
    /// </summary>
    private static string Ascii(ReadOnlySpan<byte> span, int offset, int length)
    {
        if (offset < 0 || length < 0 || offset + length > span.Length)
        {
            throw new System.IO.InvalidDataException($"ICC-Profil: Zugriff auf Byte {offset}..{offset + length} liegt ausserhalb der Daten.");
        }

        return Encoding.ASCII.GetString(span.Slice(offset, length));
    }

    private static int ReadInt32(ReadOnlySpan<byte> span, int offset)
    {
        uint value = ReadUInt32(span, offset);
        // Values of 2^31 and above come back as -1, so the negative checks on tag count, offset
        // and length reject them instead of seeing a huge count.
        return value <= int.MaxValue ? (int)value : -1;
    }

    private static uint ReadUInt32(ReadOnlySpan<byte> span, int offset)
    {
        if (offset < 0 || offset + 4 > span.Length)
        {
            throw new System.IO.InvalidDataException($"ICC-Profil: Zugriff auf Byte {offset}..{offset + 4} liegt ausserhalb der Daten.");
        }

        // All fields are big-endian, so bytes 00 00 01 84 give 388.
        return ((uint)span[offset] << 24) | ((uint)span[offset + 1] << 16) | ((uint)span[offset + 2] << 8) | span[offset + 3];
    }

    /// <summary>Eine vorzeichenbehaftete Festkommazahl im Format s15.16 als <see cref="double"/>.</summary>
    private static double ReadS15Fixed16(ReadOnlySpan<byte> span, int offset)
        => (int)ReadUInt32(span, offset) / 65_536.0;

    private static IccDeviceClass ParseDeviceClass(string signature) => signature switch
    {
        "scnr" => IccDeviceClass.Input,
        "mntr" => IccDeviceClass.Display,
        "prtr" => IccDeviceClass.Output,
        "link" => IccDeviceClass.DeviceLink,
        "spac" => IccDeviceClass.ColorSpace,
        "abst" => IccDeviceClass.Abstract,
        "nmcl" => IccDeviceClass.NamedColor,
        _ => throw new System.IO.InvalidDataException($"ICC-Profil: unbekannte Geraeteklasse '{signature}'."),
    };

    private static IccColorSpace ParseColorSpace(string signature) => signature switch
    {
        "XYZ " => IccColorSpace.Xyz,
        "Lab " => IccColorSpace.Lab,
        "Luv " => IccColorSpace.Luv,
        "YCbr" => IccColorSpace.YCbCr,
        "Yxy " => IccColorSpace.Yxy,
        "RGB " => IccColorSpace.Rgb,
        "GRAY" => IccColorSpace.Gray,
        "HSV " => IccColorSpace.Hsv,
        "HLS " => IccColorSpace.Hls,
        "CMYK" => IccColorSpace.Cmyk,
        "CMY " => IccColorSpace.Cmy,
        "2CLR" => IccColorSpace.Color2,
        "3CLR" => IccColorSpace.Color3,
        "4CLR" => IccColorSpace.Color4,
        "5CLR" => IccColorSpace.Color5,
        "6CLR" => IccColorSpace.Color6,
        "7CLR" => IccColorSpace.Color7,
        "8CLR" => IccColorSpace.Color8,
        "9CLR" => IccColorSpace.Color9,
        "ACLR" => IccColorSpace.Color10,
        "BCLR" => IccColorSpace.Color11,
        "CCLR" => IccColorSpace.Color12,
        "DCLR" => IccColorSpace.Color13,
        "ECLR" => IccColorSpace.Color14,
        "FCLR" => IccColorSpace.Color15,
        _ => throw new System.IO.InvalidDataException($"ICC-Profil: unbekannter Farbraum '{signature}'."),
    };

    private static IccRenderingIntent ParseIntent(uint value) => value switch
    {
        0 => IccRenderingIntent.Perceptual,
        1 => IccRenderingIntent.MediaRelativeColorimetric,
        2 => IccRenderingIntent.Saturation,
        3 => IccRenderingIntent.IccAbsoluteColorimetric,
        _ => throw new System.IO.InvalidDataException($"ICC-Profil: unbekannter Wiedergabe-Intent {value}."),
    };
}
