/*
 * Parses a DNS message from bytes into a header, questions and three record sections, and throws
 * InvalidDataException on anything malformed. Read checks the size and the header counts, then
 * passes one position through ReadQuestion and ReadRecord in section order. Each of those starts
 * with ReadName and then reads fixed big-endian fields. ReadRecord hands the record body to a
 * type-specific parser, which must consume exactly RDLENGTH bytes. ReadNameLabels follows
 * compression pointers into earlier parts of the same buffer, so every name is read against the
 * whole message, not just the current record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Wellavik.PDFTools.Mdns;

/// <summary>
/// Liest eine rohe DNS-Nachricht — das Gegenstueck zu <see cref="DnsMessageWriter"/>.
///
/// <para>Weil fremde Nachrichten anders kodiert sein koennen, als der eigene Schreiber es tut,
/// bekommt der Leser Absicherungen:</para>
///
/// <list type="number">
/// <item><description>
/// <b>Vorwaertsverweise sind verboten</b>, obwohl RFC 1035 §4.1.4 sie duldet. Ein Zeiger darf
/// nur auf einen <em>frueheren</em> Versatz zeigen. Damit ist jede Zeigerschleife ausgeschlossen,
/// weil der Versatz nach jedem Schritt strikt sinken muss.
/// </description></item>
/// <item><description>
/// <b>Harte Obergrenzen</b> fuer Nachrichtengroesse, Datensaetze je Sektion, Bezeichner je Name,
/// verkettete Kompressionszeiger und TXT-Eintraege.
/// </description></item>
/// <item><description>
/// Die RDLENGTH jedes Datensatzes wird gegen das Nachrichtenende und gegen den gelesenen Inhalt
/// geprueft.
/// </description></item>
/// </list>
/// </summary>
public static class DnsMessageReader
{
    /// <summary>
    /// Laengste von uns gelesene Nachricht.
    /// </summary>
    public const int MaxMessageBytes = 9000;

    /// <summary>
    /// Gemeinsame Grenze je Sektion (Frage, Antwort, Stammdaten, Zusatzdaten).
    /// </summary>
    public const int MaxRecordCount = 256;

    /// <summary>Groesste Zahl von Bezeichnern, die fuer einen einzelnen Namen gelesen werden.</summary>
    public const int MaxNameLabels = 128;

    /// <summary>Groesste Kettenlaenge von Kompressionszeigern, denen gefolgt wird.</summary>
    public const int MaxPointerHops = 64;

    /// <summary>Groesste Zahl von Eintraegen eines TXT-Datensatzes.</summary>
    public const int MaxTxtEntries = 256;

    private const int HeaderLength = 12;

    /// <summary>
    /// Liest eine vollstaendige DNS-Nachricht.
    /// </summary>
    /// <exception cref="InvalidDataException">
    /// Die Nachricht ist verkuerzt, hat einen fehlerhaften Namen, einen zu langen Wert oder
    /// verletzt eine Obergrenze.
    /// </exception>
    public static DnsMessage Read(ReadOnlyMemory<byte> data)
    {
        // The size check comes first, so oversized input is rejected before any parsing. The
        // header check guarantees that the six ReadUInt16 calls at offsets 0 to 10 stay in range.
        if (data.Length > MaxMessageBytes)
            throw new InvalidDataException($"Die DNS-Nachricht ist groesser als {MaxMessageBytes} Byte.");
        if (data.Length < HeaderLength)
            throw new InvalidDataException("Die DNS-Nachricht ist kuerzer als der 12 Byte lange Kopf.");

        var span = data.Span;
        ushort id = ReadUInt16(span, 0);
        ushort flags = ReadUInt16(span, 2);
        ushort questionCount = ReadUInt16(span, 4);
        ushort answerCount = ReadUInt16(span, 6);
        ushort authorityCount = ReadUInt16(span, 8);
        ushort additionalCount = ReadUInt16(span, 10);

        // Counts are validated before any list is allocated. A header claiming 65535 answers
        // therefore cannot make the capacity arguments below reserve large lists. A count within
        // the limit still fails later if the data runs out.
        if (questionCount > MaxRecordCount || answerCount > MaxRecordCount
            || authorityCount > MaxRecordCount || additionalCount > MaxRecordCount)
        {
            throw new InvalidDataException(
                "Die DNS-Nachricht meldet mehr Eintraege in einer Sektion, als dieser Leser zulaesst.");
        }

        // The flags are laid out high bit first: QR (0x8000), four opcode bits at 11–14, AA, TC,
        // RD, RA, then the response code in the low four bits. Bits 0x0070 are not carried into
        // the header. Example: 0x8400 gives a response with opcode (0x8400 >> 11) & 0xF = 0, AA
        // set and response code 0.
        var header = new DnsMessageHeader(
            id,
            (flags & 0x8000) != 0,
            (byte)((flags >> 11) & 0x0f),
            (flags & 0x0400) != 0,
            (flags & 0x0200) != 0,
            (flags & 0x0100) != 0,
            (flags & 0x0080) != 0,
            (byte)(flags & 0x0f));

        // pos is passed by reference through every reader, so the sections must be read in wire
        // order. Each call leaves pos just past the bytes it consumed.
        int pos = HeaderLength;
        List<DnsQuestion> questions = new List<DnsQuestion>(questionCount);
        for (int index = 0; index < questionCount; index++)
            questions.Add(ReadQuestion(data, ref pos));

        List<DnsResourceRecord> answers = new List<DnsResourceRecord>(answerCount);
        for (int index = 0; index < answerCount; index++)
            answers.Add(ReadRecord(data, ref pos));

        List<DnsResourceRecord> authority = new List<DnsResourceRecord>(authorityCount);
        for (int index = 0; index < authorityCount; index++)
            authority.Add(ReadRecord(data, ref pos));

        List<DnsResourceRecord> additional = new List<DnsResourceRecord>(additionalCount);
        for (int index = 0; index < additionalCount; index++)
            additional.Add(ReadRecord(data, ref pos));

        return new DnsMessage(header, questions, answers, authority, additional);
    }

    /// <summary>
    /// A question is a name, a type and a class. The top class bit is the mDNS unicast-response
    /// flag and is split off, leaving a 15-bit class value. ReadUInt16 throws if the message ends
    /// inside either field.
    /// </summary>
    private static DnsQuestion ReadQuestion(ReadOnlyMemory<byte> data, ref int pos)
    {
        DnsName name = ReadName(data, ref pos);
        var span = data.Span;
        ushort type = ReadUInt16(span, pos);
        pos += 2;
        ushort classField = ReadUInt16(span, pos);
        pos += 2;
        bool unicast = (classField & 0x8000) != 0;
        var classValue = (DnsRecordClass)(ushort)(classField & 0x7fff);
        return new DnsQuestion(name, (DnsRecordType)type, classValue, unicast);
    }

    private static DnsResourceRecord ReadRecord(ReadOnlyMemory<byte> data, ref int pos)
    {
        DnsName name = ReadName(data, ref pos);
        var span = data.Span;
        ushort typeValue = ReadUInt16(span, pos);
        pos += 2;
        ushort classField = ReadUInt16(span, pos);
        pos += 2;
        uint ttl = ReadUInt32(span, pos);
        pos += 4;
        ushort rdLength = ReadUInt16(span, pos);
        pos += 2;

        // The RDLENGTH bound is checked before any body parser runs. pos is at most 9000 and
        // rdLength at most 65535, so the sum cannot overflow.
        if (pos + rdLength > data.Length)
            throw new InvalidDataException("Die RDLENGTH eines Datensatzes reicht ueber das Ende der Nachricht hinaus.");

        bool cacheFlush = (classField & 0x8000) != 0;
        var recordClass = (DnsRecordClass)(ushort)(classField & 0x7fff);
        DnsRecordType type = (DnsRecordType)typeValue;
        int rdataStart = pos;
        int rdataEnd = pos + rdLength;

        // Each typed parser gets the body bounds [rdataStart, rdataEnd) and enforces its own
        // length. Unknown types are kept uninterpreted as a slice of the input.
        DnsRecordData rdata = type switch
        {
            DnsRecordType.PTR => ReadPtr(data, rdataStart, rdataEnd),
            DnsRecordType.SRV => ReadSrv(data, rdataStart, rdataEnd),
            DnsRecordType.TXT => ReadTxt(span, rdataStart, rdataEnd),
            DnsRecordType.A => ReadA(span, rdataStart, rdataEnd),
            DnsRecordType.AAAA => ReadAaaa(span, rdataStart, rdataEnd),
            _ => new DnsRawData(type, data.Slice(rdataStart, rdLength))
        };

        // Setting pos from rdataEnd is what moves past a raw body. Typed parsers read with their
        // own local positions, so this line also keeps the next record aligned after them.
        pos = rdataEnd;
        return new DnsResourceRecord(name, recordClass, cacheFlush, ttl, rdata);
    }

    /// <summary>
    /// The target is read against the whole message because it may be compressed. Unless the name
    /// ends exactly at the declared end, the record is rejected.
    /// </summary>
    private static DnsPtrData ReadPtr(ReadOnlyMemory<byte> data, int start, int end)
    {
        int pos = start;
        DnsName target = ReadName(data, ref pos);
        if (pos != end)
            throw new InvalidDataException("Die RDLENGTH eines PTR-Datensatzes passt nicht zum gelesenen Ziel.");
        return new DnsPtrData(target);
    }

    private static DnsSrvData ReadSrv(ReadOnlyMemory<byte> data, int start, int end)
    {
        // Priority, weight and port take six bytes; without this check they could be read from the
        // following record. Example: RDLENGTH 8 with a root target (one 0x00 byte) gives 6 + 1 = 7
        // ≠ 8, so the end check throws.
        if (start + 6 > end)
            throw new InvalidDataException("Ein SRV-Datensatz ist kuerzer als die sechs vorgeschriebenen Kopf-Bytes.");

        var span = data.Span;
        ushort priority = ReadUInt16(span, start);
        ushort weight = ReadUInt16(span, start + 2);
        ushort port = ReadUInt16(span, start + 4);

        int pos = start + 6;
        DnsName target = ReadName(data, ref pos);
        if (pos != end)
            throw new InvalidDataException("Die RDLENGTH eines SRV-Datensatzes passt nicht zum gelesenen Ziel.");
        return new DnsSrvData(priority, weight, port, target);
    }

    /// <summary>
    /// The body is a sequence of length-prefixed strings, read until end. An empty body yields no
    /// entries, and a zero length byte yields an empty entry. Example: 03 'a' 'b' 'c' 00 with
    /// RDLENGTH 5 gives "abc" and "".
    /// </summary>
    private static DnsTxtData ReadTxt(ReadOnlySpan<byte> span, int start, int end)
    {
        List<string> entries = new List<string>();
        int pos = start;
        while (pos < end)
        {
            if (entries.Count >= MaxTxtEntries)
                throw new InvalidDataException("Ein TXT-Datensatz enthaelt mehr Eintraege, als dieser Leser zulaesst.");
            byte length = span[pos];
            pos++;
            // The bound is end rather than the message length, so an entry cannot spill into the
            // next record.
            if (pos + length > end)
                throw new InvalidDataException("Ein TXT-Eintrag reicht ueber die RDLENGTH hinaus.");
            entries.Add(Encoding.Latin1.GetString(span.Slice(pos, length)));
            pos += length;
        }

        return new DnsTxtData(entries);
    }

    /// <summary>
    /// IPAddress treats a 4-byte array as IPv4 and a 16-byte array as IPv6, so the exact length
    /// check also fixes the address family.
    /// </summary>
    private static DnsAData ReadA(ReadOnlySpan<byte> span, int start, int end)
    {
        if (end - start != 4)
            throw new InvalidDataException("Ein A-Datensatz muss genau vier Byte lang sein.");
        return new DnsAData(new IPAddress(span.Slice(start, 4).ToArray()));
    }

    private static DnsAaaaData ReadAaaa(ReadOnlySpan<byte> span, int start, int end)
    {
        if (end - start != 16)
            throw new InvalidDataException("Ein AAAA-Datensatz muss genau sechzehn Byte lang sein.");
        return new DnsAaaaData(new IPAddress(span.Slice(start, 16).ToArray()));
    }

    /// <summary>
    /// Reading works on a copy, so the caller's pos only moves once the whole name has been read.
    /// Each name starts with the full hop budget.
    /// </summary>
    private static DnsName ReadName(ReadOnlyMemory<byte> data, ref int pos)
    {
        int localPos = pos;
        IReadOnlyList<string> labels = ReadNameLabels(data, ref localPos, MaxPointerHops);
        pos = localPos;
        return DnsName.FromLabels(labels);
    }

    /// <summary>
    /// Reads labels until a zero byte or a pointer. After a pointer, pos stays just past the two
    /// pointer bytes, while the recursive call reads the referenced labels from its own position.
    /// hopsRemaining limits each name to MaxPointerHops nested pointers.
    /// </summary>
    private static IReadOnlyList<string> ReadNameLabels(ReadOnlyMemory<byte> data, ref int pos, int hopsRemaining)
    {
        var span = data.Span;
        List<string> labels = new List<string>();
        int totalLabels = 0;

        while (true)
        {
            // totalLabels counts the labels read in this call. The check runs before each byte, so
            // 128 labels followed by the terminator pass, while a 129th label throws on the next
            // round.
            if (totalLabels > MaxNameLabels)
                throw new InvalidDataException(
                    "Ein DNS-Name enthaelt mehr Bezeichner, als dieser Leser zulaesst.");

            if (pos >= span.Length)
                throw new InvalidDataException("Ein DNS-Name bricht vor seinem Abschluss ab.");

            byte length = span[pos];

            if ((length & 0xc0) == 0xc0)
            {
                // Kompressionszeiger: 14 Bit Versatz.
                if (pos + 1 >= span.Length)
                    throw new InvalidDataException("Ein Kompressionszeiger ist abgeschnitten.");

                int pointerAt = pos;
                // Example: 0xC0 0x0C gives ((0xC0 & 0x3F) << 8) | 0x0C = 12, the first byte after
                // the header.
                int offset = ((length & 0x3f) << 8) | span[pos + 1];
                pos += 2;

                if (hopsRemaining <= 0)
                    throw new InvalidDataException("Zu viele verkettete Kompressionszeiger in einem DNS-Namen.");

                // Nur Rueckwaertsverweise: Selbstzeiger, Vorwaertsverweise und damit jede
                // Zeigerschleife werden abgewiesen.
                if (offset >= pointerAt)
                    throw new InvalidDataException("Ein Kompressionszeiger zeigt nicht rueckwaerts.");

                int target = offset;
                IReadOnlyList<string> tail = ReadNameLabels(data, ref target, hopsRemaining - 1);
                labels.AddRange(tail);
                // The referenced labels are not counted in totalLabels, so the combined count is
                // checked here.
                if (labels.Count > MaxNameLabels)
                    throw new InvalidDataException(
                        "Ein DNS-Name enthaelt mehr Bezeichner, als dieser Leser zulaesst.");

                // Nach einem Zeiger endet der Name; pos steht hinter den zwei Zeiger-Bytes.
                return labels;
            }

            // Top bits 01 or 10 are rejected. With both bits clear, the length is 0–63, which
            // matches DnsName.MaxLabelLength.
            if ((length & 0xc0) != 0)
                throw new InvalidDataException("Unbekanntes Label-Kennzeichen in einem DNS-Namen.");

            if (length == 0)
            {
                pos++;
                return labels;
            }

            pos++;
            if (pos + length > span.Length)
                throw new InvalidDataException("Ein Bezeichner reicht ueber das Ende der Nachricht hinaus.");
            labels.Add(Encoding.Latin1.GetString(span.Slice(pos, length)));
            pos += length;
            totalLabels++;
        }
    }

    /// <summary>
    /// Big-endian (network order). Example: 0x01 0xBB reads as (1 &lt;&lt; 8) | 187 = 443.
    /// </summary>
    private static ushort ReadUInt16(ReadOnlySpan<byte> span, int pos)
    {
        if (pos + 2 > span.Length)
            throw new InvalidDataException("Die DNS-Nachricht bricht mitten in einem 16-Bit-Feld ab.");
        return (ushort)((span[pos] << 8) | span[pos + 1]);
    }

    private static uint ReadUInt32(ReadOnlySpan<byte> span, int pos)
    {
        if (pos + 4 > span.Length)
            throw new InvalidDataException("Die DNS-Nachricht bricht mitten in einem 32-Bit-Feld ab.");
        return ((uint)span[pos] << 24) | ((uint)span[pos + 1] << 16) | ((uint)span[pos + 2] << 8) | span[pos + 3];
    }
}
