/*
 * Runs PostScript and EPS sources through DocumentConverter.ToPdf, PostScriptToPdf.Convert,
 * PostScriptToDocx.Convert and EpsFrame, then checks the results. Each produced PDF goes through
 * Inflated, which appends the decompressed content of every Flate stream to the raw file text. One
 * regex can then see object dictionaries such as MediaBox and page operators such as Tj or path
 * segments. The expected operator sequences are worked out by hand from the PostScript
 * coordinates. Eexec builds an encrypted Type 1 font section so that a font can be embedded in
 * test input.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Wellavik.PDFTools.Authoring;
using Wellavik.PDFTools.DocumentImport;
using Wellavik.PDFTools.Docx;
using Wellavik.PDFTools.Layout;
using Xunit;

namespace Wellavik.PDFTools.Tests;

/// <summary>PostScript and EPS through the interpreter: .ps/.eps to PDF, EPS frames, PS to DOCX.</summary>
public class PostScriptTests
{
    [Fact]
    public void Ps_ToPdf_GibtJedeSeiteMitTextPfadenUndSeitengroesseAus()
    {
        const string ps = """
            %!PS-Adobe-3.0
            << /PageSize [300 400] >> setpagedevice
            /Helvetica findfont 20 scalefont setfont
            50 300 moveto (Hallo) show
            1 0 0 setrgbcolor 10 20 100 50 rectfill
            showpage
            /Times-Roman findfont 12 scalefont setfont
            50 100 moveto (Seite zwei) show
            showpage
            """;

        byte[] pdf = DocumentConverter.ToPdf(Encoding.UTF8.GetBytes(ps), "a.ps")!;

        string inhalt = Inflated(pdf);
        // The \b keeps /Type /Pages from counting, so the count is the number of page objects, one
        // per showpage.
        Assert.Equal(2, Regex.Matches(inhalt, @"/Type\s*/Page\b").Count);
        // setpagedevice with PageSize [300 400] sets the page box; the optional .0 groups accept
        // either integer or real number output.
        Assert.Matches(@"/MediaBox\s*\[0(\.0)? 0(\.0)? 300(\.0)? 400(\.0)?\]", inhalt);
        Assert.Contains("(Hallo) Tj", inhalt);
        Assert.Contains("(Seite zwei) Tj", inhalt);
        // rectfill 10 20 100 50 becomes the closed path 10 20, 110 20, 110 70, 10 70, then filled;
        // setrgbcolor is expected to set both the fill (rg) and the stroke (RG) colour.
        Assert.Matches(@"1 0 0 rg\s+1 0 0 RG\s+10 20 m\s+110 20 l\s+110 70 l\s+10 70 l\s+h\s+f", inhalt);
    }

    [Fact]
    public void Eps_DosKopf_WirdZurSeiteInDerBoundingBox()
    {
        string eps = "%!PS-Adobe-3.0 EPSF-3.0\n%%BoundingBox: 100 200 300 250\n0 0 1 setrgbcolor 110 210 20 10 rectfill\n";
        byte[] body = Encoding.Latin1.GetBytes(eps);
        // Builds a binary EPS file: a four-byte marker, then the start of the PostScript part (30)
        // at offset 4 and its length at offset 8, both in the machine's byte order, and the text
        // itself from byte 30.
        var datei = new byte[30 + body.Length];
        new byte[] { 0xC5, 0xD0, 0xD3, 0xC6 }.CopyTo(datei, 0);
        BitConverter.GetBytes(30u).CopyTo(datei, 4);
        BitConverter.GetBytes((uint)body.Length).CopyTo(datei, 8);
        body.CopyTo(datei, 30);

        // The .eps name selects EPS handling, which must find the PostScript part through the
        // header fields.
        byte[] pdf = DocumentConverter.ToPdf(datei, "bild.eps")!;

        string inhalt = Inflated(pdf);
        // The page takes its size from the BoundingBox: 300 − 100 = 200 wide and 250 − 200 = 50
        // high.
        Assert.Matches(@"/MediaBox\s*\[0(\.0)? 0(\.0)? 200(\.0)? 50(\.0)?\]", inhalt);
        // The drawing is shifted by the box's lower-left corner, so 110 210 in EPS space lands at
        // 10 10 on the page.
        Assert.Matches(@"1 0 0 1 -100 -200 cm", inhalt);
        // The path of rectfill 110 210 20 10 stays in EPS coordinates, from 110 210 to 130 210,
        // and the matrix above moves it.
        Assert.Matches(@"110 210 m\s+130 210 l", inhalt);
    }

    [Fact]
    public void EpsFrame_NimmtDieGroesseAusDerBoundingBox_AuchAmEnde()
    {
        var vorn = new EpsFrame("%!PS-Adobe-3.0 EPSF-3.0\n%%BoundingBox: 10 20 110 70\nnewpath 10 20 moveto 110 70 lineto stroke\n");
        // The second frame defers its BoundingBox with (atend); the real value appears only after
        // %%Trailer.
        var hinten = new EpsFrame("%!PS-Adobe-3.0 EPSF-3.0\n%%BoundingBox: (atend)\n0 0 moveto\n%%Trailer\n%%BoundingBox: 0 0 40 30\n");

        // 10 20 110 70 gives 110 − 10 = 100 by 70 − 20 = 50; the deferred box gives 40 by 30.
        Assert.Equal((100.0, 50.0), (vorn.SourceWidth, vorn.SourceHeight));
        Assert.Equal((40.0, 30.0), (hinten.SourceWidth, hinten.SourceHeight));
        // Without any BoundingBox comment the graphic has no size, and construction fails.
        Assert.Throws<InvalidDataException>(() => new EpsGraphic("%!PS-Adobe-3.0 EPSF-3.0\n0 0 moveto\n"));
    }

    [Fact]
    public void Fehler_WerdenVonStoppedGefangen_SonstInvalidData()
    {
        // 1 0 div fails inside stopped, which pushes true so the if branch draws; the unknown name
        // in the second procedure is caught the same way, and pop drops its boolean.
        const string gefangen = """
            %!PS
            /Helvetica findfont 10 scalefont setfont
            { 1 0 div } stopped { 10 10 moveto (gefangen) show } if
            { gibtesnicht } stopped pop
            showpage
            """;

        Assert.Contains("(gefangen) Tj", Inflated(PostScriptToPdf.Convert(gefangen)));
        // The same unknown name outside stopped ends the conversion, and the error name appears in
        // the message.
        var fehler = Assert.Throws<InvalidDataException>(() => PostScriptToPdf.Convert("%!PS\n10 10 moveto gibtesnicht\nshowpage\n"));
        Assert.Contains("undefined", fehler.Message);
        // An unclosed procedure brace is rejected as invalid data.
        Assert.Throws<InvalidDataException>(() => PostScriptToPdf.Convert("%!PS\n{ 1 2 add\n"));
        // A program that paints nothing and never calls showpage yields no page and is rejected.
        Assert.Throws<InvalidDataException>(() => PostScriptToPdf.Convert("%!PS\n% nichts gezeichnet\n"));
    }

    [Fact]
    public void Restore_NimmtDefinitionenSeitSaveZurueck()
    {
        // An embedded EPS is wrapped in save/restore and may redefine showpage; after restore the
        // page must be output again.
        const string ps = """
            %!PS
            /Helvetica findfont 10 scalefont setfont
            /vorher save def
            /showpage {} def
            /x 5 def
            10 30 moveto (eingebettet) show
            vorher restore
            /x where { pop (x bleibt) } { (x weg) } ifelse 10 10 moveto show
            showpage
            10 10 moveto (zwei) show showpage
            """;

        // /x is defined after save, so restore removes it, where finds nothing and (x weg) is
        // shown. The empty showpage is removed too, so the later showpage emits page one with both
        // strings, and the last line adds page two.
        string inhalt = Inflated(PostScriptToPdf.Convert(ps));

        Assert.Contains("(eingebettet) Tj", inhalt);
        Assert.Contains("(x weg) Tj", inhalt);
        Assert.Equal(2, Regex.Matches(inhalt, @"/Type\s*/Page\b").Count);
    }

    [Fact]
    public void PsToDocx_UnlesbaresPostScript_GibtLeeresDocxMitHinweis()
    {
        // An unknown operator makes the PostScript unreadable; the result has no pages and lists
        // the skipped source once.
        var ergebnis = PostScriptToDocx.Convert("%!PS\n1 2 3 unbekannt\n");

        Assert.Equal(0, ergebnis.PageCount);
        Assert.Equal(new[] { "PostScript(unparsable)" }, ergebnis.Skipped);
    }

    [Fact]
    public void Bilddaten_AusCurrentfile_WerdenErstBeimLesenGeholt()
    {
        // The filter is made inside the dictionary, before "image" and its data: the data must be
        // read where image stands, and the program goes on after the data.
        const string ps = """
            %!PS
            gsave 100 100 translate 40 40 scale
            /DeviceGray setcolorspace
            << /ImageType 1 /Width 2 /Height 2 /BitsPerComponent 8 /Decode [0 1]
               /ImageMatrix [2 0 0 -2 0 2] /DataSource currentfile /ASCIIHexDecode filter >> image
            00ff ff00>
            grestore
            /Courier findfont 10 scalefont setfont 10 10 moveto (danach) show
            2 2 8 [2 0 0 -2 0 2] currentfile /ASCII85Decode filter image
            s8W-!~>
            showpage
            """;

        string inhalt = Inflated(PostScriptToPdf.Convert(ps));

        // translate 100 100 followed by scale 40 40 is expected as one matrix with scale 40 and
        // offset 100 100.
        Assert.Contains("40 0 0 40 100 100 cm", inhalt);
        // One Do is expected for each image operator: the dictionary form and the five-operand
        // form.
        Assert.Equal(2, Regex.Matches(inhalt, @"/Im\d+ Do").Count);
        // This text is drawn only if reading resumed directly after each inline data block.
        Assert.Contains("(danach) Tj", inhalt);
    }

    [Fact]
    public void Type1Schrift_AusEexecAbschnitt_WirdAlsGlyphenpfadGefuellt()
    {
        // A square glyph: 0 500 hsbw 100 100 rmoveto 300 0 rlineto 0 300 rlineto -300 0 rlineto
        // closepath endchar, charstrings unencrypted (lenIV -1); the private part behind eexec.
        const string klartext = """
            dup /Private 8 dict dup begin /lenIV -1 def /Subrs 0 array def end put
            dup /CharStrings 2 dict dup begin
              /.notdef <8B8B0D0E> def
              /A <8BF8880DEFEF15F7C08B058BF7C005FBC08B05090E> def
            end put
            /Quadrat exch definefont pop
            mark currentfile closefile
            """;
        // Builds the font. A clear-text dictionary has an Encoding that maps only code 65 to /A,
        // eexec switches to the encrypted hex section, and 8 lines of 64 zeros plus cleartomark
        // follow, the usual Type 1 trailer.
        string ps = "%!PS\n10 dict begin /FontType 1 def /FontName /Quadrat def /PaintType 0 def\n"
            + "/FontMatrix [0.001 0 0 0.001 0 0] def /FontBBox [0 0 500 500] def\n"
            + "/Encoding 256 array 0 1 255 { 1 index exch /.notdef put } for dup 65 /A put def\n"
            + "currentdict end currentfile eexec\n"
            + Eexec(klartext + "\n") + "\n"
            + string.Concat(Enumerable.Repeat(new string('0', 64) + "\n", 8)) + "cleartomark\n"
            + "/Quadrat findfont 100 scalefont setfont 100 100 moveto (AA) show 0 0 moveto (A) stringwidth rlineto stroke showpage\n";

        string inhalt = Inflated(PostScriptToPdf.Convert(ps));

        // The glyph square runs from 100 to 400 in glyph units. It scales by 0.001 × 100 = 0.1 to
        // 10..40 and is moved to the current point 100 100, giving 110..140.
        Assert.Matches(@"110 110 m\s+140 110 l\s+140 140 l\s+110 140 l\s+h\s+f", inhalt);
        // hsbw gives an advance of 500 units, which is 50 at this size, so the second A starts at
        // 150 and its square at 160 110.
        Assert.Matches(@"160 110 m\s+190 110 l", inhalt);
        // stringwidth of one A is 50 0, so rlineto from 0 0 draws to 50 0 and the stroke shows the
        // advance width.
        Assert.Matches(@"0 0 m\s+50 0 l\s+S", inhalt);
    }

    [Fact]
    public void Verlauf_UndKachelmuster_WerdenAufDieFlaecheBeschnitten()
    {
        const string ps = """
            %!PS
            << /ShadingType 2 /ColorSpace /DeviceRGB /Coords [0 0 100 0]
               /Function << /FunctionType 2 /Domain [0 1] /C0 [1 0 0] /C1 [0 0 1] /N 1 >> >>
            gsave 0 0 100 50 rectclip shfill grestore
            << /PatternType 1 /PaintType 1 /TilingType 1 /BBox [0 0 10 10] /XStep 10 /YStep 10
               /PaintProc { pop 0 1 0 setrgbcolor 0 0 5 5 rectfill } >> matrix makepattern setpattern
            200 200 20 20 rectfill
            showpage
            """;

        string inhalt = Inflated(PostScriptToPdf.Convert(ps));

        // The shading dictionary is kept in the PDF as an axial shading.
        Assert.Matches(@"/ShadingType\s*2", inhalt);
        // The clip rectangle's path is closed and made the clipping path (W n) before the shading
        // is painted.
        Assert.Matches(@"100 50 l\s+0 50 l\s+h\s+W n\s+/Sh\d+ sh", inhalt);
        // The 20 by 20 area, stepped by 10, covers 2 by 2 tiles; the test expects four green fills
        // from the PaintProc.
        Assert.Equal(4, Regex.Matches(inhalt, @"0 1 0 rg").Count);
        // The pattern fill is bounded by clipping to the rectangle 200 200 20 20.
        Assert.Matches(@"200 200 m\s+220 200 l\s+220 220 l\s+200 220 l\s+h\s+W n", inhalt);
    }

    /// <summary>Encrypts a Type 1 eexec section (key 55665, four leading bytes) as hex text.</summary>
    private static string Eexec(string klartext)
    {
        // Four leading bytes are placed before the plain text, as the summary describes for an
        // eexec section.
        byte[] klar = [0, 0, 0, 0, .. Encoding.Latin1.GetBytes(klartext)];
        var hex = new StringBuilder();
        // r is the running key. Each cipher byte is the plain byte XOR the high byte of r, and r
        // is then advanced from that cipher byte with the fixed multiplier and addend. Every
        // output byte therefore depends on all bytes before it.
        ushort r = 55665;
        for (int i = 0; i < klar.Length; i++)
        {
            byte c = (byte)(klar[i] ^ (r >> 8));
            r = unchecked((ushort)((c + r) * 52845 + 22719));
            hex.Append(c.ToString("x2"));
            // Starts a new line after every 32 bytes, which is 64 hex characters.
            if (i % 32 == 31) hex.Append('\n');
        }
        return hex.ToString();
    }

    /// <summary>The PDF as text with every Flate stream inflated.</summary>
    internal static string Inflated(byte[] pdf)
    {
        string roh = Encoding.Latin1.GetString(pdf);
        var alles = new StringBuilder(roh);
        // Each match marks a possible stream start; the data is taken up to the next endstream.
        foreach (Match m in Regex.Matches(roh, @"stream\r?\n"))
        {
            int start = m.Index + m.Length;
            int ende = roh.IndexOf("endstream", start, StringComparison.Ordinal);
            // A match with no endstream after it is skipped.
            if (ende < 0) continue;
            try
            {
                // Spans that are not zlib data, such as uncompressed streams, make ZLibStream
                // throw InvalidDataException. The exception is swallowed, so only Flate streams
                // add text.
                using var z = new ZLibStream(new MemoryStream(pdf, start, ende - start), CompressionMode.Decompress);
                using var o = new MemoryStream();
                z.CopyTo(o);
                // The decompressed text is appended after the raw file, so assertions see both.
                alles.Append('\n').Append(Encoding.Latin1.GetString(o.ToArray()));
            }
            catch (InvalidDataException)
            {
            }
        }
        return alles.ToString();
    }
}
