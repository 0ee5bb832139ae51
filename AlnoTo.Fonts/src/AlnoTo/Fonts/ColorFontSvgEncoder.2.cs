/*
 * Builds an OpenType 'SVG ' table from a list of glyph-range documents and returns a font with
 * that table put in through ColorFontEncoder.ReplaceTables. Encode sorts and validates the ranges,
 * then lays out a 10-byte header, a document index of 12-byte entries, and the concatenated
 * document bytes, which Compress optionally gzips first. Document offsets stored in the index
 * count from the start of the index, which begins right after the header.
 */
using System.Buffers.Binary;

using System.IO;

using System.IO.Compression;

using System.Linq;



namespace AlnoTo.Fonts;



/// <summary>

/// Ein Dokument der 'SVG '-Table: Glyph-Zeichen-Bereich plus Bytes.

///

/// <see cref="Document"/> gilt fuer alle Glyphen-Zeichen des Bereichs

/// (<see cref="StartGlyphId"/> bis <see cref="EndGlyphId"/>).

/// </summary>

public readonly record struct ColorSvgDocumentSpec(int StartGlyphId,

                                                   int EndGlyphId,

                                                   byte[] Document,

                                                   bool Gzip = false);



public static class ColorFontSvgEncoder

{

  /// <summary>

  /// Schreibt eine neue 'SVG '-Table in den Font. Der Eintragsblock

  /// wird nach Glyph-Zeichen-Start sortiert.

  ///

  /// Bereiche mit Start hinter Ende oder ueberlappende Bereiche

  /// werden mit einer <see cref="ArgumentException"/> abgewiesen.

  /// </summary>

  public static byte[] Encode(TrueTypeFont font, IReadOnlyList<ColorSvgDocumentSpec> documents)

  {

    ArgumentNullException.ThrowIfNull(font, "font");

    ArgumentNullException.ThrowIfNull(documents, "documents");

    if (documents.Count == 0)

      throw new ArgumentException("Mindestens ein SVG-Dokument wird gebraucht.",

                                  nameof(documents));

    // Sorting by start first means overlap only needs a check against the previous entry; ranges
    // 5–9 and 3–4 sort to 3–4, 5–9 and pass, while 3–6 and 5–9 fail because 5 <= 6. The entry
    // numbers in the error messages are positions after sorting, not in the caller's list.
    List<ColorSvgDocumentSpec> docs =

      documents.OrderBy(d => d.StartGlyphId).ToList();

    for (int i = 0; i < docs.Count; i++)

    {

      if (docs[i].StartGlyphId > docs[i].EndGlyphId)

        throw new ArgumentException(

          $"Eintrag {i}: StartGlyphId ({docs[i].StartGlyphId}) liegt " +

          $"hinter EndGlyphId ({docs[i].EndGlyphId}).",

          nameof(documents));

      if (i > 0 && docs[i].StartGlyphId <= docs[i - 1].EndGlyphId)

        throw new ArgumentException(

          $"Eintrag {i} (Start {docs[i].StartGlyphId}) ueberlappt Eintrag {i - 1} " +

          $"(Ende {docs[i - 1].EndGlyphId}) — die Dokumentliste " +

          $"muss ueberlappungsfrei sein.",

          nameof(documents));

    }



    const int headerLen = 10;

    // With three documents this is 2 + 36 = 38, so the first document starts at table byte 48.
    int indexLen = 2 + docs.Count * 12;     // entryListNumEntries + count×12

    int docsOffset = headerLen + indexLen;



    List<byte> docsBlob = new();

    int[] docAt = new int[docs.Count];

    int[] docLen = new int[docs.Count];

    for (int k = 0; k < docs.Count; k++)

    {

      // The stored length and offset refer to the bytes actually written, so for gzip entries they
      // describe the compressed blob.
      byte[] doc = docs[k].Gzip ? Compress(docs[k].Document) : docs[k].Document;

      docAt[k] = docsOffset + docsBlob.Count;

      docLen[k] = doc.Length;

      docsBlob.AddRange(doc);

    }



    byte[] table = new byte[docsOffset + docsBlob.Count];

    BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(0), 0); // version

    BinaryPrimitives.WriteUInt32BigEndian(table.AsSpan(2),

      headerLen);                                        // svgDocIndexOffset

    BinaryPrimitives.WriteUInt32BigEndian(table.AsSpan(6), 0); // reserviert

    BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(headerLen),

                                          (ushort)docs.Count);



    for (int k = 0; k < docs.Count; k++)

    {

      int e = headerLen + 2 + k * 12;

      BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(e),

                                            (ushort)docs[k].StartGlyphId);

      BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(e + 2),

                                            (ushort)docs[k].EndGlyphId);

      // Subtracting headerLen makes the offset relative to the index start; in the three-document
      // example the first entry stores 48 - 10 = 38.
      BinaryPrimitives.WriteUInt32BigEndian(table.AsSpan(e + 4),

                                            (uint)(docAt[k] - headerLen));

      BinaryPrimitives.WriteUInt32BigEndian(table.AsSpan(e + 8),

                                            (uint)docLen[k]);

    }

    // Fills the space after the index, which the loop above sized and whose offsets it already
    // recorded.
    docsBlob.CopyTo(table, docsOffset);



    return ColorFontEncoder.ReplaceTables(font, ("SVG ", table));

  }



  private static byte[] Compress(byte[] data)

  {

    using MemoryStream ms = new();

    // leaveOpen is true so ms survives disposal of the GZipStream; disposing it first flushes the
    // gzip trailer, which is why ToArray comes after this block.
    using (GZipStream gz = new(ms, CompressionMode.Compress, true))

      gz.Write(data, 0, data.Length);

    return ms.ToArray();

  }

}
