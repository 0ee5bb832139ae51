using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace AlnoTo.Fonts;

/// <summary>
/// Eine Schriftart im SVG-Schriftformat: das <c>font</c>-Element mit seinen Glyphen und den
/// Angaben aus <c>font-face</c>.
/// </summary>
/// <param name="Id">Das <c>id</c>-Attribut des <c>font</c>-Elements.</param>
/// <param name="HorizAdvX">Die horizontale Standardbreite der Glyphen (<c>horiz-adv-x</c>).</param>
/// <param name="UnitsPerEm">Die Einheiten je Geviert (<c>units-per-em</c>).</param>
/// <param name="Ascent">Die Oberlänge (<c>ascent</c>).</param>
/// <param name="Descent">Die Unterlänge (<c>descent</c>).</param>
/// <param name="FontFamily">Der Familienname (<c>font-family</c>).</param>
/// <param name="FontWeight">Die Strichstärke (<c>font-weight</c>).</param>
/// <param name="FontStyle">Der Schriftstil (<c>font-style</c>).</param>
/// <param name="MissingGlyph">Der <c>missing-glyph</c>, der gilt, wenn ein Zeichen keine Glyphe hat.</param>
/// <param name="Glyphs">Die Glyphen der Schrift.</param>
public sealed record SvgFontFile(
    string Id,
    double HorizAdvX,
    double UnitsPerEm,
    double Ascent,
    double Descent,
    string FontFamily,
    string FontWeight,
    string FontStyle,
    SvgFontGlyph? MissingGlyph,
    IReadOnlyList<SvgFontGlyph> Glyphs);

/// <summary>
/// Eine Glyphe einer SVG-Schriftart (<c>glyph</c> oder <c>missing-glyph</c>).
/// </summary>
/// <param name="GlyphName">Der Glyphenname (<c>glyph-name</c>), zum Beispiel <c>H</c> oder <c>eacute</c>.</param>
/// <param name="Unicode">Der Text, den die Glyphe darstellt (<c>unicode</c>).</param>
/// <param name="HorizAdvX">Die eigene horizontale Breite, falls angegeben.</param>
/// <param name="PathData">Die SVG-Pfaddaten (<c>d</c>).</param>
public sealed record SvgFontGlyph(string? GlyphName, string? Unicode, double? HorizAdvX, string? PathData);

/// <summary>
/// Schreibt eine <see cref="SvgFontFile"/> als SVG-Dokument in UTF-8 ohne Byte-Order-Mark.
/// </summary>
public static class SvgFontWriter
{
    /// <summary>
    /// Empty or null optional strings and null widths are left out. SvgFontReader returns null for
    /// absent attributes, so an empty string does not come back as an empty string.
    /// </summary>
    public static byte[] Write(SvgFontFile font)
    {
        ArgumentNullException.ThrowIfNull(font);
        // The invariant culture keeps the decimal point as '.' under every current culture, for
        // example 0.5 and not 0,5.
        CultureInfo culture = CultureInfo.InvariantCulture;
        // UTF8Encoding(false) keeps the byte-order mark out of the output.
        var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };

        string Format(double value) => value.ToString(Resources.Messages.aD(), culture);

        using var ms = new MemoryStream();
        // The writer must be disposed before ms.ToArray below, or buffered output is missing from
        // the result.
        using (XmlWriter writer = XmlWriter.Create(ms, settings))
        {
            writer.WriteStartDocument();
            // Both outer elements opened here are closed after the glyph loop. Together with font
            // that makes three WriteEndElement calls, and the counts must stay equal.
            writer.WriteStartElement(Resources.Messages.gU(), Resources.Messages.OL());
            writer.WriteStartElement(Resources.Messages.Ol());
            writer.WriteStartElement("font");
            if (!string.IsNullOrEmpty(font.Id))
            {
                writer.WriteAttributeString("id", font.Id);
            }

            // The default width is always written, even when it is 0.
            writer.WriteAttributeString("horiz-adv-x", Format(font.HorizAdvX));

            writer.WriteStartElement("font-face");
            // The metrics are always written. The reader's defaults only apply to files from other
            // sources.
            writer.WriteAttributeString("units-per-em", Format(font.UnitsPerEm));
            writer.WriteAttributeString("ascent", Format(font.Ascent));
            writer.WriteAttributeString("descent", Format(font.Descent));
            if (!string.IsNullOrEmpty(font.FontFamily))
            {
                writer.WriteAttributeString("font-family", font.FontFamily);
            }

            if (!string.IsNullOrEmpty(font.FontWeight))
            {
                writer.WriteAttributeString("font-weight", font.FontWeight);
            }

            if (!string.IsNullOrEmpty(font.FontStyle))
            {
                writer.WriteAttributeString("font-style", font.FontStyle);
            }

            // font-face is closed before the glyphs, so the glyphs become direct children of font,
            // which is the only place the reader looks for them.
            writer.WriteEndElement();

            SvgFontGlyph? missing = font.MissingGlyph;
            if (missing is not null)
            {
                writer.WriteStartElement("missing-glyph");
                // A null width omits the attribute, so the glyph falls back to the font's default
                // width, and the reader returns null again.
                if (missing.HorizAdvX is double missingAdvX)
                {
                    writer.WriteAttributeString("horiz-adv-x", Format(missingAdvX));
                }

                if (!string.IsNullOrEmpty(missing.PathData))
                {
                    writer.WriteAttributeString("d", missing.PathData);
                }

                writer.WriteEndElement();
            }

            // Glyphs are written in list order, and the reader returns them in document order.
            foreach (SvgFontGlyph glyph in font.Glyphs)
            {
                writer.WriteStartElement("glyph");
                if (!string.IsNullOrEmpty(glyph.GlyphName))
                {
                    writer.WriteAttributeString("glyph-name", glyph.GlyphName);
                }

                if (!string.IsNullOrEmpty(glyph.Unicode))
                {
                    writer.WriteAttributeString("unicode", glyph.Unicode);
                }

                if (glyph.HorizAdvX is double advX)
                {
                    writer.WriteAttributeString("horiz-adv-x", Format(advX));
                }

                if (!string.IsNullOrEmpty(glyph.PathData))
                {
                    writer.WriteAttributeString("d", glyph.PathData);
                }

                writer.WriteEndElement();
            }

            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndDocument();
        }

        return ms.ToArray();
    }
}
