/*
 * Draws caption text as a grayscale bitmap using a fixed block font. Each glyph is a grid of seven
 * row patterns in which '#' marks a filled cell. RasterizeText upper-cases each character and
 * looks up its rows in GlyphMap. It merges each horizontal run of filled cells into one rectangle
 * scaled to the requested height, and lets GlyphRasterizer.Fill turn all the rectangles into
 * pixels. GlyphMap is built once from StringTable row strings when the class is first used.
 */
using AlnoTo.Barcode;
using AlnoTo.Fonts;
using AlnoTo.Imaging;
using AlnoTo.Layout.Barcode;
using AlnoTo.Resources;
using System;
using System.Collections.Generic;

namespace DotMatrix;

internal static class DotMatrixFont
{
    /// <summary>
    /// Only the first five pattern characters in a row are read; any beyond that are ignored.
    /// </summary>
    private const int  MaxColumns = 5;
    /// <summary>
    /// Cell size is the requested height divided by this, so a glyph with exactly seven rows fills
    /// the full height.
    /// </summary>
    private const int  RowCount = 7;
    /// <summary>
    /// Each character takes six cells horizontally: up to five pattern columns plus one blank
    /// spacing column.
    /// </summary>
    private const int  CellAdvance = 6;

    internal static (int Width, int Height, byte[] Pixels) RasterizeText(string text, double height)
    {
        // Empty text and any height that is not a finite positive number give a zero-size bitmap,
        // which the PNG writer skips.
        if (string.IsNullOrEmpty(text) || !double.IsFinite(height) || height <= 0)
            return (0, 0, Array.Empty<byte>());
        // A 14-pixel height gives 2-pixel cells, so each character is 12 pixels wide including its
        // spacing column.
        double cellSize = height / RowCount;
        var polygons = new List<(double X, double Y)[]>();
        for ( var index = 0; index < text.Length; index++)
        {
            // The origin depends only on the character's index, so a character without a glyph
            // still takes its place and leaves a blank cell. A space is handled this way.
            var originColumn = index * CellAdvance;
            // Lower-case letters are drawn with the upper-case glyphs. Characters with no entry
            // after upper-casing produce no rectangles.
            if (!GlyphMap.TryGetValue(char.ToUpperInvariant(text[index]), out var rows))
                continue;
            for ( var row = 0; row < rows.Length; row++)
            {
                var pattern = rows[row];
                var column = 0;
                // Cells that are not '#', including positions past the end of a short pattern, are
                // stepped over one at a time.
                for (;column < MaxColumns;)
                {
                    if (column >= pattern.Length || pattern[column] != '#')
                    {
                        column++;
                        continue;
                    }
                    var runStart = column;
                    // Gathers a run of adjacent filled cells so that one rectangle covers them
                    // all, instead of one rectangle per cell.
                    while (column < MaxColumns && column < pattern.Length && pattern[column] == '#')
                        column++;
                    // Rectangle edges are in pixels. With 2-pixel cells, a run covering columns 1
                    // to 3 of the second character on row 0 spans x = (6 + 1) * 2 = 14 to (6 + 4)
                    // * 2 = 20 and y = 0 to 2.
                    var left = (originColumn + runStart) * cellSize;
                    var right = (originColumn + column) * cellSize;
                    var top = row * cellSize;
                    var bottom = (row + 1) * cellSize;
                    polygons.Add(new[]
                    {
                        (left, top),
                        (right, top),
                        (right, bottom),
                        (left, bottom)
                    });
                }
            }
        }
        // The width stops at the last character's fifth column and drops its trailing spacing
        // column. For "AB" at 14 pixels this is ceil((12 - 1) * 2) = 22, which equals the furthest
        // right edge possible, (6 + 5) * 2.
        var width = (int) Math.Ceiling(((text.Length * CellAdvance) - 1) * cellSize);
        // The bitmap height is the requested height rounded up, and rows are not checked against
        // it.
        var pixelHeight = (int) Math.Ceiling(height);
        if (width <= 0 || pixelHeight <= 0)
            return (0, 0, Array.Empty<byte>());
        // The result has width times pixelHeight entries, laid out row by row. The PNG writer
        // reads it that way and inks entries of 128 or more.
        var pixels = GlyphRasterizer.Fill(polygons, width, pixelHeight, 0, 0, false);
        return (width, pixelHeight, pixels);
    }

    /// <summary>
    /// Builds the character-to-rows table. Each entry is seven row strings taken from StringTable,
    /// and many glyphs share the same entries. Editing one StringTable row therefore changes every
    /// glyph that references it.
    /// </summary>
    private static Dictionary<char, string[]> BuildGlyphs()
    {
        GlyphTable table;
        table.Glyphs = new Dictionary<char, string[]>();
        // Digits come first; each has seven rows, matching RowCount, so it spans the full caption
        // height.
        AddGlyph('0', new[]
        {
            StringTable.GetString19(),
            StringTable.GetString20(),
            StringTable.GetString21(),
            StringTable.GetString22(),
            StringTable.GetString23(),
            StringTable.GetString20(),
            StringTable.GetString19()
        }, ref table);
        AddGlyph('1', new[]
        {
            StringTable.GetString24(),
            StringTable.GetString25(),
            StringTable.GetString24(),
            StringTable.GetString24(),
            StringTable.GetString24(),
            StringTable.GetString24(),
            StringTable.GetString19()
        }, ref table);
        AddGlyph('2', new[]
        {
            StringTable.GetString19(),
            StringTable.GetString20(),
            StringTable.GetString26(),
            StringTable.GetString27(),
            StringTable.GetString24(),
            StringTable.GetString28(),
            StringTable.GetString29()
        }, ref table);
        AddGlyph('3', new[]
        {
            StringTable.GetString29(),
            StringTable.GetString27(),
            StringTable.GetString24(),
            StringTable.GetString27(),
            StringTable.GetString26(),
            StringTable.GetString20(),
            StringTable.GetString19()
        }, ref table);
        AddGlyph('4', new[]
        {
            StringTable.GetString27(),
            StringTable.GetString30(),
            StringTable.GetString31(),
            StringTable.GetString32(),
            StringTable.GetString29(),
            StringTable.GetString27(),
            StringTable.GetString27()
        }, ref table);
        AddGlyph('5', new[]
        {
            StringTable.GetString29(),
            StringTable.GetString33(),
            StringTable.GetString34(),
            StringTable.GetString26(),
            StringTable.GetString26(),
            StringTable.GetString20(),
            StringTable.GetString19()
        }, ref table);
        AddGlyph('6', new[]
        {
            StringTable.GetString30(),
            StringTable.GetString28(),
            StringTable.GetString33(),
            StringTable.GetString34(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString19()
        }, ref table);
        AddGlyph('7', new[]
        {
            StringTable.GetString29(),
            StringTable.GetString26(),
            StringTable.GetString27(),
            StringTable.GetString24(),
            StringTable.GetString28(),
            StringTable.GetString28(),
            StringTable.GetString28()
        }, ref table);
        AddGlyph('8', new[]
        {
            StringTable.GetString19(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString19(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString19()
        }, ref table);
        AddGlyph('9', new[]
        {
            StringTable.GetString19(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString35(),
            StringTable.GetString26(),
            StringTable.GetString27(),
            StringTable.GetString25()
        }, ref table);
        // Only upper-case letters are stored; lookups upper-case their input first, so lower-case
        // text reaches these entries too.
        AddGlyph('A', new[]
        {
            StringTable.GetString19(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString29(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString20()
        }, ref table);
        AddGlyph('B', new[]
        {
            StringTable.GetString34(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString34(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString34()
        }, ref table);
        AddGlyph('C', new[]
        {
            StringTable.GetString19(),
            StringTable.GetString20(),
            StringTable.GetString33(),
            StringTable.GetString33(),
            StringTable.GetString33(),
            StringTable.GetString20(),
            StringTable.GetString19()
        }, ref table);
        AddGlyph('D', new[]
        {
            StringTable.GetString36(),
            StringTable.GetString32(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString32(),
            StringTable.GetString36()
        }, ref table);
        AddGlyph('E', new[]
        {
            StringTable.GetString29(),
            StringTable.GetString33(),
            StringTable.GetString33(),
            StringTable.GetString34(),
            StringTable.GetString33(),
            StringTable.GetString33(),
            StringTable.GetString29()
        }, ref table);
        AddGlyph('F', new[]
        {
            StringTable.GetString29(),
            StringTable.GetString33(),
            StringTable.GetString33(),
            StringTable.GetString34(),
            StringTable.GetString33(),
            StringTable.GetString33(),
            StringTable.GetString33()
        }, ref table);
        AddGlyph('G', new[]
        {
            StringTable.GetString19(),
            StringTable.GetString20(),
            StringTable.GetString33(),
            StringTable.GetString37(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString35()
        }, ref table);
        AddGlyph('H', new[]
        {
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString29(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString20()
        }, ref table);
        AddGlyph('I', new[]
        {
            StringTable.GetString19(),
            StringTable.GetString24(),
            StringTable.GetString24(),
            StringTable.GetString24(),
            StringTable.GetString24(),
            StringTable.GetString24(),
            StringTable.GetString19()
        }, ref table);
        AddGlyph('J', new[]
        {
            StringTable.GetString38(),
            StringTable.GetString27(),
            StringTable.GetString27(),
            StringTable.GetString27(),
            StringTable.GetString27(),
            StringTable.GetString32(),
            StringTable.GetString25()
        }, ref table);
        AddGlyph('K', new[]
        {
            StringTable.GetString20(),
            StringTable.GetString32(),
            StringTable.GetString39(),
            StringTable.GetString40(),
            StringTable.GetString39(),
            StringTable.GetString32(),
            StringTable.GetString20()
        }, ref table);
        AddGlyph('L', new[]
        {
            StringTable.GetString33(),
            StringTable.GetString33(),
            StringTable.GetString33(),
            StringTable.GetString33(),
            StringTable.GetString33(),
            StringTable.GetString33(),
            StringTable.GetString29()
        }, ref table);
        AddGlyph('M', new[]
        {
            StringTable.GetString20(),
            StringTable.GetString41(),
            StringTable.GetString22(),
            StringTable.GetString22(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString20()
        }, ref table);
        AddGlyph('N', new[]
        {
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString23(),
            StringTable.GetString22(),
            StringTable.GetString21(),
            StringTable.GetString20(),
            StringTable.GetString20()
        }, ref table);
        AddGlyph('O', new[]
        {
            StringTable.GetString19(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString19()
        }, ref table);
        AddGlyph('P', new[]
        {
            StringTable.GetString34(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString34(),
            StringTable.GetString33(),
            StringTable.GetString33(),
            StringTable.GetString33()
        }, ref table);
        AddGlyph('Q', new[]
        {
            StringTable.GetString19(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString22(),
            StringTable.GetString32(),
            StringTable.GetString42()
        }, ref table);
        AddGlyph('R', new[]
        {
            StringTable.GetString34(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString34(),
            StringTable.GetString39(),
            StringTable.GetString32(),
            StringTable.GetString20()
        }, ref table);
        AddGlyph('S', new[]
        {
            StringTable.GetString35(),
            StringTable.GetString33(),
            StringTable.GetString33(),
            StringTable.GetString19(),
            StringTable.GetString26(),
            StringTable.GetString26(),
            StringTable.GetString34()
        }, ref table);
        AddGlyph('T', new[]
        {
            StringTable.GetString29(),
            StringTable.GetString24(),
            StringTable.GetString24(),
            StringTable.GetString24(),
            StringTable.GetString24(),
            StringTable.GetString24(),
            StringTable.GetString24()
        }, ref table);
        AddGlyph('U', new[]
        {
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString19()
        }, ref table);
        AddGlyph('V', new[]
        {
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString31(),
            StringTable.GetString24()
        }, ref table);
        AddGlyph('W', new[]
        {
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString22(),
            StringTable.GetString22(),
            StringTable.GetString41(),
            StringTable.GetString20()
        }, ref table);
        AddGlyph('X', new[]
        {
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString31(),
            StringTable.GetString24(),
            StringTable.GetString31(),
            StringTable.GetString20(),
            StringTable.GetString20()
        }, ref table);
        AddGlyph('Y', new[]
        {
            StringTable.GetString20(),
            StringTable.GetString20(),
            StringTable.GetString31(),
            StringTable.GetString24(),
            StringTable.GetString24(),
            StringTable.GetString24(),
            StringTable.GetString24()
        }, ref table);
        AddGlyph('Z', new[]
        {
            StringTable.GetString29(),
            StringTable.GetString26(),
            StringTable.GetString27(),
            StringTable.GetString24(),
            StringTable.GetString28(),
            StringTable.GetString33(),
            StringTable.GetString29()
        }, ref table);
        // Only the punctuation added from here on has glyphs. Any other character, including
        // space, renders as an empty cell.
        AddGlyph('-', new[]
        {
            StringTable.GetString43(),
            StringTable.GetString43(),
            StringTable.GetString43(),
            StringTable.GetString29(),
            StringTable.GetString43(),
            StringTable.GetString43(),
            StringTable.GetString43()
        }, ref table);
        AddGlyph('.', new[]
        {
            StringTable.GetString43(),
            StringTable.GetString43(),
            StringTable.GetString43(),
            StringTable.GetString43(),
            StringTable.GetString43(),
            StringTable.GetString25(),
            StringTable.GetString25()
        }, ref table);
        AddGlyph('$', new[]
        {
            StringTable.GetString24(),
            StringTable.GetString35(),
            StringTable.GetString39(),
            StringTable.GetString19(),
            StringTable.GetString44(),
            StringTable.GetString34(),
            StringTable.GetString24()
        }, ref table);
        AddGlyph('/', new[]
        {
            StringTable.GetString26(),
            StringTable.GetString27(),
            StringTable.GetString27(),
            StringTable.GetString24(),
            StringTable.GetString28(),
            StringTable.GetString28(),
            StringTable.GetString33()
        }, ref table);
        AddGlyph('+', new[]
        {
            StringTable.GetString43(),
            StringTable.GetString24(),
            StringTable.GetString24(),
            StringTable.GetString29(),
            StringTable.GetString24(),
            StringTable.GetString24(),
            StringTable.GetString43()
        }, ref table);
        AddGlyph('%', new[]
        {
            StringTable.GetString23(),
            StringTable.GetString23(),
            StringTable.GetString27(),
            StringTable.GetString24(),
            StringTable.GetString28(),
            StringTable.GetString21(),
            StringTable.GetString21()
        }, ref table);
        AddGlyph('*', new[]
        {
            StringTable.GetString43(),
            StringTable.GetString22(),
            StringTable.GetString19(),
            StringTable.GetString29(),
            StringTable.GetString19(),
            StringTable.GetString22(),
            StringTable.GetString43()
        }, ref table);
        // The parentheses are the last entries. Adding a new glyph needs only another AddGlyph
        // call with its row strings, ideally seven to fill the height.
        AddGlyph('(', new[]
        {
            StringTable.GetString30(),
            StringTable.GetString28(),
            StringTable.GetString33(),
            StringTable.GetString33(),
            StringTable.GetString33(),
            StringTable.GetString28(),
            StringTable.GetString30()
        }, ref table);
        AddGlyph(')', new[]
        {
            StringTable.GetString25(),
            StringTable.GetString27(),
            StringTable.GetString26(),
            StringTable.GetString26(),
            StringTable.GetString26(),
            StringTable.GetString27(),
            StringTable.GetString25()
        }, ref table);
        // The returned dictionary is stored in GlyphMap and is only read after that.
        return table.Glyphs;
    }

    /// <summary>
    /// The static initializer calls BuildGlyphs once, before any lookup. BuildGlyphs depends only
    /// on StringTable and the const fields, so its place among the declarations does not matter.
    /// </summary>
    private static readonly Dictionary<char, string[]> GlyphMap = BuildGlyphs();

    /// <summary>
    /// Uses the indexer rather than Add, so a repeated character replaces the earlier rows instead
    /// of throwing.
    /// </summary>
    private static void AddGlyph(
      char character,
      string[] rows,
      ref  GlyphTable table)
    {
        table.Glyphs[character] = rows;
    }

    /// <summary>
    /// Carries the dictionary being filled between BuildGlyphs and AddGlyph, which receives it by
    /// ref.
    /// </summary>
    private struct GlyphTable
    {
        public Dictionary<char, string[]> Glyphs;
    }
}
