/*
 * Turns the bytes of an SVG font into an SvgFontFile. Read checks the size, then loads the XML
 * with DTDs prohibited and no resolver. It finds the first font element anywhere in the tree and
 * takes font-face only as a direct child of it. Metrics go through ParseDouble, which falls back
 * to defaults. Glyph and missing-glyph children are then collected in document order. Empty input,
 * oversized input and XML parse errors all end up as InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace AlnoTo.Fonts;

/// <summary>
/// Liest eine SVG-Schriftart aus ihrem XML-Text.
/// </summary>
public static class SvgFontReader
{
    /// <summary>
    /// The upper bound is 32 MiB, which is 33,554,432 bytes, and it is checked before any parsing.
    /// </summary>
    private const int GestaltungsDateiHöchstBytes = 32 * 1024 * 1024;

    /// <summary>
    /// Liest eine <see cref="SvgFontFile"/> aus ihren XML-Bytes. Benutzt wird das erste
    /// <c>font</c>-Element des Dokuments; fehlende Maße erhalten Standardwerte.
    /// </summary>
    public static SvgFontFile Read(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // An empty array is rejected here rather than by the XML loader, and an input of exactly
        // 33,554,432 bytes still passes.
        if (bytes.Length == 0 || bytes.Length > GestaltungsDateiHöchstBytes)
        {
            throw new InvalidDataException("Die SVG-Schriftart ist leer oder überschreitet die Größengrenze.");
        }

        // Ohne DTD und ohne Auflösung externer Adressen.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        var doc = new XmlDocument { XmlResolver = null };
        try
        {
            using MemoryStream ms = new(bytes);
            using XmlReader reader = XmlReader.Create(ms, settings);
            doc.Load(reader);
        }
        catch (XmlException e)
        {
            // Wrapping the error gives callers a single exception type for malformed input, and
            // the XmlException is kept as the inner exception.
            throw new InvalidDataException("Die datei der Schrift ist kein gültiges XML.", e);
        }

        XmlElement? root = doc.DocumentElement;
        if (root is null)
        {
            throw new InvalidDataException("Die SVG-Schriftart hat kein Wurzelelement.");
        }

        // FindFirst also tests the root itself, so a document whose root is font works as well as
        // one where font is nested.
        XmlElement? font = FindFirst(root, "font");
        if (font is null)
        {
            throw new InvalidDataException("Die SVG-Schriftart enthält kein <font>-Element.");
        }

        // font-face is looked for only among the direct children of font; without it every face
        // metric below takes its default.
        XmlElement? face = FindDirect(font, "font-face");
        string id = GetAttributeValue(font, "id");
        double horizAdvX = ParseDouble(GetAttributeValue(font, "horiz-adv-x"), 1000);
        double unitsPerEm = ParseDouble(face is null ? null : GetAttributeValue(face, "units-per-em"), 1000);
        // The defaults depend on the unitsPerEm parsed above, so it must be read first; with 2048
        // units the ascent becomes 1638.4 and the descent -409.6.
        double ascent = ParseDouble(face is null ? null : GetAttributeValue(face, "ascent"), unitsPerEm * 0.8);
        double descent = ParseDouble(face is null ? null : GetAttributeValue(face, "descent"), -unitsPerEm * 0.2);
        string? fontFamily = face is null ? null : GetAttributeValue(face, "font-family");
        string? fontWeight = face is null ? null : GetAttributeValue(face, "font-weight");
        string? fontStyle = face is null ? null : GetAttributeValue(face, "font-style");

        SvgFontGlyph? missing = null;
        List<SvgFontGlyph> glyphs = new();
        foreach (XmlElement child in font.ChildNodes.OfType<XmlElement>())
        {
            // The match uses LocalName, so namespace prefixes are ignored, and a later
            // missing-glyph replaces an earlier one.
            if (child.LocalName == "missing-glyph")
            {
                string? advX = GetAttributeValue(child, "horiz-adv-x");
                // An absent horiz-adv-x stays null, leaving the width to the font default, while a
                // present but unparsable one becomes 0.
                missing = new SvgFontGlyph(null, null, advX is null ? null : ParseDouble(advX, 0), GetAttributeValue(child, "d"));
            }
            else if (child.LocalName == "glyph")
            {
                string? advX = GetAttributeValue(child, "horiz-adv-x");
                glyphs.Add(new SvgFontGlyph(
                    GetAttributeValue(child, "glyph-name"),
                    GetAttributeValue(child, "unicode"),
                    advX is null ? null : ParseDouble(advX, 0),
                    GetAttributeValue(child, "d")));
            }
        }

        return new SvgFontFile(
            id,
            horizAdvX,
            unitsPerEm,
            ascent,
            descent,
            fontFamily,
            fontWeight,
            fontStyle,
            missing,
            glyphs);
    }

    private static XmlElement? FindDirect(XmlElement element, string localName)
    {
        foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
        {
            if (child.LocalName == localName)
            {
                return child;
            }
        }

        return null;
    }

    /// <summary>
    /// The search is depth-first pre-order, so the hit is the first matching element in document
    /// order.
    /// </summary>
    private static XmlElement? FindFirst(XmlElement element, string localName)
    {
        if (element.LocalName == localName)
        {
            return element;
        }

        foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
        {
            XmlElement? hit = FindFirst(child, localName);
            if (hit is not null)
            {
                return hit;
            }
        }

        return null;
    }

    /// <summary>
    /// Parsing uses the invariant culture with NumberStyles.Float: "1e3" gives 1000, while "1,5",
    /// an empty string or null give the fallback.
    /// </summary>
    internal static double ParseDouble(string? text, double fallback) =>
        string.IsNullOrEmpty(text) || !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            ? fallback
            : value;

    /// <summary>
    /// This returns null for an absent attribute and an empty string for one that is present but
    /// empty, so callers can tell the two apart.
    /// </summary>
    internal static string? GetAttributeValue(XmlElement element, string name) => element.HasAttribute(name) ? element.GetAttribute(name) : null;
}
