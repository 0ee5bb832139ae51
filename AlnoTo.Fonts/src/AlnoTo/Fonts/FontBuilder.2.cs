using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Fonts;

/// <summary>Baut aus selbst definierten Glyphen eine Schrift.  Zwei Wege: <see cref="BuildTrueType" /> schreibt TrueType-Umrisse (<c>glyf</c>/<c>loca</c>); <see cref="BuildOpenTypeCff" /> schreibt dieselben Umrisse als OpenType-CFF-Schrift mit einer <c>CFF </c>-Tabelle.</summary>
/// <remarks>Beide Wege liefern die gemeinsamen Tabellen <c>head</c>, <c>hhea</c>, <c>hmtx</c>, <c>cmap</c>, <c>name</c>, <c>OS/2</c> und <c>post</c> sowie eine <c>maxp</c>-Tabelle.  Ist die erste Glyphe nicht <c>.notdef</c>, wird eine leere <c>.notdef</c> mit halber Geviertbreite vorangestellt.</remarks>
/// <example>
/// <code language="csharp">
/// var font = new FontBuilder().AddGlyph("A", 0x41, new GlyphPath(), 500).BuildOpenTypeCff();
/// </code>
/// </example>
public sealed class FontBuilder
{
    private readonly List<FontGlyphDefinition> _glyphs = new();

    /// <summary>Name der Schriftfamilie, eingetragen in <c>name</c> und <c>CFF </c>.</summary>
    public string FamilyName { get; set; } = "WellavikFont";

    /// <summary>Rastereinheiten je Geviert.</summary>
    public int UnitsPerEm { get; set; } = 1000;

    /// <summary>Oberlaenge des Fonts in Rastereinheiten.</summary>
    public int Ascender { get; set; } = 800;

    /// <summary>Unterlaenge des Fonts in Rastereinheiten.  Negativ.</summary>
    public int Descender { get; set; } = -200;

    /// <summary>Die bisher hinzugefuegten Glyphen in ihrer Reihenfolge.</summary>
    public IReadOnlyList<FontGlyphDefinition> Glyphs => _glyphs;

    /// <summary>Haengt eine Glyphe an die Liste.</summary>
    /// <param name="name">Glyphen-Name; in der CFF-Variante als Glyphenname uebernommen.</param>
    /// <param name="unicode">Codepunkt, dem die Glyphe im eingebetteten <c>cmap</c> zugeordnet wird; <see langword="null" /> bedeutet, der Glyphe ist kein Codepunkt zugeordnet.</param>
    /// <param name="path">Umrisse der Glyphe; ein leerer Pfad fuer eine Glyphe ohne Punkte.</param>
    /// <param name="advanceWidth">Vorschubbreite in Rastereinheiten.</param>
    public FontBuilder AddGlyph(string name, int? unicode, GlyphPath path, int advanceWidth)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(path);
        _glyphs.Add(new FontGlyphDefinition(name, unicode, path, advanceWidth));
        return this;
    }

    /// <summary>Baut die Schrift mit TrueType-Umrissen (<c>glyf</c>-Tabelle, lange <c>loca</c>-Offsets).</summary>
    /// <param name="tolerance">Toleranz beim Umsetzen der Umrisse, durchgereicht an <see cref="GlyphOutlineTables.BuildGlyfEntry" />.</param>
    public byte[] BuildTrueType(double tolerance = 0.5)
    {
        var glyphs = Prepare();
        var glyfs = new List<byte[]>(glyphs.Count);
        foreach (var glyph in glyphs)
        {
            glyfs.Add(GlyphOutlineTables.BuildGlyfEntry(glyph.Path, tolerance));
        }

        var maxPoints = 0;
        var maxContours = 0;
        foreach (var entry in glyfs)
        {
            // maxp 1.0 needs the largest point and contour counts over all glyf entries.
            var (entryPoints, entryContours) = GlyphOutlineTables.GlyfEntryExtent(entry);
            maxPoints = Math.Max(maxPoints, entryPoints);
            maxContours = Math.Max(maxContours, entryContours);
        }

        // indexToLocFormat 1 declares 32-bit loca offsets, matching BuildLocaLong below.
        var tables = CommonTables(glyphs, /* indexToLocFormat */ 1);
        // hmtx wird neu erzeugt: als linke Seitenabstaende dienen die xMin-Werte der glyf-Eintraege.
        var rebuiltHmtx = SfntTableBuilders.Hmtx(
            glyphs.ConvertAll(g => g.AdvanceWidth),
            glyfs.ConvertAll(g => g.Length < 4 ? (short)0 : BinaryPrimitives.ReadInt16BigEndian(g.AsSpan(2))).ConvertAll(v => (int)v));
        // The hmtx table from CommonTables is removed first so that only one hmtx reaches the
        // writer. Side bearings are read from the xMin field at bytes 2–3 of each glyf entry; an
        // entry shorter than 4 bytes (an empty glyph) gets 0.
        tables.RemoveAll(t => t.Tag == "hmtx");
        tables.Add(("hmtx", rebuiltHmtx));
        tables.Add(("maxp", GlyphOutlineTables.Maxp10(glyphs.Count, maxPoints, maxContours)));
        tables.Add(("glyf", GlyphOutlineTables.BuildGlyf(glyfs)));
        tables.Add(("loca", GlyphOutlineTables.BuildLocaLong(glyfs)));
        // 0x00010000 is the sfnt version for TrueType outlines.
        return SfntWriter.Write(0x00010000u, tables);
    }

    /// <summary>Baut die Schrift als OpenType-CFF-Schrift; die Umrisse stehen als
    /// CharStrings in der <c>CFF </c>-Tabelle, die Glyphennamen ab Glyph 1 werden mitgegeben.</summary>
    public byte[] BuildOpenTypeCff()
    {
        var glyphs = Prepare();
        var charStrings = new List<byte[]>(glyphs.Count);
        foreach (var glyph in glyphs)
        {
            charStrings.Add(GlyphOutlineTables.BuildCharString(glyph.Path, glyph.AdvanceWidth));
        }

        // Names start at glyph 1, so .notdef never appears in the custom name list. With glyphs
        // [.notdef, A, B] the list is [A, B].
        var customNames = new List<string>(glyphs.Skip(1).Select(g => g.Name));
        // CFF fonts have no loca, so the format value written to head is 0.
        var tables = CommonTables(glyphs, /* indexToLocFormat */ 0);
        // maxp 0.5 carries only numGlyphs, which is all a CFF font needs.
        tables.Add(("maxp", SfntTableBuilders.Maxp05(glyphs.Count)));
        tables.Add(("CFF ", GlyphOutlineTables.BuildCffTable(charStrings, FamilyName, customNames)));
        // This sfnt version marks CFF outlines, as opposed to 0x00010000 for TrueType.
        return SfntWriter.Write(0x4F54544Fu, tables);
    }

    // Prueft die Einstellungen und stellt bei Bedarf eine leere .notdef-Glyphe voran.
    private List<FontGlyphDefinition> Prepare()
    {
        if (_glyphs.Count == 0)
        {
            throw new InvalidOperationException("Die Schrift traegt keine Glyphen — es gibt nichts zu schreiben.");
        }

        // head stores unitsPerEm; values outside 16..16384 are rejected before any table is
        // written.
        if (UnitsPerEm is < 16 or > 16384)
        {
            throw new InvalidOperationException($"UnitsPerEm = {UnitsPerEm} ist unbrauchbar; die sfnt-Norm laesst 16 bis 16384 zu.");
        }

        if (Ascender <= Descender)
        {
            throw new InvalidOperationException("Die Oberlaenge muss ueber der Unterlaenge liegen.");
        }

        var glyphs = new List<FontGlyphDefinition>(_glyphs.Count + 1);
        // Only the first glyph is checked. A .notdef placed later is kept as an ordinary glyph,
        // and prepending shifts every caller glyph's index by one.
        if (_glyphs[0].Name != ".notdef")
        {
            // With UnitsPerEm 1000 the inserted .notdef advances 500 units.
            glyphs.Add(new FontGlyphDefinition(".notdef", null, new GlyphPath(), UnitsPerEm / 2));
        }

        glyphs.AddRange(_glyphs);
        // The limit is checked after the prepend because numGlyphs is a 16-bit field and the
        // inserted .notdef counts toward it.
        if (glyphs.Count > 65535)
        {
            throw new InvalidOperationException("Eine sfnt-Schrift traegt hoechstens 65535 Glyphen.");
        }

        return glyphs;
    }

    // Tabellen, die beide Wege gemeinsam benoetigen; maxp und die Umrisstabellen fuegt der jeweilige Weg hinzu.
    private List<(string Tag, byte[] Data)> CommonTables(List<FontGlyphDefinition> glyphs, int indexToLocFormat)
    {
        var advanceWidths = glyphs.ConvertAll(g => g.AdvanceWidth);
        // The side bearing rounds xMin half up, so 12.5 becomes 13 and -0.5 becomes 0. An empty
        // path gets 0.
        var leftSideBearings = glyphs.ConvertAll(g => g.Path.IsEmpty ? 0 : (int)Math.Floor(g.Path.Bounds().Item1 + 0.5));

        // Die Abmessungen ergeben sich aus den Umrissen aller Glyphen.
        var xMin = int.MaxValue;
        var yMin = int.MaxValue;
        var xMax = int.MinValue;
        var yMax = int.MinValue;
        var any = false;
        foreach (var glyph in glyphs)
        {
            if (glyph.Path.IsEmpty)
            {
                continue;
            }

            var (gxMin, gyMin, gxMax, gyMax) = glyph.Path.Bounds();
            any = true;
            // Minima are floored and maxima ceiled so the integer box always encloses the
            // outlines. For example, 10.2..99.1 becomes 10..100.
            xMin = Math.Min(xMin, (int)Math.Floor(gxMin));
            yMin = Math.Min(yMin, (int)Math.Floor(gyMin));
            xMax = Math.Max(xMax, (int)Math.Ceiling(gxMax));
            yMax = Math.Max(yMax, (int)Math.Ceiling(gyMax));
        }

        if (!any)
        {
            // When every outline is empty, a zero box is written instead of the int extremes.
            xMin = yMin = xMax = yMax = 0;
        }

        // Codepunkt -> Glyphenindex; bei doppelten Codepunkten gilt die erste Glyphe.
        var codepointToGlyph = new Dictionary<int, int>();
        // Starting at 1 means glyph 0 never receives a codepoint, even if one is set on it.
        for (var i = 1; i < glyphs.Count; i++)
        {
            if (glyphs[i].Unicode is { } codepoint && !codepointToGlyph.ContainsKey(codepoint))
            {
                codepointToGlyph[codepoint] = i;
            }
        }

        return new List<(string Tag, byte[] Data)>
        {
            ("head", SfntTableBuilders.Head(UnitsPerEm, indexToLocFormat, xMin, yMin, xMax, yMax)),
            ("hhea", SfntTableBuilders.Hhea(Ascender, Descender, glyphs.Count, advanceWidths.Count == 0 ? 0 : advanceWidths.Max())),
            ("hmtx", SfntTableBuilders.Hmtx(advanceWidths, leftSideBearings)),
            ("cmap", SfntTableBuilders.CmapFormat4(codepointToGlyph)),
            ("name", SfntTableBuilders.Name(FamilyName)),
            ("OS/2", SfntTableBuilders.Os2(Ascender, Descender)),
            ("post", SfntTableBuilders.Post30()),
        };
    }
}
