using System;
using System.IO;
using System.Collections.Generic;
using static System.Math;

namespace AlnoTo.Text.PlainText;

/// <summary>
///     Lage einer Zeile als Byte-Versatz und Länge im Text (ohne Zeilenendezeichen).
/// </summary>
public readonly record struct LargeTextLineSpan(long ByteOffset, int ByteLength);

/// <summary>
///     Fundstelle einer Muster-Suche in einer <see cref="LargeTextIndex">indizierten</see> Datei.
/// </summary>
/// <param name="Line">Zeile (1-basiert).</param>
/// <param name="Column">Spalte des Treffers innerhalb der Zeile.</param>
/// <param name="Length">Länge des Treffers in Zeichen.</param>
public readonly record struct LargeTextMatch(int Line, int Column, int Length);

/// <summary>
///     Zeilenindex einer großen Textdatei: Lage der Zeilen (Byte-Offset und -Länge) sowie Kodierung und
///     BOM-Länge. Wird von <see cref="LargeTextFile.BuildIndex" /> erzeugt, sodass Zeilen jederzeit gezielt
///     nachgeladen werden können.
/// </summary>
public sealed class LargeTextIndex
{
    /// <summary>
    ///     Erstellt einen Index.
    /// </summary>
    /// <param name="path">Voller Dateipfad.</param>
    /// <param name="encoding">Erkannte Kodierung.</param>
    /// <param name="byteOrderMarkLength">Länge der Byte-Order-Marke in Bytes (0, wenn keine).</param>
    /// <param name="totalBytes">Gesamtlänge der Datei in Bytes.</param>
    /// <param name="lines">Lage der einzelnen Zeilen.</param>
    internal LargeTextIndex(string path, TextEncodingKind encoding, int byteOrderMarkLength, long totalBytes, IReadOnlyList<LargeTextLineSpan> lines)
    {
        Path = path;
        Encoding = encoding;
        ByteOrderMarkLength = byteOrderMarkLength;
        TotalBytes = totalBytes;
        Lines = lines;
    }

    /// <summary>
    ///     Voller Dateipfad.
    /// </summary>
    public string Path { get; }

    /// <summary>
    ///     Erkannte Kodierung.
    /// </summary>
    public TextEncodingKind Encoding { get; }

    /// <summary>
    ///     Länge der Byte-Order-Marke in Bytes (0, wenn keine).
    /// </summary>
    public int ByteOrderMarkLength { get; }

    /// <summary>
    ///     Gesamtlänge der Datei in Bytes.
    /// </summary>
    public long TotalBytes { get; }

    /// <summary>
    ///     Lage der einzelnen Zeilen.
    /// </summary>
    public IReadOnlyList<LargeTextLineSpan> Lines { get; }

    /// <summary>
    ///     Anzahl erkannter Zeilen.
    /// </summary>
    public int LineCount => Lines.Count;
}

/// <summary>
///     Indiziert und durchsucht <b>große</b> Textdateien <b>zeilenweise</b> (statt komplett im Speicher),
///     sodass eine Datei nicht komplett in den Arbeitsspeicher gelesen, sondern in Abschnitten
///     (<c>sectionSizeBytes</c>) gelesen wird.
/// </summary>
public static class LargeTextFile
{
    private const int DefaultSectionSizeBytes = 65536;
    private const int DefaultOverlapLines = 2;

    /// <summary>
    ///     Erzeugt den Zeilenindex einer Datei: Kodierung (soweit nicht vorgegeben) sowie Byte-Lage und -Länge
    ///     jeder Zeile. Die Datei wird dabei vollständig gelesen, aber nur stromweise – nicht komplett im
    ///     Speicher gehalten.
    /// </summary>
    /// <param name="path">Voller Dateipfad.</param>
    /// <param name="encoding">Vorgabe der Kodierung; <see langword="null" /> = automatische Erkennung.</param>
    /// <param name="sectionSizeBytes">Leseabschnitt in Byte.</param>
    public static LargeTextIndex BuildIndex(string path, TextEncodingKind? encoding = null, int sectionSizeBytes = DefaultSectionSizeBytes)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        if (sectionSizeBytes < 1)
        {
            sectionSizeBytes = DefaultSectionSizeBytes;
        }

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        long totalBytes = stream.Length;

        // Kodierung an den ersten höchstens 64 KB bestimmen.
        int detectionLength = (int)Min(totalBytes, 64L * 1024);
        var detectionBytes = new byte[detectionLength];
        stream.ReadExactly(detectionBytes, 0, detectionLength);

        var detection = TextEncodingDetector.Detect(detectionBytes);
        var encodingKind = encoding ?? detection.Kind;
        int byteOrderMarkLength = detection.ByteOrderMarkLength;

        int unitSize = UnitSize(encodingKind);
        bool bigEndian = IsBigEndian(encodingKind);

        var lines = CollectLines(stream, byteOrderMarkLength, totalBytes, unitSize, bigEndian, sectionSizeBytes);

        return new LargeTextIndex(path, encodingKind, byteOrderMarkLength, totalBytes, lines);
    }

    /// <summary>
    ///     Lädt eine bestimmte Zeile (1-basiert) aus der indizierten Datei.
    /// </summary>
    /// <param name="index">Index von <see cref="BuildIndex" />.</param>
    /// <param name="lineNumber">Zeilennummer (1-basiert).</param>
    public static string GetLine(LargeTextIndex index, int lineNumber)
    {
        ArgumentNullException.ThrowIfNull(index);

        if (index.LineCount == 0)
        {
            return string.Empty;
        }

        lineNumber = DecodeLineIndex(index, lineNumber);

        using var stream = new FileStream(index.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

        return ReadLine(stream, index, lineNumber);
    }

    /// <summary>
    ///     Lädt einen Bereich von Zeilen.
    /// </summary>
    /// <param name="index">Index von <see cref="BuildIndex" />.</param>
    /// <param name="startLine">Erste Zeile (1-basiert).</param>
    /// <param name="count">Anzahl der Zeilen.</param>
    public static IReadOnlyList<string> GetLines(LargeTextIndex index, int startLine, int count)
    {
        ArgumentNullException.ThrowIfNull(index);

        if (index.LineCount == 0 || count <= 0)
        {
            return Array.Empty<string>();
        }

        int first = DecodeLineIndex(index, startLine);
        int last = (int)Min(index.LineCount, (long)first + count - 1);

        using var stream = new FileStream(index.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var result = new List<string>(last - first + 1);

        for (int line = first; line <= last; line++)
        {
            result.Add(ReadLine(stream, index, line));
        }

        return result;
    }

    /// <summary>
    ///     Sucht abschnittsweise (<c>sectionSizeBytes</c>) alle Vorkommen eines Musters in der indizierten Datei.
    ///     <c>overlapLines</c> Zeilen vor und nach jedem Abschnitt werden mit eingelesen, damit Mehrzeilen-Treffer
    ///     nicht an Abschnittsgrenzen abreißen. Jeder Treffer wird nur jenem Abschnitt zugeordnet, in dem seine
    ///     Zeile liegt.
    /// </summary>
    /// <param name="index">Index von <see cref="BuildIndex" />.</param>
    /// <param name="pattern">Zu findendes Muster.</param>
    /// <param name="options">Suchoptionen.</param>
    /// <param name="sectionSizeBytes">Leseabschnitt in Byte.</param>
    /// <param name="overlapLines">Anzahl Überlapp-Zeilen vor und nach jedem Abschnitt.</param>
    public static IReadOnlyList<LargeTextMatch> Search(LargeTextIndex index, string pattern, TextSearchOptions options, 
                                                       int sectionSizeBytes = DefaultSectionSizeBytes, int overlapLines = DefaultOverlapLines)
    {
        ArgumentNullException.ThrowIfNull(index);

        if (string.IsNullOrEmpty(pattern) || index.LineCount == 0)
        {
            return Array.Empty<LargeTextMatch>();
        }

        if (sectionSizeBytes < 1)
        {
            sectionSizeBytes = DefaultSectionSizeBytes;
        }

        if (overlapLines < 0)
        {
            overlapLines = 0;
        }

        using var stream = new FileStream(index.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var result = new List<LargeTextMatch>();

        for (int section = 1; section <= index.LineCount; )
        {
            // Abschnitt: ab Zeile "section" so viele ganze Zeilen, bis die Summe ≥ sectionSizeBytes (mind. 1 Zeile).
            long sectionBytes = 0;
            int sectionEnd = section;

            while (sectionEnd <= index.LineCount && (sectionBytes == 0 || sectionBytes < sectionSizeBytes))
            {
                sectionBytes += index.Lines[sectionEnd - 1].ByteLength;
                sectionEnd++;
            }

            // mit overlap am Rand einlesen, dort aber nur die Treffer im Abschnitt selbst melden
            int readStart = Max(1, section - overlapLines);
            int readEnd = Min(index.LineCount + 1, sectionEnd + overlapLines);

            var buffer = new List<string>(readEnd - readStart);

            for (int line = readStart; line < readEnd; line++)
            {
                buffer.Add(ReadLine(stream, index, line));
            }

            string text = string.Join('\n', buffer);

            foreach (var match in TextSearch.FindAll(text, pattern, options))
            {
                int absoluteLine = readStart - 1 + match.Line;

                if (absoluteLine >= section && absoluteLine < sectionEnd)
                {
                    result.Add(new LargeTextMatch(absoluteLine, match.Column, match.Length));
                }
            }

            section = sectionEnd;
        }

        return result;
    }

    private static int DecodeLineIndex(LargeTextIndex index, int lineNumber)
        => Clamp(lineNumber, 1, index.LineCount);

    private static string ReadLine(FileStream stream, LargeTextIndex index, int lineNumber)
    {
        var span = index.Lines[lineNumber - 1];

        if (span.ByteLength == 0)
        {
            return string.Empty;
        }

        var bytes = new byte[span.ByteLength];
        stream.Position = span.ByteOffset;
        stream.ReadExactly(bytes);

        return TextEncodingDetector.Decode(bytes, index.Encoding);
    }

    private static int UnitSize(TextEncodingKind kind) => kind switch
    {
        TextEncodingKind.Utf16Le or TextEncodingKind.Utf16Be => 2,
        TextEncodingKind.Utf32Le or TextEncodingKind.Utf32Be => 4,
        _ => 1
    };

    private static bool IsBigEndian(TextEncodingKind kind)
        => kind is TextEncodingKind.Utf16Be or TextEncodingKind.Utf32Be;

    private static uint ReadUnit(byte[] buffer, int offset, int unitSize, bool bigEndian)
    {
        uint value = 0;

        if (bigEndian)
        {
            for (int i = 0; i < unitSize; i++)
            {
                value = (value << 8) | buffer[offset + i];
            }
        }
        else
        {
            for (int i = unitSize - 1; i >= 0; i--)
            {
                value = (value << 8) | buffer[offset + i];
            }
        }

        return value;
    }

    private static IReadOnlyList<LargeTextLineSpan> CollectLines(FileStream stream, long bodyStart, long totalBytes, 
                                                                 int unitSize, bool bigEndian, int sectionSizeBytes)
    {
        var lines = new List<LargeTextLineSpan>();

        if (totalBytes <= bodyStart)
        {
            return lines;
        }

        stream.Position = bodyStart;

        var readBuffer = new byte[Max(unitSize * 4, (sectionSizeBytes / unitSize) * unitSize)];
        var carry = Array.Empty<byte>();

        long bufferFileOffset = bodyStart;
        long lineStart = bodyStart;
        bool endOfInput = false;

        while (!endOfInput)
        {
            int read = stream.Read(readBuffer, 0, readBuffer.Length);
            endOfInput = (read == 0);

            byte[] bytes;

            if (carry.Length == 0)
            {
                bytes = (read == readBuffer.Length) ? readBuffer : readBuffer[..read];
            }
            else
            {
                int carryLength = carry.Length;
                bytes = new byte[carryLength + read];
                System.Buffer.BlockCopy(carry, 0, bytes, 0, carryLength);
                System.Buffer.BlockCopy(readBuffer, 0, bytes, carryLength, read);
            }

            int length = bytes.Length;
            int position = 0;

            while (position + unitSize <= length)
            {
                long absolute = bufferFileOffset + position;
                uint unit = ReadUnit(bytes, position, unitSize, bigEndian);

                if (unit == '\r')
                {
                    if (position + 2 * unitSize > length)
                    {
                        if (!endOfInput)
                        {
                            // Folgezeichen noch nicht gelesen: Rest bis zum nächsten Abschnitt puffern
                            break;
                        }

                        lines.Add(NewSpan(lineStart, absolute));
                        lineStart = absolute + unitSize;
                        position += unitSize;
                    }
                    else if (ReadUnit(bytes, position + unitSize, unitSize, bigEndian) == '\n')
                    {
                        lines.Add(NewSpan(lineStart, absolute));
                        lineStart = absolute + 2 * unitSize;
                        position += 2 * unitSize;
                    }
                    else
                    {
                        lines.Add(NewSpan(lineStart, absolute));
                        lineStart = absolute + unitSize;
                        position += unitSize;
                    }
                }
                else if (unit == '\n')
                {
                    lines.Add(NewSpan(lineStart, absolute));
                    lineStart = absolute + unitSize;
                    position += unitSize;
                }
                else
                {
                    position += unitSize;
                }
            }

            carry = (position < length) ? bytes[position..] : Array.Empty<byte>();
            bufferFileOffset += position;
        }

        lines.Add(NewSpan(lineStart, totalBytes));

        return lines;
    }

    private static LargeTextLineSpan NewSpan(long from, long to) => new LargeTextLineSpan(from, checked((int)(to - from)));
}
