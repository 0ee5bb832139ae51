/*
 * Decodes a TIFF-structured EXIF payload into ExifData by reading the root directory and, through
 * pointer tags, the Exif and GPS sub-directories, and encodes ExifData back into a little-endian
 * TIFF byte array. Decoding relies on TiffDirectory for the header, the directories and the
 * values, and turns an InvalidDataException into a false result. Encoding gathers tagged entries
 * into three lists and works out where each directory will sit. It then patches the pointer tags
 * with those offsets and writes the directories back to back, followed by one shared pool for
 * values too large to store inline.
 */
using System.Text;

namespace AlnoTo.Imaging;

/// <summary>
/// Reads and writes a subset of EXIF fields held in a TIFF-structured APP1 payload.
/// </summary>
public static class ExifCodec
{
    /// <summary>Attempts to read the supported fields from an EXIF APP1 TIFF payload.</summary>
    /// <param name="tiffBlock">TIFF payload, without the <c>Exif\0\0</c> APP1 marker prefix.</param>
    /// <param name="data">Populated when the payload decodes.</param>
    public static bool TryDecode(ReadOnlySpan<byte> tiffBlock, out ExifData? data)
    {
        // Set first so that every false return leaves data null.
        data = null;
        try
        {
            // A header that fails to parse returns false without throwing; on success it gives the
            // byte order, the first directory offset and the BigTIFF flag used by every later
            // read.
            if (!TiffDirectory.TryReadHeader(tiffBlock, out bool bigEndian, out long firstIfd, out bool bigTiff))
            {
                return false;
            }

            Dictionary<int, TiffTagEntry> root = TiffDirectory.Read(tiffBlock, firstIfd, bigEndian, bigTiff);
            string? make = ReadAscii(tiffBlock, root, 0x010F);
            string? model = ReadAscii(tiffBlock, root, 0x0110);
            string? dateTime = ReadAscii(tiffBlock, root, 0x0132);
            // Only the first orientation value is kept; a missing tag or an empty value array
            // leaves it null.
            int? orientation = root.TryGetValue(0x0112, out TiffTagEntry? orientationTag)
                && TiffDirectory.ReadValues(tiffBlock, orientationTag, bigEndian) is { Length: > 0 } orientationValues
                ? (int)orientationValues[0]
                : null;

            string? dateTimeOriginal = null;
            string? lensModel = null;
            ExifRational? exposure = null;
            ExifRational? fNumber = null;
            int? iso = null;
            ExifRational? focalLength = null;
            // The Exif pointer's first value is the sub-directory offset; if the tag is absent or
            // has no values, every Exif field stays null.
            if (root.TryGetValue(0x8769, out TiffTagEntry? exifPointer))
            {
                long[] pointers = TiffDirectory.ReadValues(tiffBlock, exifPointer, bigEndian);
                if (pointers.Length > 0)
                {
                    Dictionary<int, TiffTagEntry> sub = TiffDirectory.Read(tiffBlock, pointers[0], bigEndian, bigTiff);
                    dateTimeOriginal = ReadAscii(tiffBlock, sub, 0x9003);
                    lensModel = ReadAscii(tiffBlock, sub, 0xA434);
                    exposure = ReadRational(tiffBlock, sub, 0x829A, bigEndian);
                    fNumber = ReadRational(tiffBlock, sub, 0x829D, bigEndian);
                    if (sub.TryGetValue(0x8827, out TiffTagEntry? isoTag))
                    {
                        long[] values = TiffDirectory.ReadValues(tiffBlock, isoTag, bigEndian);
                        // Only the first ISO value is used, truncated to int.
                        iso = values.Length == 0 ? null : (int)values[0];
                    }
                    focalLength = ReadRational(tiffBlock, sub, 0x920A, bigEndian);
                }
            }

            ExifGpsCoordinate? latitude = null;
            ExifGpsCoordinate? longitude = null;
            // Latitude pairs reference tag 1 with coordinate tag 2, and longitude pairs tag 3 with
            // tag 4.
            if (root.TryGetValue(0x8825, out TiffTagEntry? gpsPointer))
            {
                long[] pointers = TiffDirectory.ReadValues(tiffBlock, gpsPointer, bigEndian);
                if (pointers.Length > 0)
                {
                    Dictionary<int, TiffTagEntry> sub = TiffDirectory.Read(tiffBlock, pointers[0], bigEndian, bigTiff);
                    latitude = ReadGpsCoordinate(tiffBlock, sub, 0x0001, 0x0002, bigEndian);
                    longitude = ReadGpsCoordinate(tiffBlock, sub, 0x0003, 0x0004, bigEndian);
                }
            }

            // Absent tags stay null, so a payload with none of the supported tags still succeeds
            // with an all-null result.
            data = new ExifData(make, model, lensModel, orientation, dateTime, dateTimeOriginal, exposure, fNumber, iso, focalLength, latitude, longitude);
            return true;
        }
        catch (InvalidDataException)
        {
            // Only InvalidDataException is caught; any other exception from the reads propagates
            // to the caller.
            data = null;
            return false;
        }
    }

    /// <summary>Encodes supported fields to a minimal little-endian TIFF structure.</summary>
    public static byte[] Encode(ExifData data)
    {
        // The three lists become the root, Exif and GPS directories.
        var root = new List<Entry>();
        var exif = new List<Entry>();
        var gps = new List<Entry>();
        if (data.Make is not null) root.Add(Entry.Ascii(0x010F, data.Make));
        if (data.Model is not null) root.Add(Entry.Ascii(0x0110, data.Model));
        // The cast keeps only the low 16 bits, so 70000 is written as 4464; the ISO cast below
        // behaves the same way.
        if (data.Orientation is { } o) root.Add(Entry.Short(0x0112, (ushort)o));
        if (data.DateTime is not null) root.Add(Entry.Ascii(0x0132, data.DateTime));
        if (data.DateTimeOriginal is not null) exif.Add(Entry.Ascii(0x9003, data.DateTimeOriginal));
        if (data.ExposureTime is { } exposure) exif.Add(Entry.Rational(0x829A, exposure.Numerator, exposure.Denominator));
        if (data.FNumber is { } fNumber) exif.Add(Entry.Rational(0x829D, fNumber.Numerator, fNumber.Denominator));
        if (data.Iso is { } iso) exif.Add(Entry.Short(0x8827, (ushort)iso));
        if (data.FocalLength is { } focal) exif.Add(Entry.Rational(0x920A, focal.Numerator, focal.Denominator));
        if (data.LensModel is not null) exif.Add(Entry.Ascii(0xA434, data.LensModel));
        // The reference is written as NUL-terminated ASCII, and each degree, minute and second
        // part becomes a rational over 1000.
        if (data.GpsLatitude is { } latitude)
        {
            gps.Add(Entry.Ascii(0x0001, latitude.Reference));
            gps.Add(Entry.RationalArray(0x0002, ToDms(latitude.Degrees, latitude.Minutes, latitude.Seconds)));
        }
        if (data.GpsLongitude is { } longitude)
        {
            gps.Add(Entry.Ascii(0x0003, longitude.Reference));
            gps.Add(Entry.RationalArray(0x0004, ToDms(longitude.Degrees, longitude.Minutes, longitude.Seconds)));
        }

        bool hasExif = exif.Count > 0;
        bool hasGps = gps.Count > 0;
        // Pointer entries start at 0 because the sub-directory offsets depend on the root size,
        // which these entries themselves enlarge; they are patched once sizes are known.
        if (hasExif) root.Add(Entry.Long(0x8769, 0));
        if (hasGps) root.Add(Entry.Long(0x8825, 0));
        // TIFF expects directory entries in ascending tag order.
        root.Sort((a, b) => a.Tag.CompareTo(b.Tag));
        exif.Sort((a, b) => a.Tag.CompareTo(b.Tag));
        gps.Sort((a, b) => a.Tag.CompareTo(b.Tag));

        // The 8-byte header ("II", 42, offset) is followed directly by the root directory.
        uint firstIfd = 8;
        uint rootLength = IfdByteSize(root.Count);
        // Layout is root, Exif, GPS, then pool; for example, a root of 3 entries takes 2+36+4=42
        // bytes, so the Exif directory starts at 50.
        uint exifOffset = firstIfd + rootLength;
        uint exifLength = hasExif ? IfdByteSize(exif.Count) : 0;
        uint gpsOffset = exifOffset + exifLength;
        if (hasExif) PatchLong(root, 0x8769, exifOffset);
        if (hasGps) PatchLong(root, 0x8825, gpsOffset);

        var output = new List<byte>(64);
        output.Add((byte)'I');
        output.Add((byte)'I');
        WriteLe16(output, 42);
        WriteLe32(output, firstIfd);
        var pool = new List<byte>();
        // Every call gets the same pool start, the end of the last directory, and WriteIfd adds
        // the current pool length to it. This keeps offsets right across all three calls, as long
        // as the write order matches the layout computed above.
        WriteIfd(output, root, gpsOffset + (hasGps ? IfdByteSize(gps.Count) : 0), pool);
        if (hasExif) WriteIfd(output, exif, gpsOffset + (hasGps ? IfdByteSize(gps.Count) : 0), pool);
        if (hasGps) WriteIfd(output, gps, gpsOffset + (hasGps ? IfdByteSize(gps.Count) : 0), pool);
        // The pool is appended last, exactly at the offset passed to WriteIfd.
        output.AddRange(pool);
        return output.ToArray();
    }

    private static (uint, uint)[] ToDms(double degrees, double minutes, double seconds) => [ToRational(degrees), ToRational(minutes), ToRational(seconds)];

    /// <summary>
    /// Scales by 1000 and rounds half away from zero; for example, 12.3456 becomes 12346/1000.
    /// </summary>
    private static (uint, uint) ToRational(double value) => ((uint)Math.Round(value * 1000, MidpointRounding.AwayFromZero), 1000);

    /// <summary>
    /// A 2-byte entry count, 12 bytes per entry and a 4-byte next-directory offset.
    /// </summary>
    private static uint IfdByteSize(int entryCount) => (uint)(2 + entryCount * 12 + 4);

    /// <summary>
    /// Only the first entry with the tag is replaced; if none matches, nothing changes.
    /// </summary>
    private static void PatchLong(List<Entry> entries, int tag, uint value)
    {
        for (int i = 0; i < entries.Count; i++)
        {
            if (entries[i].Tag == tag)
            {
                // List elements are struct copies, so the updated value must be stored back into
                // the list.
                entries[i] = entries[i] with { Data = Le32Bytes(value) };
                return;
            }
        }
    }

    /// <summary>
    /// Data of four bytes or less is written inline and zero-padded; longer data goes to the pool,
    /// and its absolute offset is written instead.
    /// </summary>
    private static void WriteIfd(List<byte> output, List<Entry> entries, uint poolOffset, List<byte> pool)
    {
        WriteLe16(output, (ushort)entries.Count);
        foreach (Entry entry in entries)
        {
            WriteLe16(output, entry.Tag);
            WriteLe16(output, entry.Type);
            WriteLe32(output, entry.Count);
            if (entry.Data.Length <= 4)
            {
                output.AddRange(entry.Data);
                for (int pad = entry.Data.Length; pad < 4; pad++)
                {
                    output.Add(0);
                }
            }
            else
            {
                uint offset = poolOffset + (uint)pool.Count;
                WriteLe32(output, offset);
                pool.AddRange(entry.Data);
                // Odd-length pool data gets a pad byte so the next pooled value starts on an even
                // offset.
                if ((entry.Data.Length & 1) != 0)
                {
                    pool.Add(0);
                }
            }
        }

        // A next-directory offset of 0 ends each directory chain.
        WriteLe32(output, 0);
    }

    /// <summary>
    /// Little-endian writers, matching the "II" byte order in the header.
    /// </summary>
    private static void WriteLe16(List<byte> output, ushort value)
    {
        output.Add((byte)(value & 0xFF));
        output.Add((byte)((value >> 8) & 0xFF));
    }

    private static void WriteLe32(List<byte> output, uint value)
    {
        output.Add((byte)(value & 0xFF));
        output.Add((byte)((value >> 8) & 0xFF));
        output.Add((byte)((value >> 16) & 0xFF));
        output.Add((byte)((value >> 24) & 0xFF));
    }

    private static byte[] Le32Bytes(uint value) => [(byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24)];

    /// <summary>
    /// Trailing NULs are trimmed; a missing tag or empty data yields null.
    /// </summary>
    private static string? ReadAscii(ReadOnlySpan<byte> span, Dictionary<int, TiffTagEntry> tags, int tag) => tags.ContainsKey(tag) && TiffDirectory.ReadBytes(span, tags, tag) is { Length: > 0 } data ? Encoding.ASCII.GetString(data).TrimEnd('\0') : null;

    private static ExifRational? ReadRational(ReadOnlySpan<byte> span, Dictionary<int, TiffTagEntry> tags, int tag, bool bigEndian)
    {
        // Only a type 5 (RATIONAL) entry with 8 readable bytes at its offset is accepted; if the
        // tag has several rationals, only the first is read.
        if (!tags.TryGetValue(tag, out TiffTagEntry? entry) || entry.Type != 5 || entry.ValueOffset < 0 || 8L > span.Length - entry.ValueOffset)
        {
            return null;
        }

        uint numerator = TiffDirectory.ReadUInt32(span, (int)entry.ValueOffset, bigEndian);
        uint denominator = TiffDirectory.ReadUInt32(span, (int)entry.ValueOffset + 4, bigEndian);
        return new ExifRational(numerator, denominator);
    }

    private static ExifGpsCoordinate? ReadGpsCoordinate(ReadOnlySpan<byte> span, Dictionary<int, TiffTagEntry> tags, int refTag, int coordTag, bool bigEndian)
    {
        // At least three rationals are required, for degrees, minutes and seconds.
        if (!tags.TryGetValue(coordTag, out TiffTagEntry? entry) || entry.Count < 3)
        {
            return null;
        }

        // A missing reference tag defaults to "N".
        string reference = ReadAscii(span, tags, refTag) ?? "N";
        double[] values = TiffDirectory.ReadRationals(span, entry, bigEndian);
        return new ExifGpsCoordinate(reference, values[0], values[1], values[2]);
    }

    /// <summary>
    /// Type codes are 2 ASCII, 3 SHORT, 4 LONG and 5 RATIONAL; Data already holds little-endian
    /// bytes ready to write.
    /// </summary>
    private readonly record struct Entry(ushort Tag, ushort Type, uint Count, byte[] Data)
    {
        public static Entry Ascii(int tag, string value)
        {
            // Count includes the terminator, so "ABC" gives 4 bytes, which still fits inline.
            byte[] data = Encoding.ASCII.GetBytes(value + "\0");
            return new((ushort)tag, 2, (uint)data.Length, data);
        }

        /// <summary>
        /// Two bytes, zero-padded to four when written inline.
        /// </summary>
        public static Entry Short(int tag, ushort value) => new((ushort)tag, 3, 1, [(byte)value, (byte)(value >> 8)]);

        public static Entry Long(int tag, uint value) => new((ushort)tag, 4, 1, ExifCodec.Le32Bytes(value));

        /// <summary>
        /// Eight bytes, so a rational always goes to the pool.
        /// </summary>
        public static Entry Rational(int tag, uint numerator, uint denominator)
        {
            byte[] data = new byte[8];
            ReadOnlySpan<byte> value = Le32Bytes(numerator);
            value.CopyTo(data.AsSpan(0, value.Length));
            value = Le32Bytes(denominator);
            value.CopyTo(data.AsSpan(4, value.Length));
            return new((ushort)tag, 5, 1, data);
        }

        public static Entry RationalArray(int tag, (uint, uint)[] values)
        {
            // Each numerator/denominator pair takes 8 bytes, so a three-part coordinate is 24
            // bytes.
            byte[] data = new byte[values.Length * 8];
            for (int i = 0; i < values.Length; i++)
            {
                Le32Bytes(values[i].Item1).CopyTo(data, i * 8);
                Le32Bytes(values[i].Item2).CopyTo(data, i * 8 + 4);
            }

            return new((ushort)tag, 5, (uint)values.Length, data);
        }
    }
}

/// <summary>An EXIF rational value.</summary>
public readonly record struct ExifRational(uint Numerator, uint Denominator)
{
    /// <summary>The quotient as a double; zero when the denominator is zero.</summary>
    public double Value => Denominator == 0 ? 0 : (double)Numerator / Denominator;
}

/// <summary>A GPS coordinate stored as reference plus decimal degrees/minutes/seconds.</summary>
public readonly record struct ExifGpsCoordinate(string Reference, double Degrees, double Minutes, double Seconds)
{
    /// <summary>Signed decimal degrees accounting for the N/S or E/W reference direction.</summary>
    public double DecimalDegrees {
        get {
            // For example, 40°, 30', 36" gives 40 + 0.5 + 0.01 = 40.51, which becomes -40.51 with
            // "S"; any other reference, including lowercase, stays positive.
            double value = Degrees + Minutes / 60 + Seconds / 3600;
            return Reference is "S" or "W" ? -value : value;
        }
    }
}
