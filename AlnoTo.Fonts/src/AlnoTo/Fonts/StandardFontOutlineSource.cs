using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;

namespace AlnoTo.Fonts;

/// <summary>
/// Liefert die Umrissdaten der mitgelieferten Ersatzschriften (TeX Gyre) für die
/// Standard-14-Fonts, die ein PDF nicht einbettet.
///
/// Ist eine passende Systemschrift vorhanden, wird statt der Ersatzschrift diese benutzt,
/// siehe <see cref="SystemFontMatcher"/>.
/// </summary>
public static class StandardFontOutlineSource
{
    // Eingebettete Ressourcen.
    private const string RegularResource = "AlnoTo.Fonts.StandardFonts.texgyreheros-regular.otf";
    private const string SerifResource = "AlnoTo.Fonts.StandardFonts.texgyretermes-regular.otf";
    private const string MonospaceResource = "AlnoTo.Fonts.StandardFonts.texgyrecursor-regular.otf";

    /// <summary>
    /// The cache is keyed by resource name, not font name, so every name that maps to the same file
    /// shares one parsed font. A null result is cached as well, so a resource that is missing or
    /// fails to parse is not read again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, TrueTypeFont?> Parsed = new();

    /// <summary>
    /// Liefert die geparste Ersatzschrift, die den angegebenen Standard-14-Font ersetzt, oder null,
    /// falls die Schriftart unbekannt ist. Das erzeugte Objekt wird zwischengespeichert.
    /// </summary>
    public static TrueTypeFont? TryGet(StandardFont font) => TryGet(Standard14Fonts.BaseFontName(font));

    /// <summary>
    /// Wie <see cref="TryGet(StandardFont)"/>, ausgehend vom Namen der PDF-Schriftart
    /// (<c>BaseFont</c>). Der Name darf ein Teilsatzpräfix tragen (`ABCDEF+Helvetica`).
    /// </summary>
    public static TrueTypeFont? TryGet(string baseFontName)
    {
        string? resource = ResolveResource(baseFontName);
        // GetOrAdd may run the factory more than once under concurrent first calls, but only one
        // result is stored and returned to all callers.
        return resource is null ? null : Parsed.GetOrAdd(resource, static r =>
        {
            try
            {
                // A resource that is not in the assembly gives null instead of an exception.
                byte[]? data = ReadResource(r);
                return data is null ? null : TrueTypeFont.Parse(data);
            }
            catch (Exception e) when (e is InvalidDataException or NotSupportedException or IOException or ArgumentException)
            {
                // Eine beschädigte eingebettete Schrift ergibt keine Ersatzschrift.
                return null;
            }
        });
    }

    /// <summary>
    /// Liefert die Rohdaten der Ersatzschrift, etwa zum Einbetten in eine Druckdatei. Im Gegensatz
    /// zu <see cref="TryGet(string)"/> wird die Datei nicht geparst. Liefert null, falls die
    /// Schriftart unbekannt ist.
    /// </summary>
    public static byte[]? ErsatzschriftBytes(string baseFontName)
    {
        string? resource = ResolveResource(baseFontName);
        return resource is null ? null : ReadResource(resource);
    }

    /// <inheritdoc cref="ErsatzschriftBytes(string)"/>
    public static byte[]? ErsatzschriftBytes(StandardFont font) => ErsatzschriftBytes(Standard14Fonts.BaseFontName(font));

    /// <summary>
    /// Liefert die Rohdaten der mitgelieferten Ersatzschrift, TeX Gyre Cursor bei fester Breite,
    /// sonst TeX Gyre Heros, ohne Rückgriff auf einen Schriftnamen.
    /// </summary>
    public static byte[] ErsatzschriftBytes(bool festeBreite) => ReadResource(festeBreite ? MonospaceResource : RegularResource)!;

    private static string? ResolveResource(string baseFontName)
    {
        // A null name is treated as empty. It matches none of the checks below, so it gets the
        // sans resource, as does any other name that is not symbolic, monospaced or Times.
        string name = baseFontName ?? string.Empty;
        // Ein Name der Form `ABCDEF+Helvetica` wird zu `Helvetica`.
        int plus = name.IndexOf('+', StringComparison.Ordinal);
        // A trailing plus, as in `ABC+`, is left in place because nothing follows it.
        if (plus >= 0 && plus + 1 < name.Length)
        {
            name = name[(plus + 1)..];
        }

        // Symbolschriften werden nicht durch eine Textschrift ersetzt.
        if (name.Contains("ZapfDingbats", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Symbol", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Courier is checked before Times, so a name containing both gets the monospaced file.
        if (name.Contains("Courier", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Cousine", StringComparison.OrdinalIgnoreCase))
        {
            return MonospaceResource;
        }

        return name.Contains("Times", StringComparison.OrdinalIgnoreCase)
            ? SerifResource
            : RegularResource;
    }

    /// <summary>
    /// Each call copies the whole resource into a new array, so callers of ErsatzschriftBytes never
    /// share a buffer.
    /// </summary>
    private static byte[]? ReadResource(string resource)
    {
        using Stream? stream = typeof(StandardFontOutlineSource).Assembly.GetManifestResourceStream(resource);
        if (stream is null)
        {
            return null;
        }

        using var m = new MemoryStream();
        stream.CopyTo(m);
        return m.ToArray();
    }
}
