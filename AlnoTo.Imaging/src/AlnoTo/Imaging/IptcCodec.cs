#nullable enable

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace AlnoTo.Imaging;

/// <summary>
/// IPTC-IIM binary codec.
///
/// IPTC-IIM is the de-facto standard for embedded image metadata. This codec
/// handles Record 2 (application) datasets 5 (Title), 25 (Keywords),
/// 80 (Creator), 116 (Copyright) and 120 (Caption/Description), and can wrap /
/// unwrap the IIM bytes inside an Adobe Photoshop (APP13) image resource.
///
/// Wire format:
/// <code>
/// | 0x1C | Record | Dataset | Length (u16 BE) | Value … |
/// </code>
/// Record = u8 (2 for application); dataset = u8.
/// The extended length form (high bit of the length set) is not supported.
/// Values are written and read as UTF-8.
/// </summary>
public static class IptcCodec
{
    /// <summary>Sentinel byte that opens every IPTC record header.</summary>
    private const byte IptcMarker = 0x1C;

    /// <summary>Record number of the application record.</summary>
    private const byte ApplicationRecord = 2;

    /// <summary>Record 2 (application) tag codes for the five handled datasets.</summary>
    private const byte RecordTagTitle = 5;
    private const byte RecordTagDescription = 120;
    private const byte RecordTagKeywords = 25;
    private const byte RecordTagCreator = 80;
    private const byte RecordTagRights = 116;

    /// <summary>
    /// The 14-byte "Photoshop 3.0\0" signature that opens an Adobe APP13
    /// resource block. Used by <see cref="WrapAsPhotoshopResource"/> /
    /// <see cref="FindIptcResource"/>.
    /// </summary>
    public static readonly byte[] PhotoshopSignatureBytes =
        System.Text.Encoding.ASCII.GetBytes("Photoshop 3.0\0");

    /// <summary>
    /// Decodes a buffer of raw IPTC-IIM records into an <see cref="IptcData"/>
    /// record. Unknown record / dataset pairs are silently skipped; parsing
    /// stops at the first malformed or truncated record.
    /// </summary>
    public static IptcData Decode(ReadOnlySpan<byte> iim)
    {
        string? title = null;
        string? description = null;
        string? creator = null;
        string? rights = null;
        List<string>? keywords = null;

        int offset = 0;
        // A record header is five bytes, so a tail shorter than that is ignored.
        while (offset + 5 <= iim.Length)
        {
            // Each record starts with the IptcMarker byte 0x1C; stop otherwise.
            if (iim[offset] != IptcMarker) break;

            byte record = iim[offset + 1];
            byte dataset = iim[offset + 2];

            // Next 2 bytes: tag length. The extended (high-bit-set) form is
            // not supported; stop parsing when it is encountered.
            int length = (iim[offset + 3] << 8) | iim[offset + 4];
            if ((length & 0x8000) != 0) break; // unsupported length scheme

            int valueStart = offset + 5;
            if (valueStart + length > iim.Length) break; // truncated buffer

            // Every record is decoded as UTF-8; invalid byte sequences become U+FFFD rather than
            // throwing.
            string text = System.Text.Encoding.UTF8.GetString(
                iim.Slice(valueStart, length));

            if (record == ApplicationRecord)
            {
                switch (dataset)
                {
                    // A repeated single-value dataset keeps its last occurrence, while keywords
                    // accumulate in stream order.
                    case RecordTagTitle: title = text; break;
                    case RecordTagDescription: description = text; break;
                    case RecordTagCreator: creator = text; break;
                    case RecordTagRights: rights = text; break;
                    // The list is created only on the first keyword, so Keywords stays null, not
                    // empty, when none were present.
                    case RecordTagKeywords: (keywords ??= new()).Add(text); break;
                }
            }

            // Records with other record numbers are still skipped by their length, so parsing
            // continues past them.
            offset = valueStart + length;
        }

        return new IptcData(
            Title: title,
            Description: description,
            Creator: creator,
            Rights: rights,
            Keywords: keywords);
    }

    /// <summary>Encodes an <see cref="IptcData"/> record back into a
    /// concatenated byte buffer of valid IIM records (record 2 / application).</summary>
    public static byte[] Encode(IptcData data)
    {
        var output = new List<byte>();

        // Records are written in ascending dataset number (5, 25, 80, 116, 120). A null field
        // writes nothing; an empty string writes a zero-length record.
        if (data.Title is not null) WriteRecord(output, RecordTagTitle, data.Title);

        if (data.Keywords is not null)
            foreach (var kw in data.Keywords) WriteRecord(output, RecordTagKeywords, kw);

        if (data.Creator is not null) WriteRecord(output, RecordTagCreator, data.Creator);
        if (data.Rights is not null) WriteRecord(output, RecordTagRights, data.Rights);

        if (data.Description is not null)
            WriteRecord(output, RecordTagDescription, data.Description);

        return output.ToArray();
    }

    /// <summary>Writes one IIM record (record 2, given dataset) onto the
    /// output buffer. Length is u16 BE; values longer than <c>0x7FFF</c>
    /// (the high bit is reserved for the extended length form) are rejected
    /// rather than silently truncated.</summary>
    private static void WriteRecord(List<byte> output, byte dataset, string value)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(value);
        // The limit counts UTF-8 bytes, not characters, so 32767 bytes can hold far fewer
        // characters.
        if (bytes.Length > 0x7FFF)
        {
            throw new ArgumentException(
                "IPTC value too long: > 0x7FFF bytes.", nameof(value));
        }

        output.Add(IptcMarker);
        output.Add(ApplicationRecord);
        output.Add(dataset);
        output.Add((byte)((bytes.Length >> 8) & 0xFF));
        output.Add((byte)(bytes.Length & 0xFF));
        output.AddRange(bytes);
    }

    /// <summary>
    /// Wraps an IIM-bytes IPTC payload as an Adobe Photoshop image resource
    /// (APP13 block): the signature "Photoshop 3.0\0" followed by an 8BIM
    /// resource with the IPTC ID (0x0404).
    /// </summary>
    public static byte[] WrapAsPhotoshopResource(ReadOnlySpan<byte> iim)
    {
        var output = new List<byte>();

        // 14-byte Adobe header: "Photoshop 3.0\0"
        output.AddRange(PhotoshopSignatureBytes);

        // 8BIM resource: "8BIM" + resource ID 0x0404 (2 bytes) + empty
        // pascal-string name padded to even (2 bytes) +
        // resource value length u32 BE + resource value bytes + pad to even.
        output.AddRange("8BIM"u8.ToArray());
        output.Add(0x04); output.Add(0x04); // IPTC resource ID (0x0404)
        output.Add(0x00); output.Add(0x00); // pascal-string pad (no name)

        // Example: a 5-byte payload gets length bytes 00 00 00 05 and one pad byte, making 26 + 5
        // + 1 = 32 bytes in total.
        int len = iim.Length;
        output.Add((byte)((len >> 24) & 0xFF));
        output.Add((byte)((len >> 16) & 0xFF));
        output.Add((byte)((len >> 8) & 0xFF));
        output.Add((byte)(len & 0xFF));

        output.AddRange(iim.ToArray());

        // Pad to even (8BIM framing pads to 2-byte alignment).
        if ((len & 1) != 0) output.Add(0);

        return output.ToArray();
    }

    /// <summary>
    /// Walks an Adobe APP13 payload and pulls out the IIM bytes from
    /// the IPTC resource (ID 0x0404). Returns <c>null</c> if no IPTC resource
    /// is present.
    /// </summary>
    public static byte[]? FindIptcResource(ReadOnlySpan<byte> photoshopPayload)
    {
        if (photoshopPayload.Length < PhotoshopSignatureBytes.Length) return null;
        // Without the exact 14-byte signature, nothing after it is inspected.
        if (!photoshopPayload.Slice(0, PhotoshopSignatureBytes.Length)
                .SequenceEqual(PhotoshopSignatureBytes)) return null;

        int offset = PhotoshopSignatureBytes.Length;
        while (offset + 4 <= photoshopPayload.Length)
        {
            // Each 8BIM resource begins with "8BIM" then resource-id (2 B BE),
            // pascal-string name (1-byte count + bytes, padded to even), then
            // resource-data length (4 B BE) and resource-data bytes.
            if (photoshopPayload[offset] != '8' ||
                photoshopPayload[offset + 1] != 'B' ||
                photoshopPayload[offset + 2] != 'I' ||
                photoshopPayload[offset + 3] != 'M') break;
            offset += 4;

            if (offset + 2 > photoshopPayload.Length) break;
            int resource = (photoshopPayload[offset] << 8) | photoshopPayload[offset + 1];
            offset += 2;

            // pascal-string: 1-byte count + bytes + optional pad to even
            if (offset >= photoshopPayload.Length) break;
            byte pascalLen = photoshopPayload[offset];
            offset += 1 + pascalLen;
            // The count byte plus the name is padded to an even size: an empty name takes 2 bytes,
            // a 3-byte name takes 4.
            offset += ((1 + pascalLen) % 2 != 0) ? 1 : 0;

            if (offset + 4 > photoshopPayload.Length) break;
            // A length with the top bit set becomes negative as an int and is rejected below.
            int dataLength = (photoshopPayload[offset] << 24) |
                             (photoshopPayload[offset + 1] << 16) |
                             (photoshopPayload[offset + 2] << 8) |
                             photoshopPayload[offset + 3];
            offset += 4;

            if (dataLength < 0 || dataLength > photoshopPayload.Length - offset)
                break;

            var data = photoshopPayload.Slice(offset, dataLength);
            offset += dataLength;
            // The pad can step past the end of the buffer; the loop condition then ends the walk.
            if ((dataLength & 1) != 0) offset += 1; // pad to even

            // The first IPTC resource wins; other resources are skipped by their length.
            if (resource == 0x0404) return data.ToArray(); // IPTC ID
        }

        return null;
    }
}

/// <summary>
/// Decoded IPTC-IIM record value (Record 2 / application layer). Each field
/// is set only if the corresponding dataset was present in the source.
/// </summary>
public sealed record IptcData(
    string? Title = null,
    string? Description = null,
    string? Creator = null,
    string? Rights = null,
    IReadOnlyList<string>? Keywords = null);
