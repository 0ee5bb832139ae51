/*
 * Serialises a DnsMessage into bytes in wire order: header, questions, answers, authority,
 * additional. One compression table is shared across all sections. It maps lower-cased label
 * suffixes to their offsets from the message start, so a name in any later record or PTR/SRV body
 * can point back to a suffix written earlier. Each record writes a placeholder RDLENGTH and
 * patches it once its body has been written.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Wellavik.PDFTools.Mdns;

/// <summary>
/// Schreibt eine rohe DNS-Nachricht nach RFC 1035, mit Namenskompression ueber
/// Rueckwaertszeiger.
/// </summary>
public static class DnsMessageWriter
{
    /// <summary>
    /// Schreibt eine vollstaendige DNS-Nachricht.
    /// </summary>
    public static byte[] Write(DnsMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // The buffer starts with the header, so buffer.Count always equals the offset a
        // compression pointer needs.
        var buffer = new List<byte>(256);
        WriteHeader(buffer, message);

        // Versatz jedes bereits geschriebenen Namens-Suffixes innerhalb dieser Nachricht.
        var compressor = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (DnsQuestion question in message.Questions)
            WriteQuestion(buffer, question, compressor);

        foreach (DnsResourceRecord record in message.Answers)
            WriteRecord(buffer, record, compressor);

        foreach (DnsResourceRecord record in message.Authority)
            WriteRecord(buffer, record, compressor);

        foreach (DnsResourceRecord record in message.Additional)
            WriteRecord(buffer, record, compressor);

        return buffer.ToArray();
    }

    /// <summary>
    /// Schreibt nur die Nutzdaten eines Datensatzes (das, was in RDLENGTH gezaehlt wird).
    /// </summary>
    public static byte[] WriteRecordData(DnsRecordData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var buffer = new List<byte>(32);
        // A fresh, empty table means no pointer is emitted. A single name never matches one of its
        // own suffixes, and offsets in this standalone buffer would not match positions in any
        // message.
        WriteRData(buffer, data, new Dictionary<string, int>(StringComparer.Ordinal));
        return buffer.ToArray();
    }

    private static void WriteHeader(List<byte> buffer, DnsMessage message)
    {
        DnsMessageHeader header = message.Header;
        AppendUInt16(buffer, header.Id);

        // Mirrors the reader's layout. Opcode and response code are masked to four bits so they
        // cannot spill into neighbouring flags. Example: a response with only AuthoritativeAnswer
        // set gives 0x8400.
        ushort flags = 0;
        if (header.IsResponse) flags |= 0x8000;
        flags |= (ushort)((header.Opcode & 0x0f) << 11);
        if (header.AuthoritativeAnswer) flags |= 0x0400;
        if (header.Truncated) flags |= 0x0200;
        if (header.RecursionDesired) flags |= 0x0100;
        if (header.RecursionAvailable) flags |= 0x0080;
        flags |= (ushort)(header.ResponseCode & 0x0f);
        AppendUInt16(buffer, flags);

        AppendUInt16(buffer, (ushort)message.Questions.Count);
        AppendUInt16(buffer, (ushort)message.Answers.Count);
        AppendUInt16(buffer, (ushort)message.Authority.Count);
        AppendUInt16(buffer, (ushort)message.Additional.Count);
    }

    private static void WriteQuestion(List<byte> buffer, DnsQuestion question,
        Dictionary<string, int> compressor)
    {
        WriteName(buffer, question.Name, compressor);
        AppendUInt16(buffer, (ushort)question.Type);
        ushort classField = (ushort)question.Class;
        if (question.UnicastResponseRequested) classField |= 0x8000;
        AppendUInt16(buffer, classField);
    }

    private static void WriteRecord(List<byte> buffer, DnsResourceRecord record,
        Dictionary<string, int> compressor)
    {
        WriteName(buffer, record.Name, compressor);
        AppendUInt16(buffer, (ushort)record.Type);
        ushort classField = (ushort)record.Class;
        if (record.CacheFlush) classField |= 0x8000;
        AppendUInt16(buffer, classField);
        AppendUInt32(buffer, record.Ttl);

        // RDLENGTH wird nachtraeglich eingetragen, weil die Laenge der Nutzdaten erst nach
        // der Namenskompression feststeht.
        int rdLengthAt = buffer.Count;
        AppendUInt16(buffer, 0);
        int rdataStart = buffer.Count;
        WriteRData(buffer, record.Data, compressor);
        int rdLength = buffer.Count - rdataStart;
        if (rdLength > 0xffff)
            throw new InvalidOperationException("Die Nutzdaten eines Datensatzes sind laenger, als das 16-Bit-Laengenfeld fassen kann.");
        // The length is patched big-endian in place. Example: a 300-byte body gives 0x01, 0x2C.
        buffer[rdLengthAt] = (byte)(rdLength >> 8);
        buffer[rdLengthAt + 1] = (byte)rdLength;
    }

    /// <summary>
    /// PTR and SRV targets use the message's compression table, so they can point at earlier names.
    /// TXT, address and raw bodies are copied without compression. Each TXT entry has a one-byte
    /// length prefix, hence the 255-byte limit. An empty entry list writes an empty body.
    /// </summary>
    private static void WriteRData(List<byte> buffer, DnsRecordData data, Dictionary<string, int> compressor)
    {
        switch (data)
        {
            case DnsPtrData ptr:
                WriteName(buffer, ptr.Target, compressor);
                break;
            case DnsSrvData srv:
                AppendUInt16(buffer, srv.Priority);
                AppendUInt16(buffer, srv.Weight);
                AppendUInt16(buffer, srv.Port);
                WriteName(buffer, srv.Target, compressor);
                break;
            case DnsTxtData txt:
                foreach (string entry in txt.Entries)
                {
                    byte[] encoded = Encoding.Latin1.GetBytes(entry);
                    if (encoded.Length > 255)
                        throw new ArgumentException($"Ein TXT-Eintrag darf hoechstens 255 Byte lang sein: \"{entry}\".");
                    buffer.Add((byte)encoded.Length);
                    buffer.AddRange(encoded);
                }
                break;
            case DnsAData a:
                // GetAddressBytes returns 4 bytes for IPv4 and 16 for IPv6, so an address of the
                // wrong family is rejected.
                byte[] v4 = a.Address.GetAddressBytes();
                if (v4.Length != 4)
                    throw new ArgumentException("Ein A-Eintrag braucht eine IPv4-Adresse (4 Byte).");
                buffer.AddRange(v4);
                break;
            case DnsAaaaData aaaa:
                byte[] v6 = aaaa.Address.GetAddressBytes();
                if (v6.Length != 16)
                    throw new ArgumentException("Ein AAAA-Eintrag braucht eine IPv6-Adresse (16 Byte).");
                buffer.AddRange(v6);
                break;
            case DnsRawData raw:
                // Raw bytes are written as given; names inside them are neither compressed nor
                // adjusted.
                buffer.AddRange(raw.Bytes.Span);
                break;
            default:
                throw new ArgumentException($"Unbekannte Nutzdaten-Art: {data.GetType()}.");
        }
    }

    /// <summary>
    /// Schreibt einen Namen. Wurde ein Suffix des Namens bereits geschrieben, wird an seiner
    /// Stelle ein Zeiger verwendet; andernfalls werden die Bezeichner geschrieben und jedes
    /// neue Suffix als <em>Verweisziel bereitgestellt</em>.
    /// </summary>
    private static void WriteName(List<byte> buffer, DnsName name, Dictionary<string, int> compressor)
    {
        IReadOnlyList<string> labels = name.Labels;

        // Walks the suffixes from longest to shortest and writes a pointer at the first one
        // already in the table. A pointer ends the name, so no root byte follows it. Example:
        // after "a.local" at offset 12, the table holds "a.local" → 12 and "local" → 14. Writing
        // "b.local" then emits "b" followed by C0 0E.
        for (int index = 0; index < labels.Count; index++)
        {
            string suffixKey = BuildSuffixKey(labels, index);
            if (compressor.TryGetValue(suffixKey, out int offsetAt))
            {
                // Zeiger: die oberen zwei Bits gesetzt, darunter der 14 Bit lange Versatz.
                buffer.Add((byte)(0xc0 | (offsetAt >> 8)));
                buffer.Add((byte)offsetAt);
                return;
            }

            int nameOffset = buffer.Count;

            // Nur Versaetze, die in 14 Bit (0x3FFF) passen, koennen Verweisziel werden.
            if (nameOffset <= 0x3fff)
            {
                // An offset above 0x3FFF cannot fit in a pointer's 14 bits, so such suffixes are
                // written but never reused. TryAdd keeps the first offset recorded for a key.
                compressor.TryAdd(suffixKey, nameOffset);
            }

            byte[] encoded = Encoding.Latin1.GetBytes(labels[index]);
            buffer.Add((byte)encoded.Length);
            buffer.AddRange(encoded);
        }

        // Die Wurzel.
        buffer.Add(0);
    }

    /// <summary>
    /// Kennzeichen eines Namens-Suffixes: die kleingeschriebenen Bezeichner, jeweils mit ihrer
    /// Laenge davor.
    /// </summary>
    private static string BuildSuffixKey(IReadOnlyList<string> labels, int start)
    {
        // The empty key stands for the root. WriteName never looks it up, because its loop stops
        // before index reaches labels.Count.
        if (start >= labels.Count)
            return string.Empty;

        var sb = new StringBuilder();
        for (int index = start; index < labels.Count; index++)
        {
            // Lower-casing makes matching case-insensitive, so a later name reuses the spelling of
            // the first one written. The length char before each label keeps the keys distinct:
            // ["ab","c"] and ["a","bc"] would both give "abc" without it.
            string folded = labels[index].ToLowerInvariant();
            sb.Append((char)folded.Length);
            sb.Append(folded);
        }
        return sb.ToString();
    }

    private static void AppendUInt16(List<byte> buffer, ushort value)
    {
        // High byte first, matching the reader's ReadUInt16.
        buffer.Add((byte)(value >> 8));
        buffer.Add((byte)value);
    }

    private static void AppendUInt32(List<byte> buffer, uint value)
    {
        buffer.Add((byte)(value >> 24));
        buffer.Add((byte)(value >> 16));
        buffer.Add((byte)(value >> 8));
        buffer.Add((byte)value);
    }
}
