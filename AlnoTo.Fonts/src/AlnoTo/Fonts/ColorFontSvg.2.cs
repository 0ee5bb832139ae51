using System.Buffers.Binary;

using System.Globalization;

using System.IO.Compression;

using System.Linq;


using System.Xml;

using System.Xml.Linq;



namespace AlnoTo.Fonts;



/// <summary>

/// Lesen der 'SVG '-Table (OpenType-Table fuer farbige Font-Glyphen).

///

/// Defensiv gegen kaputte Inhalte: falsche Eingaben geben null statt

/// Crashes; gzip-komprimierte Dokumente, die es im Standard gibt, werden

/// an ihren Magic-Bytes erkannt und mit dem .NET-Bordmittel ausgepackt.

/// </summary>

public static class ColorFontSvg

{

  /// <summary>Haelt der Font ueberhaupt eine 'SVG '-Table?</summary>

  public static bool IsColorSvg(TrueTypeFont font)

  {

    ArgumentNullException.ThrowIfNull(font, "font");

    return font.TryGetTable("SVG ", out int off, out _) && off >= 0;

  }



  /// <summary>Haelt dieser Inhalt eine 'SVG '-Table?</summary>

  public static bool IsColorSvg(ReadOnlyMemory<byte> fontBytes)

  {

    return IsColorSvg(TrueTypeFont.Parse(fontBytes));

  }



  /// <summary>

  /// Das SVG-Dokument des angegebenen Font-Glyphen-Zeichens

  /// (<paramref name="glyphId"/>) als Bytes — das ganze Dokument,

  /// auch wenn es mehrere Glyphen-Zeichen abdeckt; dann liegt der

  /// Bereich des Eintrags vor mit <paramref name="rangeStart"/> = erstes

  /// und <paramref name="rangeEnd"/> = letztes Glyphen-Zeichen.

  ///

  /// Wer nur das Glyphen-Zeichen selbst will: <see cref="TryGetGlyphDocument"/>.

  /// </summary>

  public static byte[]? TryGetDocument(TrueTypeFont font, int glyphId,

                                       out int rangeStart, out int rangeEnd)

  {

    ArgumentNullException.ThrowIfNull(font, "font");

    rangeStart = rangeEnd = -1;

    if (glyphId < 0 || !font.TryGetTable("SVG ", out int off, out _) || off < 0)

      return null;

    ReadOnlySpan<byte> d = font.Bytes.Span;



    try

    {

      if (off + 10 > d.Length)

        return null;

      int ifd = off + (int)U32(d, off + 2);

      if (ifd < 0 || ifd + 2 > d.Length)

        return null;

      ushort count = U16(d, ifd);

      int p = ifd + 2;



      int lo = 0, hi = count - 1;

      while (lo <= hi)

      {

        int mid = (lo + hi) / 2;

        int e = p + mid * 12;

        if (e + 12 > d.Length)

          return null;

        ushort start = U16(d, e);

        ushort end = U16(d, e + 2);

        if (glyphId < start) { hi = mid - 1; continue; }

        if (glyphId > end) { lo = mid + 1; continue; }



        int docOff = ifd + (int)U32(d, e + 4);

        int docLen = (int)U32(d, e + 8);

        if (docOff < 0 || docLen < 0 || docOff + docLen > d.Length)

          return null;

        byte[]? doc = Decompress(d.Slice(docOff, docLen).ToArray());

        if (doc == null)

          return null;

        rangeStart = start;

        rangeEnd = end;

        return doc;

      }

    }

    catch (Exception ex) when (ex is ArgumentException

                                    or IndexOutOfRangeException

                                    or InvalidOperationException)

    {

    }

    return null;

  }



  /// <summary>

  /// Das SVG-Dokument, das <paramref name="glyphId"/> auf sein eigenes

  /// Element mit id="glyph..." (samt den &lt;defs&gt; der Wurzel)

  /// beschraenkt — waehrend <see cref="TryGetDocument"/> das ganze

  /// Dokument des Eintrags liefert, in dem es steht.

  /// </summary>

  public static byte[]? TryGetGlyphDocument(TrueTypeFont font, int glyphId)

  {

    byte[]? doc = TryGetDocument(font, glyphId,

                                 out int rs, out int re);

    if (doc == null)

      return null;

    return rs == re ? doc : ExtractGlyphElement(doc, glyphId);

  }



  // --- gzip-Entpacken mit dem .NET-Bordmittel ---



  private static byte[]? Decompress(byte[] raw)

  {

    // Nacktes SVG ist Roh-XML (beginnt mit '<'); nur echte

    // gzip-Blobs nach Spec haben die Magic-Bytes '1F 8B'.

    if (raw.Length < 2 || raw[0] != 0x1F || raw[1] != 0x8B)

      return raw;

    try

    {

      using MemoryStream ms = new(raw);

      using GZipStream gz = new(ms, CompressionMode.Decompress);

      using MemoryStream outp = new();

      gz.CopyTo(outp);

      return outp.ToArray();

    }

    catch (Exception ex) when (ex is InvalidDataException

                                    or IOException

                                    or ArgumentException)

    {

      return null;

    }

  }



  private static byte[]? ExtractGlyphElement(byte[] doc, int glyphId)

  {

    try

    {

      XmlReaderSettings settings = new()

      {

        XmlResolver = null,

        DtdProcessing = DtdProcessing.Prohibit,

        MaxCharactersFromEntities = 1

      };

      using (MemoryStream inp = new(doc))

      using (XmlReader reader = XmlReader.Create(inp, settings))

      {

        XElement? root = XDocument.Load(reader,

                                        LoadOptions.None).Root;

        if (root == null)

          return null;

        string wantedId = "glyph" +

          glyphId.ToString(CultureInfo.InvariantCulture);

        XElement? found = root.DescendantsAndSelf()

          .FirstOrDefault(e => (string?)e.Attribute("id") == wantedId);

        if (found == null)

          return null;

        if (ReferenceEquals(found, root))

          return doc;



        XElement outRoot = new(root.Name.Namespace + "svg");

        foreach (XAttribute a in root.Attributes())

          if (a.Name.LocalName != "id")

            outRoot.Add(new XAttribute(a));

        foreach (XElement defs in root.Elements()

          .Where(e => e.Name.LocalName == "defs"))

          outRoot.Add(new XElement(defs));

        outRoot.Add(new XElement(found));

        using MemoryStream outp = new();

        outRoot.Save(outp, SaveOptions.DisableFormatting);

        return outp.ToArray();

      }

    }

    catch (Exception ex) when (ex is XmlException

                                    or ArgumentException

                                    or InvalidOperationException

                                    or IOException)

    {

      return null;

    }

  }



  private static ushort U16(ReadOnlySpan<byte> s, int at)

    => BinaryPrimitives.ReadUInt16BigEndian(s.Slice(at));

  private static uint U32(ReadOnlySpan<byte> s, int at)

    => BinaryPrimitives.ReadUInt32BigEndian(s.Slice(at));

}
