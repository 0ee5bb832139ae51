using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AlnoTo.Imaging;

/// <summary>
/// Codec for EXIF metadata held in TIFF/IFD data, both parsing it from and serialising it into a
/// TIFF block.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="TryDecode"/> reads the TIFF block with the shared <see cref="TiffDirectory"/>
/// reader. It pulls the Exif sub-IFD (<c>SubIFD 34665</c>) and the GPS sub-IFD
/// (<c>SubIFD 34853</c>) out of the IFD0 tag map and decodes the individual fields into an
/// <see cref="ExifData"/> — the top-level tags (0x010F/0x0110/0x0112/0x0132) off IFD0, the
/// single-tag Exif fields off the Exif sub-IFD, and the degree/minute/second GPS triples.
/// </para>
/// <para>
/// <see cref="Encode"/> does the reverse. It produces a standalone little-endian TIFF block
/// carrying only what <see cref="ExifData"/> holds and nothing else — no thumbnail IFD. It walks
/// a sorted tag list, giving each value that fits in four bytes its own inline slot and spilling
/// the remainder into an auxiliary blob appended after the directories. Absent fields are
/// dropped; a sub-IFD is only emitted when it has fields to carry.
/// </para>
/// </remarks>
public static class ExifCodec
{
    private static class ExifTag
    {
        /// <summary>
        /// GPS tags are numbered within the GPS sub-IFD's own tag space. That is why they overlap
        /// small numbers and are read from their own dictionary.
        /// </summary>
        public const int GpsLatitudeRef = 1;
        public const int GpsLatitude = 2;
        public const int GpsLongitudeRef = 3;
        public const int GpsLongitude = 4;
        public const int Make = 271;
        public const int Model = 272;
        public const int Orientation = 274;
        public const int DateTime = 306;
        public const int ExposureTime = 33434;
        public const int FNumber = 33437;
        public const int ExifIfd = 34665;
        public const int GpsIfd = 34853;
        public const int ISOSpeedRatings = 34855;
        public const int DateTimeOriginal = 36867;
        public const int FocalLength = 37386;
        public const int LensModel = 42036;
    }

    #region Decode

    /// <summary>
    /// Tries to decode the EXIF record standing in a TIFF block.
    /// </summary>
    /// <param name="tiffBlock">The TIFF block, in either byte order.</param>
    /// <param name="data">The parsed EXIF data when <see langword="true"/> was returned; otherwise <see langword="null"/>.</param>
    /// <returns>Whether <paramref name="tiffBlock"/> was a parseable TIFF structure.</returns>
    public static bool TryDecode(ReadOnlySpan<byte> tiffBlock, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ExifData? data)
    {
        data = null;

        // Only InvalidDataException is turned into a false result. Any other exception reaches the
        // caller.
        try
        {
            // The header gives the byte order, the first IFD offset and whether the block is BigTIFF.
            if (!TiffDirectory.TryReadHeader(tiffBlock, out bool littleEndian, out long firstOffset, out bool bigTiff))
                return false;

            Dictionary<int, TiffTagEntry> tags = TiffDirectory.Read(tiffBlock, firstOffset, littleEndian, bigTiff);

            // IFD0 holds the top-level Exif tags alongside pointers to the Exif and GPS sub-IFDs.
            string? make = ReadString(tiffBlock, tags, ExifTag.Make);
            string? model = ReadString(tiffBlock, tags, ExifTag.Model);
            string? dateTime = ReadString(tiffBlock, tags, ExifTag.DateTime);
            int? orientation = tags.TryGetValue(ExifTag.Orientation, out var orientationEntry) && TiffDirectory.ReadValues(tiffBlock, orientationEntry, littleEndian) is [long orientationValue, ..] ? (int)orientationValue : null;

            string? dateTimeOriginal = null, lensModel = null;
            ExifRational? exposureTime = null, fNumber = null, focalLength = null;
            int? iso = null;

            if (tags.TryGetValue(ExifTag.ExifIfd, out var exifEntry))
                if (TiffDirectory.ReadValues(tiffBlock, exifEntry, littleEndian) is [long exifOffset, ..])
                {
                    Dictionary<int, TiffTagEntry> exif = TiffDirectory.Read(tiffBlock, exifOffset, littleEndian, bigTiff);

                    dateTimeOriginal = ReadString(tiffBlock, exif, ExifTag.DateTimeOriginal);
                    exposureTime = ReadRational(tiffBlock, exif, ExifTag.ExposureTime, littleEndian);
                    fNumber = ReadRational(tiffBlock, exif, ExifTag.FNumber, littleEndian);
                    if (exif.TryGetValue(ExifTag.ISOSpeedRatings, out var isoEntry))
                        iso = TiffDirectory.ReadValues(tiffBlock, isoEntry, littleEndian) is [long isoValue, ..] ? (int)isoValue : null;
                    focalLength = ReadRational(tiffBlock, exif, ExifTag.FocalLength, littleEndian);
                    lensModel = ReadString(tiffBlock, exif, ExifTag.LensModel);
                }

            ExifGpsCoordinate? gpsLatitude = null, gpsLongitude = null;

            if (tags.TryGetValue(ExifTag.GpsIfd, out var gpsEntry))
                if (TiffDirectory.ReadValues(tiffBlock, gpsEntry, littleEndian) is [long gpsOffset, ..])
                {
                    Dictionary<int, TiffTagEntry> gps = TiffDirectory.Read(tiffBlock, gpsOffset, littleEndian, bigTiff);

                    gpsLatitude = ReadGpsCoordinate(tiffBlock, gps, (int)ExifTag.GpsLatitudeRef, ExifTag.GpsLatitude, littleEndian);
                    gpsLongitude = ReadGpsCoordinate(tiffBlock, gps, (int)ExifTag.GpsLongitudeRef, ExifTag.GpsLongitude, littleEndian);
                }

            data = new(make, model, lensModel, orientation, dateTime, dateTimeOriginal, exposureTime, fNumber, iso, focalLength, gpsLatitude, gpsLongitude);
            return true;
        }
        catch (InvalidDataException)
        {
            // A malformed TIFF block is treated as "no EXIF", the same outcome a missing block has.
            data = null;
            return false;
        }
    }

    /// <summary>Reads an ASCII tag, without its trailing NULs; <see langword="null"/> when absent or empty.</summary>
    private static string? ReadString(ReadOnlySpan<byte> tiffBlock, Dictionary<int, TiffTagEntry> tags, int tag)
    {
        if (!tags.ContainsKey(tag))
            return null;

        byte[] bytes = TiffDirectory.ReadBytes(tiffBlock, tags, tag);

        // Trailing NULs are trimmed, so a value made only of NULs becomes an empty string rather
        // than null.
        return bytes.Length != 0 ? Encoding.ASCII.GetString(bytes).TrimEnd('\0') : null;
    }

    /// <summary>Reads a single RATIONAL tag; <see langword="null"/> when absent, of another type or out of range.</summary>
    private static ExifRational? ReadRational(ReadOnlySpan<byte> tiffBlock, Dictionary<int, TiffTagEntry> tags, int tag, bool littleEndian)
    {
        // Type 5 is RATIONAL. A tag stored with any other type is treated as absent.
        if (!tags.TryGetValue(tag, out var entry) || entry.Type != 5)
            return null;

        const long rationalSize = 8;

        // A rational never fits inline, so ValueOffset points into the block. For example, in a
        // 100-byte block an offset of 93 needs bytes up to 101, so null is returned instead of
        // reading past the end.
        if (entry.ValueOffset < 0 || entry.ValueOffset + rationalSize > tiffBlock.Length)
            return null;

        uint numerator = TiffDirectory.ReadUInt32(tiffBlock, (int)entry.ValueOffset, littleEndian);
        uint denominator = TiffDirectory.ReadUInt32(tiffBlock, (int)entry.ValueOffset + 4, littleEndian);

        return new ExifRational(numerator, denominator);
    }

    /// <summary>Reads a GPS coordinate from its ref tag and its degree/minute/second triple.</summary>
    private static ExifGpsCoordinate? ReadGpsCoordinate(ReadOnlySpan<byte> tiffBlock, Dictionary<int, TiffTagEntry> tags, int referenceTag, int valueTag, bool littleEndian)
    {
        // At least three values are needed because degrees, minutes and seconds are indexed
        // directly.
        if (!tags.TryGetValue(valueTag, out var entry) || entry.Count < 3)
            return null;

        // When the ref tag is missing, a fallback reference is used so the coordinate is still
        // returned.
        string reference = ReadString(tiffBlock, tags, referenceTag) ?? Resources.Messages.Ex();
        double[] values = TiffDirectory.ReadRationals(tiffBlock, entry, littleEndian);

        return new ExifGpsCoordinate(reference, values[0], values[1], values[2]);
    }

    #endregion
    #region Encode

    /// <summary>
    /// Value holds the little-endian bytes exactly as written. Count is in units of Type, which for
    /// ASCII is bytes including the terminator.
    /// </summary>
    private readonly record struct IfdEntry(ushort Tag, ushort Type, uint Count, byte[] Value)
    {
        public static IfdEntry CreateAscii(int tag, string value)
        {
            // Count covers every byte, including the appended suffix. Values longer than four
            // bytes spill.
            byte[] bytes = Encoding.ASCII.GetBytes(value + Resources.Messages.qf());

            return new((ushort)tag, 2, (uint)bytes.Length, bytes);
        }

        /// <summary>
        /// Bytes are written low byte first to match the II (little-endian) header.
        /// </summary>
        public static IfdEntry CreateShort(int tag, ushort value) => new((ushort)tag, 3, 1, [(byte)value, (byte)(value >> 8)]);

        public static IfdEntry CreateLong(int tag, uint value) => new((ushort)tag, 4, 1, AsBytes(value));

        /// <summary>
        /// A rational takes 8 bytes, so it never fits inline and always goes to the spill blob.
        /// </summary>
        public static IfdEntry CreateRational(int tag, uint numerator, uint denominator) => new((ushort)tag, 5, 1, [.. AsBytes(numerator), .. AsBytes(denominator)]);

        public static IfdEntry CreateRationals(int tag, (uint numerator, uint denominator)[] values)
        {
            byte[] bytes = new byte[values.Length * 8];

            for (int i = 0; i < values.Length; i++)
            {
                AsBytes(values[i].numerator).CopyTo(bytes, i * 8);
                AsBytes(values[i].denominator).CopyTo(bytes, i * 8 + 4);
            }

            return new((ushort)tag, 5, (uint)values.Length, bytes);
        }
    }

    /// <summary>
    /// Serialises <paramref name="data"/> into a standalone little-endian TIFF block — an
    /// <c>II * 42 * 8</c> header, an IFD0, and (only when there is something to carry) an Exif
    /// sub-IFD and a GPS sub-IFD. Nothing else — no thumbnail IFD. Absent optional fields are
    /// omitted outright.
    /// </summary>
    public static byte[] Encode(ExifData data)
    {
        List<IfdEntry> top = []; // Belongs in IFD0
        List<IfdEntry> exif = []; // Belongs in the Exif sub-IFD
        List<IfdEntry> gps = []; // Belongs in the GPS sub-IFD

        #region IFD0

        if (data.Make is { } make)
            top.Add(IfdEntry.CreateAscii((int)ExifTag.Make, make));
        if (data.Model is { } model)
            top.Add(IfdEntry.CreateAscii((int)ExifTag.Model, model));
        if (data.Orientation is { } orientation)
            top.Add(IfdEntry.CreateShort((int)ExifTag.Orientation, (ushort)orientation));
        if (data.DateTime is { } dateTime)
            top.Add(IfdEntry.CreateAscii((int)ExifTag.DateTime, dateTime));

        #endregion
        #region Exif sub-IFD

        if (data.DateTimeOriginal is { } dateTimeOriginal)
            exif.Add(IfdEntry.CreateAscii((int)ExifTag.DateTimeOriginal, dateTimeOriginal));
        if (data.ExposureTime is { } exposureTime)
            exif.Add(IfdEntry.CreateRational((int)ExifTag.ExposureTime, exposureTime.Numerator, exposureTime.Denominator));
        if (data.FNumber is { } fNumber)
            exif.Add(IfdEntry.CreateRational((int)ExifTag.FNumber, fNumber.Numerator, fNumber.Denominator));
        if (data.Iso is { } iso)
            exif.Add(IfdEntry.CreateShort((int)ExifTag.ISOSpeedRatings, (ushort)iso));
        if (data.FocalLength is { } focalLength)
            exif.Add(IfdEntry.CreateRational((int)ExifTag.FocalLength, focalLength.Numerator, focalLength.Denominator));
        if (data.LensModel is { } lensModel)
            exif.Add(IfdEntry.CreateAscii((int)ExifTag.LensModel, lensModel));

        #endregion
        #region GPS sub-IFD

        if (data.GpsLatitude is { } gpsLatitude)
        {
            gps.Add(IfdEntry.CreateAscii((int)ExifTag.GpsLatitudeRef, gpsLatitude.Reference));
            gps.Add(IfdEntry.CreateRationals((int)ExifTag.GpsLatitude, DegreeMinuteSecond(gpsLatitude.Degrees, gpsLatitude.Minutes, gpsLatitude.Seconds)));
        }
        if (data.GpsLongitude is { } gpsLongitude)
        {
            gps.Add(IfdEntry.CreateAscii((int)ExifTag.GpsLongitudeRef, gpsLongitude.Reference));
            gps.Add(IfdEntry.CreateRationals((int)ExifTag.GpsLongitude, DegreeMinuteSecond(gpsLongitude.Degrees, gpsLongitude.Minutes, gpsLongitude.Seconds)));
        }

        #endregion

        // Each sub-IFD is only linked when it has entries to hold.
        bool hasExif = exif.Count > 0, hasGps = gps.Count > 0;

        if (hasExif)
            top.Add(IfdEntry.CreateLong((int)ExifTag.ExifIfd, 0));
        if (hasGps)
            top.Add(IfdEntry.CreateLong((int)ExifTag.GpsIfd, 0));

        // TIFF directories must list their entries in ascending tag order. PatchPointer looks
        // entries up by tag, so sorting first does not disturb it.
        top.Sort((a, b) => a.Tag.CompareTo(b.Tag));
        exif.Sort((a, b) => a.Tag.CompareTo(b.Tag));
        gps.Sort((a, b) => a.Tag.CompareTo(b.Tag));

        // Layout: header, then IFD0, then Exif sub-IFD, then GPS sub-IFD, then the spill blob.
        // Each directory is its entry count (2), twelve bytes per entry, and a four-byte
        // next-IFD slot.
        const uint headerSize = 8;
        uint ifd0Size = DirectorySize(top.Count);
        // For example, an IFD0 with 5 entries takes 66 bytes, so the Exif sub-IFD starts at 8 + 66
        // = 74.
        uint exifIfdOffset = headerSize + ifd0Size;
        uint exifIfdSize = (uint)(hasExif ? DirectorySize(exif.Count) : 0);
        uint gpsIfdOffset = exifIfdOffset + exifIfdSize;
        uint gpsIfdSize = (uint)(hasGps ? DirectorySize(gps.Count) : 0);
        // This is where the directories end and where the spill blob starts. The spill blob itself
        // is not counted here.
        uint tiffBlockSize = gpsIfdOffset + gpsIfdSize;

        if (hasExif)
            PatchPointer(top, (int)ExifTag.ExifIfd, exifIfdOffset);
        if (hasGps)
            PatchPointer(top, (int)ExifTag.GpsIfd, gpsIfdOffset);

        List<byte> block = new(64);
        block.Add((byte)'I');
        block.Add((byte)'I');
        AddUInt16(block, 42);
        // The first IFD offset is the header size because IFD0 follows the header directly.
        AddUInt32(block, headerSize);

        List<byte> spillBlob = [];

        // The directories must be written in the same order their offsets were computed above.
        // Otherwise the patched pointers and spill offsets would point at the wrong bytes.
        AddDirectory(block, top, tiffBlockSize, spillBlob);
        if (hasExif)
            AddDirectory(block, exif, tiffBlockSize, spillBlob);
        if (hasGps)
            AddDirectory(block, gps, tiffBlockSize, spillBlob);

        block.AddRange(spillBlob);

        return [.. block];
    }

    /// <summary>
    /// Converts a degrees/minutes/seconds triple into the rational-triple layout GPS coordinates
    /// store, the hemisphere being carried by the ref tag.
    /// </summary>
    private static (uint numerator, uint denominator)[] DegreeMinuteSecond(double degrees, double minutes, double seconds)
        => [ToRational(degrees), ToRational(minutes), ToRational(seconds)];

    /// <summary>
    /// Converts one component to its rational form in thousandths.
    /// </summary>
    private static (uint numerator, uint denominator) ToRational(double component) => ((uint)Math.Round(component * 1000, MidpointRounding.AwayFromZero), 1000);

    /// <summary>
    /// For example, 3 entries give 2 + 3 * 12 + 4 = 42 bytes.
    /// </summary>
    private static uint DirectorySize(int entryCount) => (uint)(2 + entryCount * 12 + 4);

    private static void PatchPointer(List<IfdEntry> top, int tag, uint offset)
    {
        for (int i = 0; i < top.Count; i++)
            if (top[i].Tag == tag)
            {
                IfdEntry pointer = top[i];
                // List indexing returns a copy of the struct, so the updated entry has to be
                // stored back.
                pointer = pointer with { Value = AsBytes(offset) };
                top[i] = pointer;
                return;
            }
    }

    /// <summary>
    /// Lays out one IFD as a twelve-byte entry per tag — the value inline when it fits in four
    /// bytes, otherwise an offset into the spill blob, which receives the value — followed by
    /// the four-byte next-IFD slot.
    /// </summary>
    private static void AddDirectory(List<byte> block, List<IfdEntry> tags, uint tiffBlockSize, List<byte> spillBlob)
    {
        AddUInt16(block, (ushort)tags.Count);

        foreach (IfdEntry tag in tags)
        {
            AddUInt16(block, tag.Tag);
            AddUInt16(block, tag.Type);
            AddUInt32(block, tag.Count);

            if (tag.Value.Length <= 4)
            {
                // Inline values are left-justified in the four-byte slot.
                block.AddRange(tag.Value);

                // Pad the inline slot out to its full four bytes.
                for (int i = tag.Value.Length; i < 4; i++)
                    block.Add(0);
            }
            else
            {
                // Offsets are absolute from the start of the block. The spill blob begins right
                // after the last directory, at tiffBlockSize, and spilled values sit in the order
                // the directories are written.
                uint offset = tiffBlockSize + (uint)spillBlob.Count;

                AddUInt32(block, offset);

                spillBlob.AddRange(tag.Value);
                // TIFF requires value offsets to fall on a word boundary, so an odd-length spilled
                // value gets one zero byte of padding. For example, a 5-byte value takes 6 bytes
                // and the next value still starts at an even offset.
                if ((tag.Value.Length & 1) != 0)
                    spillBlob.Add(0);
            }
        }

        // No further IFD follows.
        AddUInt32(block, 0);
    }

    private static void AddUInt16(List<byte> block, ushort value)
    {
        block.Add((byte)(value & 0xFF));
        block.Add((byte)((value >> 8) & 0xFF));
    }

    private static void AddUInt32(List<byte> block, uint value)
    {
        block.Add((byte)(value & 0xFF));
        block.Add((byte)((value >> 8) & 0xFF));
        block.Add((byte)((value >> 16) & 0xFF));
        block.Add((byte)((value >> 24) & 0xFF));
    }

    private static byte[] AsBytes(uint value) => [(byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24)];

    #endregion
}

/// <summary>
/// A rational number — a numerator and a denominator, as TIFF/EXIF stores it.
/// </summary>
public readonly record struct ExifRational(uint Numerator, uint Denominator)
{
    /// <summary>
    /// A zero denominator yields 0 rather than infinity or NaN.
    /// </summary>
    public double Value => Denominator == 0 ? 0 : (double)Numerator / Denominator;
}

/// <summary>A geographic coordinate — a hemisphere reference and a degree/minute/second triple.</summary>
public readonly record struct ExifGpsCoordinate(string Reference, double Degrees, double Minutes, double Seconds)
{
    /// <summary>The coordinate as decimal degrees, negative for the southern and western
    /// hemispheres.</summary>
    public double DecimalDegrees
    {
        get
        {
            double value = Degrees + Minutes / 60 + Seconds / 3600;

            // Only an exact "S" or "W" negates the value, and any other reference stays positive.
            // For example, 33° 51' 54" S gives -(33 + 0.85 + 0.015) = -33.865.
            return Reference is "S" or "W" ? -value : value;
        }
    }
}
