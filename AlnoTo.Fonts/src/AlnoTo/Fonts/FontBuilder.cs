namespace AlnoTo.Fonts;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

using Cff2Charstrings;

using sfnt = SfntTableBuilders;

/// <summary>
/// Assembles a TrueType or OpenType/CFF font from a set of named glyphs.
/// </summary>
/// <remarks>
/// <para>
/// A <c>.notdef</c> glyph (the fallback glyph used when a required glyph is missing)
/// is inserted at index 0 unless the first added glyph is already named <c>.notdef</c>.
/// </para>
/// <para>
/// Add glyphs via <see cref="AddGlyph"/>, then call <see cref="BuildTrueType"/> or
/// <see cref="BuildOpenTypeCff"/> to produce the font bytes.
/// </para>
/// </remarks>
public sealed class FontBuilder
{
    private readonly List<FontGlyphDefinition> glyphs = [];

    /// <summary>
    /// Gets or sets the number of font design units per em.
    /// <para><b>Valid range:</b> 16 – 16384 inclusive.</para>
    /// <para><b>Default:</b> 1000 (PostScript outline convention).</para>
    /// </summary>
    public int UnitsPerEm { get; set; } = 1000;

    /// <summary>
    /// Gets or sets the font family name. Used in both the SFNT <c>name</c> table
    /// and the CFF font data.
    /// <para><b>Format:</b> A printable ASCII string, typically the family name.</para>
    /// <para><b>Default:</b> <c>"Unknown"</c>.</para>
    /// </summary>
    public string FamilyName { get; set; } = "Unknown";

    /// <summary>
    /// Gets or sets the typographic ascender height in font design units.
    /// Represents the distance from the baseline to the top of the highest ascender glyph.
    /// <para><b>Default:</b> 800 (80% of 1000 em).</para>
    /// </summary>
    public int Ascender { get; set; } = 800;

    /// <summary>
    /// Gets or sets the typographic descender depth in font design units.
    /// Represents the distance from the baseline to the bottom of the lowest descender glyph.
    /// Conventionally a <b>negative</b> value (below the baseline).
    /// <para><b>Default:</b> -200 (20% below the 1000 em baseline).</para>
    /// </summary>
    public int Descender { get; set; } = -200;

    /// <summary>Gets the glyphs added so far, in registration order.</summary>
    public IReadOnlyList<FontGlyphDefinition> Glyphs => glyphs;

    /// <summary>Adds a glyph. Returns this for fluent chaining.</summary>
    public FontBuilder AddGlyph(string name, int? unicode, GlyphPath path, int advanceWidth)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(path);

        // Nothing is validated here: duplicate names or code points and any advance width are
        // accepted, and the cmap keeps the first mapping per code point.
        glyphs.Add(new(name, unicode, path, advanceWidth));
        return this;
    }

    /// <summary>
    /// Builds a TrueType (TrueType 1.0) font with glyf + loca outlines.
    /// </summary>
    public byte[] BuildTrueType(double tolerance = .5)
    {
        var glyphDefs = PrepareGlyphList();
        var glyfData = new List<byte[]>(glyphDefs.Count);

        foreach (var glyph in glyphDefs)
        {
            glyfData.Add(FontWriter.BuildSimpleGlyph(glyph.Path, tolerance));
        }

        // The maxp limits come from the encoded glyf records, not from the source paths.
        var maxPoints = 0;
        var maxContours = 0;
        foreach (var bytes in glyfData)
        {
            var (points, contours) = FontWriter.ReadGlyphContourInfo(bytes);
            maxPoints = Math.Max(maxPoints, points);
            maxContours = Math.Max(maxContours, contours);
        }

        // 1 selects 32-bit loca offsets in head, so the loca built below has to use the same
        // width.
        var tables = BuildCommonSfntTables(glyphDefs, 1);
        // Bytes 2–3 of a glyf record hold the glyph's xMin; records under 4 bytes get 0.
        var lsbValues = glyfData.ConvertAll(bytes => bytes.Length < 4 ? (short)0 : BinaryPrimitives.ReadInt16BigEndian(bytes.AsSpan(2)));

        // The common hmtx derives lsb from rounded path bounds; this replacement makes lsb match
        // the xMin actually stored in glyf.
        tables.RemoveAll(table => table.Item1 == "hmtx");
        tables.Add(("hmtx", sfnt.Hmtx(glyphDefs.ConvertAll(glyph => glyph.AdvanceWidth), lsbValues.ConvertAll(value => (int)value))));
        tables.Add(("maxp", FontWriter.BuildMaxpTable(glyphDefs.Count, maxPoints, maxContours)));
        tables.Add(("glyf", FontWriter.ConcatenateBytes(glyfData)));
        tables.Add(("loca", FontWriter.BuildLocaTable(glyfData)));

        return SfntWriter.Write(0x00010000, tables);
    }

    /// <summary>
    /// Builds an OpenType/CFF font with charstrings + hmtx + minimal OpenType tables.
    /// </summary>
    /// <remarks>
    /// The output contains <c>CFF </c>, <c>maxp</c> (version 0.5 — no TrueType outline
    /// data), and the standard <c>head</c>, <c>hhea</c>, <c>hmtx</c>, <c>cmap</c>,
    /// <c>name</c>, <c>OS/2</c> and <c>post</c> tables, but <b>no</b> <c>loca</c> or <c>glyf</c>.
    /// </remarks>
    public byte[] BuildOpenTypeCff()
    {
        var glyphDefs = PrepareGlyphList();
        var charstrings = new List<byte[]>(glyphDefs.Count);

        foreach (var glyph in glyphDefs)
        {
            charstrings.Add(FontWriter.BuildCharString(glyph.Path, glyph.AdvanceWidth));
        }

        // Glyph 0 is left out of the CFF names, so this list has one entry fewer than the
        // charstrings.
        var glyphNames = glyphDefs.Skip(1).Select(glyph => glyph.Name).ToList();

        // This flavour has no loca table, so the loca format passed is 0.
        var tables = BuildCommonSfntTables(glyphDefs, 0);
        tables.Add(("maxp", sfnt.Maxp05(glyphDefs.Count)));
        tables.Add(("CFF ", FontWriter.BuildFontFile(charstrings, FamilyName, glyphNames)));

        // This is the sfnt version for CFF outlines, distinct from the 0x00010000 written by
        // BuildTrueType.
        return SfntWriter.Write(0x4F54544F, tables);
    }

    private List<FontGlyphDefinition> PrepareGlyphList()
    {
        if (glyphs.Count == 0)
        {
            throw new InvalidOperationException("No glyphs added. Call AddGlyph() at least once.");
        }

        // The properties are only checked here, at build time; the setters accept any value.
        if (UnitsPerEm < 16 || UnitsPerEm > 16384)
        {
            throw new InvalidOperationException($"UnitsPerEm must be in [16, 16384], got {UnitsPerEm}.");
        }

        if (Ascender <= Descender)
        {
            throw new InvalidOperationException("Ascender must be greater than Descender.");
        }

        var list = new List<FontGlyphDefinition>(glyphs.Count + 1);

        // .notdef: synthesised if the first registered glyph isn't already named .notdef.
        if (glyphs[0].Name != ".notdef")
        {
            // The synthesised .notdef is empty and advances half an em, for example 500 at the
            // default 1000 units.
            list.Add(new(".notdef", null, new(), UnitsPerEm / 2));
        }

        list.AddRange(glyphs);

        // The count includes a synthesised .notdef, so 65535 added glyphs without their own
        // .notdef are rejected.
        if (list.Count > 65535)
        {
            throw new InvalidOperationException("Too many glyphs (max 65535).");
        }

        return list;
    }

    private List<(string, byte[])> BuildCommonSfntTables(List<FontGlyphDefinition> glyphDefs, int indexToLocFormat)
    {
        var advances = glyphDefs.ConvertAll(glyph => glyph.AdvanceWidth);
        // Floor(x + .5) rounds halves up: 12.5 gives 13 and -12.5 gives -12.
        var lsbValues = glyphDefs.ConvertAll(glyph => (int)Math.Floor(glyph.Path.IsEmpty ? 0 : glyph.Path.Bounds().Item1 + .5));

        var minX = int.MaxValue;
        var minY = int.MaxValue;
        var maxX = int.MinValue;
        var maxY = int.MinValue;
        var hadGeometry = false;

        foreach (var glyph in glyphDefs)
        {
            if (glyph.Path.IsEmpty)
            {
                continue;
            }

            var b = glyph.Path.Bounds();
            hadGeometry = true;

            // Mins are floored and maxes ceiled so the font box encloses every glyph; for example,
            // 10.2–99.1 becomes 10–100.
            minX = Math.Min(minX, (int)Math.Floor(b.Item1));
            minY = Math.Min(minY, (int)Math.Floor(b.Item2));
            maxX = Math.Max(maxX, (int)Math.Ceiling(b.Item3));
            maxY = Math.Max(maxY, (int)Math.Ceiling(b.Item4));
        }

        // Without any outline, the int.MaxValue and int.MinValue starting values would reach head,
        // so all four are zeroed.
        if (!hadGeometry)
        {
            minX = minY = maxX = maxY = 0;
        }

        // cmap: first glyph wins for each code point.
        var cmapMap = new Dictionary<int, int>();
        // Starting at 1 keeps glyph 0 out of cmap, even a supplied .notdef that has a code point.
        for (var index = 1; index < glyphDefs.Count; index++)
        {
            if (glyphDefs[index].Unicode is int cp && !cmapMap.ContainsKey(cp))
            {
                cmapMap[cp] = index;
            }
        }

        var tables = new List<(string, byte[])>(7)
        {
            ("head", sfnt.Head(UnitsPerEm, indexToLocFormat, minX, minY, maxX, maxY)),
            ("hhea", sfnt.Hhea(Ascender, Descender, glyphDefs.Count, advances.Count == 0 ? 0 : advances.Max())),
            ("hmtx", sfnt.Hmtx(advances, lsbValues)),
            ("cmap", sfnt.CmapFormat4(cmapMap)),
            ("name", sfnt.Name(FamilyName)),
            ("OS/2", sfnt.Os2(Ascender, Descender)),
            ("post", sfnt.Post30())
        };

        return tables;
    }
}
