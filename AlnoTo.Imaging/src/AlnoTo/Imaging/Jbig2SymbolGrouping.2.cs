using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Imaging;

/// <summary>
/// Ordnet erkannte Einzelteile der Textzeilenabsetzung zu
/// (Textbereichs-Wortfolge, ISO/IEC 14492:2001, 6.4 und 6.5.8.2.4).
/// </summary>
public static class Jbig2SymbolGrouping
{
    /// <summary>
    /// Fasst identische Formen in eine gemeinsame Symbolbildung
    /// (ohne Verfeinerung) zusammen.
    /// </summary>
    /// <remarks>
    /// Jedes Zeichen wird mit seiner Bildpunktunterschrift eingetragen;
    /// bildpunktgleiche Zeichen erhalten dieselbe Symbolbildung. Die Formen
    /// werden nach Hoehe und Breite sortiert, die Platzierungen entsprechend
    /// umnummeriert.
    /// </remarks>
    public static (IReadOnlyList<Jbig2Bitmap> Shapes, IReadOnlyList<(int Idx, int X, int Y)> Placements)
        Group(IReadOnlyList<Jbig2Component> components)
    {
        ArgumentNullException.ThrowIfNull(components);
        // The comparison is ordinal because keys are matched exactly, character by character.
        var indexByKey = new Dictionary<string,int>(StringComparer.Ordinal);
        var shapes = new List<Jbig2Bitmap>();
        var raw = new List<(int Idx, int X, int Y)>();
        foreach (var c in components)
        {
            var key = Schluessel(c.Bitmap);
            // The first occurrence of a shape becomes its representative bitmap.
            if (!indexByKey.TryGetValue(key, out var i))
            {
                i = shapes.Count;
                indexByKey[key] = i;
                shapes.Add(c.Bitmap);
            }
            raw.Add((i, c.X, c.Y));
        }
        // Symbole in der Reihenfolge von Hoehenklasse und Breite
        var order = Enumerable.Range(0, shapes.Count)
            .OrderBy(i => shapes[i].Height).ThenBy(i => shapes[i].Width).ToList();
        var remap = new int[shapes.Count];
        // remap maps the old index to the sorted position. If order is [2, 0, 1], then remap is
        // [1, 2, 0].
        for (var j = 0; j < order.Count; j++) remap[order[j]] = j;
        var sortedShapes = order.Select(i => shapes[i]).ToList();
        var placed = raw.Select(p => (Idx: remap[p.Idx], p.X, p.Y)).ToList();
        return (sortedShapes, placed);
    }

    private static string Schluessel(Jbig2Bitmap bmp)
    {
        var buf = new char[2 + bmp.Width * bmp.Height];
        // The size prefix keeps shapes apart that share a pixel string, such as 2×3 and 3×2.
        buf[0] = (char)bmp.Width; buf[1] = (char)bmp.Height;
        var p = 2;
        for (var y = 0; y < bmp.Height; y++)
            for (var x = 0; x < bmp.Width; x++)
                buf[p++] = bmp.Get(x, y) != 0 ? '1' : '0';
        return new string(buf);
    }
}
