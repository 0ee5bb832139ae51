using System;
using System.Collections.Generic;

namespace AlnoTo.Imaging;

/// <summary>
/// Kodiert und dekodiert IPTC-IIM-Datensaetze (Datensatz 2) fuer Titel, Beschreibung, Ersteller, Rechte und Schlagwoerter.
/// </summary>
/// <remarks>
/// <para>
/// Im JPEG liegt IIM unter <c>APP13</c> innerhalb der <c>Photoshop 3.0</c>-Resource-Bloecke als Resource 1028 (Hex 0404).
/// Ein Datensatz besteht aus dem Markierungsbyte <c>0x1C</c>, der Record-Nummer, der Dataset-Nummer, einer zweibytigen
/// Groesse (Standardlaengenform) und der UTF-8-kodierten Nutzlast. Ein Resource-Block besteht aus der Kennung <c>8BIM</c>,
/// der zweibytigen Resource-ID, einem auf gerade Laenge aufgefuellten Pascal-Titel, der vierbytigen Groesse, den Daten und
/// einem abschliessenden Null-Auffuellbyte bei ungerader Groesse.
/// </para>
/// <para>
/// Nur die Datensaetze <c>2:5</c> Titel, <c>2:120</c> Beschreibung, <c>2:80</c> Ersteller, <c>2:116</c> Rechte und
/// <c>2:25</c> Schlagwort werden ausgewertet. Unbekannte Datensaetze werden beim Dekodieren uebersprungen.
/// </para>
/// </remarks>
public static class IptcCodec
{
    /// <summary>
    /// Der <c>Photoshop 3.0</c>-Kennsatz am Anfang eines JPEG-<c>APP13</c>-Datenfelds. 14 Bytes einschliesslich Abschlussnull-Byte.
    /// </summary>
    public static readonly byte[] PhotoshopSignatureBytes = "Photoshop 3.0\0"u8.ToArray();

    private const byte TagMarker = 0x1C;
    private const byte ApplicationRecord = 0x02;
    private const byte DatasetTitle = 0x05;      // 2:5
    private const byte DatasetKeywords = 0x19;   // 2:25, mehrfach zugelassen
    private const byte DatasetCreator = 0x50;    // 2:80
    private const byte DatasetRights = 0x74;     // 2:116
    private const byte DatasetDescription = 0x78; // 2:120
    private const int ImageResourceIptc = 0x0404;

    /// <summary>
    /// Dekodiert die IIM-Datensaetze; nur die bekannten Felder. Ungueltige Laengen-Byteketten brechen die Dekodierung
    /// am betreffenden Punkt ab und liefern die bis dahin ausgewerteten Felder.
    /// </summary>
    public static IptcData Decode(ReadOnlySpan<byte> iim)
    {
        string? title = null;
        string? description = null;
        string? creator = null;
        string? rights = null;
        // Stays null unless a keyword dataset appears. An empty keyword list therefore encodes to
        // nothing and decodes back as null.
        List<string>? keywords = null;

        int offset = 0;
        // Each dataset needs five header bytes: marker, record, dataset number and a two-byte
        // length.
        while (offset + 5 <= iim.Length)
        {
            // Anything other than the 0x1C marker ends decoding, and the fields read so far are
            // returned.
            if (iim[offset] != TagMarker)
            {
                break;
            }

            byte record = iim[offset + 1];
            byte dataset = iim[offset + 2];
            int length = (iim[offset + 3] << 8) | iim[offset + 4];
            // A set top bit marks the extended length form, which is not read here, so decoding
            // stops.
            if ((length & 0x8000) != 0)
            {
                break;
            }

            int valueStart = offset + 5;
            if (valueStart + length > iim.Length)
            {
                break;
            }

            string value = System.Text.Encoding.UTF8.GetString(iim.Slice(valueStart, length));
            if (record == ApplicationRecord)
            {
                switch (dataset)
                {
                    // Single-valued fields keep their last occurrence; keywords collect every
                    // occurrence in stream order.
                    case DatasetTitle:
                        title = value;
                        break;
                    case DatasetDescription:
                        description = value;
                        break;
                    case DatasetCreator:
                        creator = value;
                        break;
                    case DatasetRights:
                        rights = value;
                        break;
                    case DatasetKeywords:
                        (keywords ??= []).Add(value);
                        break;
                }
            }

            // Datasets of other records or with unknown numbers are skipped by their declared
            // length.
            offset = valueStart + length;
        }

        return new IptcData(title, description, creator, rights, keywords);
    }

    /// <summary>
    /// Kodiert die gesetzten Felder als IIM im Muster 2:5, 2:25 (je Schlagwort), 2:80, 2:116, 2:120.
    /// </summary>
    /// <exception cref="ArgumentException">Ein Text ist laenger als die Standardlaengenform zulaesst (32.767 Bytes).</exception>
    public static byte[] Encode(IptcData data)
    {
        var output = new List<byte>();

        string? title = data.Title;
        // Only null omits a field. An empty string is written as a zero-length dataset and decodes
        // back as an empty string.
        if (title is not null)
        {
            AppendDataset(output, DatasetTitle, title);
        }

        IReadOnlyList<string>? keywords = data.Keywords;
        if (keywords is not null)
        {
            foreach (string keyword in keywords)
            {
                AppendDataset(output, DatasetKeywords, keyword);
            }
        }

        string? creator = data.Creator;
        if (creator is not null)
        {
            AppendDataset(output, DatasetCreator, creator);
        }

        string? rights = data.Rights;
        if (rights is not null)
        {
            AppendDataset(output, DatasetRights, rights);
        }

        string? description = data.Description;
        if (description is not null)
        {
            AppendDataset(output, DatasetDescription, description);
        }

        return output.ToArray();
    }

    private static void AppendDataset(List<byte> output, byte dataset, string value)
    {
        byte[] payload = System.Text.Encoding.UTF8.GetBytes(value);
        // 0x7FFF is the largest length with bit 15 clear. With that bit set, the two bytes would
        // mark the extended length form, at which Decode stops.
        if (payload.Length > 0x7FFF)
        {
            throw new ArgumentException(
                "Ein IPTC-Feld darf hoechstens 32767 Bytes lang sein (Standard-Laengenform).", nameof(value));
        }

        output.Add(TagMarker);
        output.Add(ApplicationRecord);
        output.Add(dataset);
        // The length is written big-endian.
        output.Add((byte)(payload.Length >> 8 & 0xFF));
        output.Add((byte)(payload.Length & 0xFF));
        output.AddRange(payload);
    }

    /// <summary>
    /// Verpackt den uebergebenen IIM-Kanal hinter dem <c>Photoshop 3.0</c>-Kennsatz als eine <c>8BIM</c>-Resource mit Kennung 1028.
    /// </summary>
    public static byte[] WrapAsPhotoshopResource(ReadOnlySpan<byte> iim)
    {
        var output = new List<byte>();
        // Starting with the signature makes the output a complete APP13 payload in the form
        // FindIptcResource reads.
        output.AddRange(PhotoshopSignatureBytes);

        // Marke des Resource-Blocks.
        output.AddRange("8BIM"u8.ToArray());
        output.Add(ImageResourceIptc >> 8);
        output.Add(ImageResourceIptc & 0xFF);

        // Leerer Pascal-Titel: Laengenbyte 0 und ein Auffuellbyte auf gerade Laenge.
        output.Add(0);
        output.Add(0);

        // Vierbytige Resource-Groesse.
        int size = iim.Length;
        output.Add((byte)(size >> 24 & 0xFF));
        output.Add((byte)(size >> 16 & 0xFF));
        output.Add((byte)(size >> 8 & 0xFF));
        output.Add((byte)(size & 0xFF));
        output.AddRange(iim.ToArray());
        // An odd size gets one padding byte so a following block starts at an even offset. The
        // size field still states the unpadded length.
        if ((size & 1) != 0)
        {
            // Abschliessendes Auffuellbyte.
            output.Add(0);
        }

        return output.ToArray();
    }

    /// <summary>
    /// Sucht nach einer IPTC-Resource (Kennung 1028) in einem <c>Photoshop 3.0</c>-Abschnitt eines JPEG-<c>APP13</c>-Datenfelds.
    /// </summary>
    public static byte[]? FindIptcResource(ReadOnlySpan<byte> photoshopPayload)
    {
        if (photoshopPayload.Length < PhotoshopSignatureBytes.Length ||
            !photoshopPayload.Slice(0, PhotoshopSignatureBytes.Length).SequenceEqual(PhotoshopSignatureBytes))
        {
            return null;
        }

        int offset = PhotoshopSignatureBytes.Length;
        while (offset + 4 <= photoshopPayload.Length)
        {
            // Marke des Resource-Blocks pruefen.
            if (photoshopPayload[offset] != (byte)'8'
                || photoshopPayload[offset + 1] != (byte)'B'
                || photoshopPayload[offset + 2] != (byte)'I'
                || photoshopPayload[offset + 3] != (byte)'M')
            {
                break;
            }

            offset += 4;
            if (offset + 2 > photoshopPayload.Length)
            {
                break;
            }

            int tagId = photoshopPayload[offset] << 8 | photoshopPayload[offset + 1];
            offset += 2;
            if (offset >= photoshopPayload.Length)
            {
                break;
            }

            // Pascal-Titel, anschliessend bei ungerader Gesamtbreite (Laengenbyte und Titel) ein Auffuellbyte.
            byte nameLength = photoshopPayload[offset];
            // The title field (length byte plus text) is padded to an even width. Example: length
            // 0 takes 2 bytes with padding, and length 3 takes 4 bytes without.
            offset += 1 + nameLength;
            offset += (1 + nameLength) % 2 != 0 ? 1 : 0;

            if (offset + 4 > photoshopPayload.Length)
            {
                break;
            }

            int size = photoshopPayload[offset] << 24
                     | photoshopPayload[offset + 1] << 16
                     | photoshopPayload[offset + 2] << 8
                     | photoshopPayload[offset + 3];
            offset += 4;
            // A size whose top byte is 0x80 or above shifts into a negative int and is rejected
            // here together with the bounds check.
            if (size < 0 || size > photoshopPayload.Length - offset)
            {
                break;
            }

            ReadOnlySpan<byte> data = photoshopPayload.Slice(offset, size);
            offset += size;
            if ((size & 1) != 0)
            {
                offset += 1; // Auffuellbyte
            }

            // Only the first resource with ID 1028 is returned. Other resources are skipped, and a
            // malformed block ends the search with null.
            if (tagId == ImageResourceIptc)
            {
                return data.ToArray();
            }
        }

        return null;
    }
}

/// <summary>
/// IPTC-Metadaten eines Bildes: Titel, Beschreibung, Ersteller, Rechte und Schlagwoerter.
/// </summary>
public sealed record IptcData(
    string? Title = null,
    string? Description = null,
    string? Creator = null,
    string? Rights = null,
    IReadOnlyList<string>? Keywords = null);
