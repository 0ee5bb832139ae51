using AlnoTo.Fonts;

namespace Wellavik.PDFTools.Visio;

/// <summary>
/// Die Verlaufsrichtungen der Zelle <c>FillGradientDir</c> 1 bis 13 (0 ist linear): Art und
/// Mittelpunkt des Verlaufs im Rahmen der Form (0..1, Y nach oben).
/// </summary>
internal static class VsdxVerlaufsArten
{
    internal static readonly Dictionary<int, (VsdxGradientKind Kind, double X, double Y)> Tabelle = new()
    {
        [1] = (VsdxGradientKind.Radial, 0, 1), [2] = (VsdxGradientKind.Radial, 1, 1),
        [3] = (VsdxGradientKind.Radial, .5, .5), [4] = (VsdxGradientKind.Radial, 0, 0),
        [5] = (VsdxGradientKind.Radial, 1, 0),
        [6] = (VsdxGradientKind.Rectangle, 0, 1), [7] = (VsdxGradientKind.Rectangle, 1, 1),
        [8] = (VsdxGradientKind.Rectangle, .5, .5), [9] = (VsdxGradientKind.Rectangle, 0, 0),
        [10] = (VsdxGradientKind.Rectangle, 1, 0),
        [11] = (VsdxGradientKind.Shape, .5, .5), [12] = (VsdxGradientKind.Shape, .5, .5),
        [13] = (VsdxGradientKind.Shape, .5, .5),
    };

    /// <summary>Die Richtung zu Art und Mittelpunkt; null, wenn keine Visio-Art passt.</summary>
    internal static int? Richtung(VsdxGradientKind art, double x, double y)
    {
        foreach (var (nummer, eintrag) in Tabelle)
            if (eintrag.Kind == art && Math.Abs(eintrag.X - x) < 1e-6 && Math.Abs(eintrag.Y - y) < 1e-6)
                return nummer;
        return null;
    }
}

/// <summary>Die Dateiendung zu Bilddaten, an ihren ersten Bytes erkannt.</summary>
internal static class VsdxBildformat
{
    internal static string Endung(byte[] daten)
    {
        ReadOnlySpan<byte> d = daten;
        if (d.StartsWith("\x89PNG"u8)) return ".png";
        if (d.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF])) return ".jpg";
        if (d.StartsWith("GIF8"u8)) return ".gif";
        if (d.StartsWith("BM"u8)) return ".bmp";
        if (d.StartsWith((ReadOnlySpan<byte>)[0x49, 0x49, 0x2A, 0x00]) || d.StartsWith((ReadOnlySpan<byte>)[0x4D, 0x4D, 0x00, 0x2A])) return ".tif";
        if (d.Length >= 44 && d[0] == 1 && d[1] == 0 && d[2] == 0 && d[3] == 0 && d.Slice(40, 4).SequenceEqual(" EMF"u8)) return ".emf";
        if (d.StartsWith((ReadOnlySpan<byte>)[0xD7, 0xCD, 0xC6, 0x9A]) || d.StartsWith((ReadOnlySpan<byte>)[0x01, 0x00, 0x09, 0x00]) || d.StartsWith((ReadOnlySpan<byte>)[0x02, 0x00, 0x09, 0x00])) return ".wmf";
        return ".bin";
    }
}

/// <summary>Geometrie-Hilfen fuer gelesene Formen.</summary>
internal static class VsdxGeometrien
{
    /// <summary>
    /// Der Verbund einer Form mit mehreren gefuellten Geometrie-Abschnitten: alle Abschnitte als ein
    /// Pfad, gerade/ungerade gefuellt, so dass innere Abschnitte Loecher bilden; sonst null.
    /// </summary>
    internal static VsdxGeometry? Verbund(VsdxShape shape)
    {
        if (shape.Geometries.Count < 2 || shape.Geometries.Any(g => g.NoFill || g.IsInfiniteLine))
            return null;
        return new VsdxGeometry(
            [.. shape.Geometries.SelectMany(g => g.Segments)],
            false,
            shape.Geometries.All(g => g.NoLine));
    }
}

/// <summary>Die einzubettenden Schriften der Beschriftung, aus den erlaubten Schriftordnern.</summary>
internal sealed class VsdxTextFonts
{
    private readonly Dictionary<(string Name, bool Fett, bool Kursiv), string> _schluessel = new();
    private readonly List<(string Familie, ReadOnlyMemory<byte> Daten)> _eingebettet = new();

    public FontLibrary Library { get; } = new();

    /// <summary>Die eingebetteten Schriften unter ihrem Bibliotheksnamen.</summary>
    public IReadOnlyList<(string Familie, ReadOnlyMemory<byte> Daten)> Embedded => _eingebettet;

    /// <summary>Der Bibliotheksname der eingebetteten Schrift eines Laufs; null ohne eingebettete Schrift.</summary>
    public string? NameFor(VsdxTextRun lauf)
        => _schluessel.GetValueOrDefault((lauf.FontName, lauf.Bold, lauf.Italic));

    /// <summary>
    /// Sucht die Schriften aller Laeufe in den Schriftordnern der Optionen; ohne Schriftordner null.
    /// </summary>
    public static VsdxTextFonts? Build(VsdxDocument dokument, VsdxConversionOptions? optionen, VsdxReadReport bericht)
    {
        if (optionen?.FontDirectories is not { Count: > 0 } ordner)
            return null;
        var schriften = new VsdxTextFonts();
        IReadOnlyList<SystemFont> vorhanden;
        try { vorhanden = SystemFonts.ListIn(ordner); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            bericht.Add(VsdxFindingSeverity.Warning, "VSDX_SCHRIFTORDNER_UNLESBAR", "Die Schriftordner sind nicht lesbar.");
            return schriften;
        }
        var laeufe = dokument.Pages
            .SelectMany(s => s.Shapes)
            .SelectMany(f => f.TextBody?.Paragraphs ?? [])
            .SelectMany(a => a.Runs);
        foreach (var lauf in laeufe)
        {
            var schluessel = (lauf.FontName, lauf.Bold, lauf.Italic);
            if (lauf.FontName.Length == 0 || schriften._schluessel.ContainsKey(schluessel))
                continue;
            if (SystemFonts.FindFace(vorhanden, lauf.FontName, lauf.Bold, lauf.Italic) is not { } treffer)
                continue;
            try
            {
                var daten = treffer.Load();
                var name = "vsdx-" + lauf.FontName + (lauf.Bold ? "-b" : string.Empty) + (lauf.Italic ? "-i" : string.Empty);
                schriften.Library.Add(name, daten);
                schriften._eingebettet.Add((name, daten));
                schriften._schluessel[schluessel] = name;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException) { }
        }
        return schriften;
    }
}

public static partial class VsdxWriter
{
    /// <summary>Ob die Fuellung der Form einen Verlauf mit Haltepunkten traegt, der als FillGradient geschrieben wird.</summary>
    private static bool NeuerVerlauf(VsdxDrawShape form)
        => form.FillStyle?.Gradient is { Stops.Count: > 0 };
}
