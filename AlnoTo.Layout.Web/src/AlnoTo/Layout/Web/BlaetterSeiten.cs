/*
 * Builds a flip-book website from page scenes. The markup is assembled in two builders, a head and
 * a body. A bookmark exporter created from the same scenes supplies the bookmarks, the per-page
 * SVG links, extra resources and warnings. The body is written first because WriteResources can
 * only report whether the head needs extra text after all pages are rendered. Head and body are
 * then joined into one file, which sits next to two fixed files. The options decide whether the
 * thumbnail strip, the two-page view, a single title page and the bookmark panel appear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using Export;
using Strings;

namespace AlnoTo.Layout.Web;

/// <summary>Erzeugt aus Seitenszenen ein blätterbares Website-Verzeichnis.</summary>
public static class BlaetterSeiten
{
  /// <summary>Erzeugt die Website für die gerenderten Szenen von <paramref name="dokument"/>.</summary>
  public static WebAusgabe Erzeuge(LayoutDocument dokument, BlaetterOptionen? optionen = null)
  {
    ArgumentNullException.ThrowIfNull(dokument);
    // This overload renders the document's scenes and hands them on, so both overloads give the
    // same output for the same scenes.
    return Erzeuge(dokument.RenderSzenen(), optionen);
  }

  /// <summary>Erzeugt die Website für die angegebenen Szenen.</summary>
  public static WebAusgabe Erzeuge(IReadOnlyList<Seitenszene> szenen, BlaetterOptionen? optionen = null)
  {
    ArgumentNullException.ThrowIfNull(szenen);
    // With null options, every setting takes the defaults of a new BlaetterOptionen.
    optionen ??= new BlaetterOptionen();

    SceneBookmarkExporter schreiber = new(szenen, false);

    StringBuilder kopf = new();
    StringBuilder rumpf = new();
    kopf.Append(StringTable.GetString11()).Append(MarkupFormat.EscapeAttribute(optionen.Sprache)).Append(StringTable.GetString12())
        .Append(StringTable.GetString13()).Append(MarkupFormat.EscapeXml(optionen.Titel)).Append(StringTable.GetString14());

    // The count is formatted once with the invariant culture, so it is written the same way both
    // times below whatever the machine's culture is.
    String anzahlSzenen = szenen.Count.ToString(CultureInfo.InvariantCulture);
    Boolean hatLesezeichen = schreiber.GetBookmarks().Count > 0;

    rumpf.Append(StringTable.GetString15());
    if (optionen.Vorschaubilder)
      rumpf.Append(StringTable.GetString16()).Append(StringTable.GetString17());
    rumpf.Append(StringTable.GetString18()).Append(StringTable.GetString19()).Append(anzahlSzenen).Append(StringTable.GetString20()).Append(anzahlSzenen).Append(StringTable.GetString21())
        .Append(StringTable.GetString22()).Append(StringTable.GetString23())
        .Append(optionen.Doppelseiten ? StringTable.GetString25() : StringTable.GetString24()).Append(StringTable.GetString26());
    // With no bookmarks, both the toolbar entry and the panel further down are left out, so an
    // empty bookmark list is never shown.
    if (hatLesezeichen)
      rumpf.Append(StringTable.GetString27()).Append(StringTable.GetString28());
    rumpf.Append(StringTable.GetString29());

    if (optionen.Vorschaubilder)
    {
      rumpf.Append(StringTable.GetString30());
      for (Int32 index = 0; index < szenen.Count; index++)
      {
        // Page numbers are one-based: the scene at index 0 is page 1, which matches the number
        // later passed to SvgWriter.
        String zaehler = (index + 1).ToString(CultureInfo.InvariantCulture);
        // Each thumbnail carries its scene's width and height in points, written as two numbers
        // separated by a space, for example 595 and 842.
        rumpf.Append(StringTable.GetString31()).Append(zaehler).Append(StringTable.GetString32()).Append(zaehler)
             .Append(StringTable.GetString33()).Append(MarkupFormat.FormatNumber(szenen[index].Groesse.WidthPoints)).Append(' ')
             .Append(MarkupFormat.FormatNumber(szenen[index].Groesse.HeightPoints)).Append(StringTable.GetString34())
             .Append(zaehler).Append(StringTable.GetString35()).Append(zaehler).Append(StringTable.GetString36());
      }
      rumpf.Append(StringTable.GetString37());
    }

    if (hatLesezeichen)
    {
      rumpf.Append(StringTable.GetString38());
      schreiber.WriteBookmarks(rumpf, l => StringTable.GetString199() + schreiber.GetLabel(l));
      rumpf.Append(StringTable.GetString29());
    }

    rumpf.Append(StringTable.GetString39()).Append(optionen.Doppelseiten ? StringTable.GetString41() : StringTable.GetString40())
         .Append(optionen.TitelseiteEinzeln ? StringTable.GetString42() : String.Empty).Append(StringTable.GetString43());
    for (Int32 index = 0; index < szenen.Count; index++)
    {
      String zaehler = (index + 1).ToString(CultureInfo.InvariantCulture);
      rumpf.Append(StringTable.GetString44()).Append(zaehler).Append(StringTable.GetString32()).Append(zaehler)
           .Append(StringTable.GetString45()).Append(MarkupFormat.FormatNumber(szenen[index].Groesse.WidthPoints)).Append(StringTable.GetString46());
      // Every page goes into the same body through the shared exporter, so links and bookmarks can
      // refer to pages by their one-based number.
      SvgWriter.WritePage(rumpf, szenen[index], index + 1, schreiber, optionen.ExterneVerweiseInNeuemFenster);
      rumpf.Append(StringTable.GetString47());
    }
    rumpf.Append(StringTable.GetString48());

    // Ordinal sorted keys keep the output files ordered by path. ReplaceLineEndings gives the two
    // fixed files uniform line endings, whatever endings their stored text used.
    SortedDictionary<String, Byte[]> dateien = new(StringComparer.Ordinal)
    {
      [StringTable.GetString49()] = Encoding.UTF8.GetBytes(StringTable.GetString50().ReplaceLineEndings(StringTable.GetString51())),
      [StringTable.GetString52()] = Encoding.UTF8.GetBytes(StringTable.GetString53().ReplaceLineEndings(StringTable.GetString51())),
    };
    // This must run after all pages are written, because only then does it report whether
    // resources were added and the extra head text is needed.
    if (schreiber.WriteResources(dateien))
      kopf.Append(StringTable.GetString54());
    // The head is completed here with the body appended, so the main file is the last one added.
    dateien[StringTable.GetString55()] = Encoding.UTF8.GetBytes(kopf.Append(rumpf).ToString());

    return new WebAusgabe(dateien, schreiber.GetWarnings());
  }
}
