/*
 * Packs content files into an EPUB archive in memory. The inputs are checked first, and each file
 * path is given a generated manifest id. The archive entries are then written in a fixed order,
 * with the content files last. The package document is built from the metadata, the file list and
 * the reading order. It uses one id map for both manifest items and spine references, so every
 * reference in it resolves. All entries share the work's modification time as their timestamp.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

using Export;
using Strings;

namespace AlnoTo.Layout.Web;

/// <summary>Verpackt EPUB-3-Dateien zu einem einzelnen EPUB-Archiv.</summary>
/// <remarks>
///   Der Pakethinweis <c>mimetype</c> steht als erster, unkomprimierter Eintrag im Archiv; danach folgen
///   Behälterbeschreibung, Paketdokument und die Inhaltsdateien.
/// </remarks>
public static class EpubBehaelter
{
  private const String opfNamensraum    = "http://www.idpf.org/2007/opf";
  private const String dublinNamensraum = "http://purl.org/dc/elements/1.1/";

  /// <summary>Verpackt Inhalt samt Lesefolge zu einem EPUB-3-Behälter.</summary>
  /// <param name="metadaten">Metadaten des Werks.</param>
  /// <param name="dateien">Inhaltsdateien; eine davon muss als Startdokument gekennzeichnet sein.</param>
  /// <param name="lesefolge">Reihenfolge der Inhaltsdateien im Werk.</param>
  /// <exception cref="ArgumentNullException">Ein Argument ist <see langword="null"/>.</exception>
  /// <exception cref="ArgumentException">Pfade sind doppelt, das Startdokument fehlt oder die Lesefolge verweist auf unbekannte Dateien.</exception>
  public static Byte[] Packe(EpubMetadaten metadaten, IReadOnlyList<EpubDatei> dateien, IReadOnlyList<EpubLeseschritt> lesefolge)
  {
    ArgumentNullException.ThrowIfNull(metadaten);
    ArgumentNullException.ThrowIfNull(dateien);
    ArgumentNullException.ThrowIfNull(lesefolge);

    Dictionary<String, String> kennungen = new(StringComparer.Ordinal);
    foreach (EpubDatei datei in dateien)
    {
      // An id is a fixed prefix plus the file's one-based position, so the first file gets the
      // prefix with 1 and the third the prefix with 3. TryAdd fails on a path already seen under
      // ordinal comparison, so "a.xhtml" and "A.xhtml" count as two different files.
      if (!kennungen.TryAdd(datei.Pfad, StringTable.GetString59() + (kennungen.Count + 1).ToString(CultureInfo.InvariantCulture)))
        throw new ArgumentException(StringTable.GetString60() + datei.Pfad + StringTable.GetString61(), nameof(dateien));
    }
    // The marker must be a whole token of the space-separated property list. A file carrying
    // several properties still counts, but a token that only contains the marker text does not.
    if (!dateien.Any(d => EpubBehaelter.Eigenschaften(d.Eigenschaften).Contains(StringTable.GetString115())))
      throw new ArgumentException(StringTable.GetString62(), nameof(dateien));

    // Only the paths are checked, so a file may appear several times in the reading order and an
    // empty order passes.
    foreach (EpubLeseschritt schritt in lesefolge)
    {
      if (!kennungen.ContainsKey(schritt.Pfad))
        throw new ArgumentException(StringTable.GetString63() + schritt.Pfad + StringTable.GetString64(), nameof(lesefolge));
    }

    using MemoryStream ausgabe = new();
    // leaveOpen keeps the memory stream usable after the archive is disposed. Disposing writes the
    // archive's central directory, so the bytes are read only after this block ends.
    using (ZipArchive archiv = new(ausgabe, ZipArchiveMode.Create, leaveOpen: true))
    {
      // Pakethinweis: erster Eintrag und unkomprimiert.
      Schreibe(archiv, StringTable.GetString65(), "application/epub+zip"u8.ToArray(), CompressionLevel.NoCompression, metadaten.Geaendert);
      // The container description and the package document come right after the package hint and
      // are compressed.
      Schreibe(archiv, StringTable.GetString66(), Encoding.UTF8.GetBytes(Behaeltervorlage()), CompressionLevel.Optimal, metadaten.Geaendert);
      Schreibe(archiv, StringTable.GetString67(), Encoding.UTF8.GetBytes(Paketdokument(metadaten, dateien, lesefolge, kennungen)), CompressionLevel.Optimal, metadaten.Geaendert);

      foreach (EpubDatei datei in dateien)
        Schreibe(archiv, StringTable.GetString68() + datei.Pfad, datei.Bytes, CompressionLevel.Optimal, metadaten.Geaendert);
    }
    return ausgabe.ToArray();
  }

  /// <summary>Zerlegt eine leerzeichengetrennte Eigenschaftsliste.</summary>
  private static String[] Eigenschaften(String? eigenschaften)
    => eigenschaften?.Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<String>();

  private static String Behaeltervorlage() => StringTable.GetString69();

  private static String Paketdokument(EpubMetadaten metadaten, IReadOnlyList<EpubDatei> dateien, IReadOnlyList<EpubLeseschritt> lesefolge,
    Dictionary<String, String> kennungen)
  {
    // Metadata are written first: the language as an attribute, then the identifier, title and
    // language as escaped element text.
    StringBuilder text = new();
    text.Append(StringTable.GetString70()).Append(StringTable.GetString71()).Append(StringTable.GetString72()).Append(StringTable.GetString73())
        .Append(MarkupFormat.EscapeAttribute(metadaten.Sprache)).Append(StringTable.GetString74()).Append(StringTable.GetString75()).Append(StringTable.GetString43())
        .Append(StringTable.GetString76()).Append(MarkupFormat.EscapeXml(metadaten.Kennung)).Append(StringTable.GetString77())
        .Append(StringTable.GetString78()).Append(MarkupFormat.EscapeXml(metadaten.Titel)).Append(StringTable.GetString79())
        .Append(StringTable.GetString80()).Append(MarkupFormat.EscapeXml(metadaten.Sprache)).Append(StringTable.GetString81());
    // The author element is left out when the value is null and also when it is empty.
    if (!String.IsNullOrEmpty(metadaten.Autor))
      text.Append(StringTable.GetString82()).Append(MarkupFormat.EscapeXml(metadaten.Autor)).Append(StringTable.GetString83());
    // The time is converted to UTC before formatting, so 14:00 at offset +02:00 is written as
    // 12:00.
    text.Append(StringTable.GetString84())
        .Append(metadaten.Geaendert.ToUniversalTime().ToString(StringTable.GetString85(), CultureInfo.InvariantCulture)).Append(StringTable.GetString86());
    foreach ((String name, String wert) in metadaten.Eigenschaften)
    {
      // Extra meta properties keep their given order; each name is escaped as an attribute and
      // each value as text.
      text.Append(StringTable.GetString87()).Append(MarkupFormat.EscapeAttribute(name)).Append(StringTable.GetString88())
          .Append(MarkupFormat.EscapeXml(wert)).Append(StringTable.GetString86());
    }
    text.Append(StringTable.GetString89());

    foreach (EpubDatei datei in dateien)
    {
      // Indexing kennungen cannot fail here because Packe built the map from these same files.
      text.Append(StringTable.GetString90()).Append(kennungen[datei.Pfad]).Append(StringTable.GetString91()).Append(MarkupFormat.EscapeAttribute(datei.Pfad))
          .Append(StringTable.GetString92()).Append(MarkupFormat.EscapeAttribute(datei.Medientyp)).Append('"');
      // The properties attribute is written only when the file has non-empty properties.
      if (!String.IsNullOrEmpty(datei.Eigenschaften))
        text.Append(StringTable.GetString93()).Append(MarkupFormat.EscapeAttribute(datei.Eigenschaften)).Append('"');
      text.Append(StringTable.GetString94());
    }
    text.Append(StringTable.GetString95());

    foreach (EpubLeseschritt schritt in lesefolge)
    {
      // Spine entries reuse the manifest ids, and Packe has already checked that every path is
      // known.
      text.Append(StringTable.GetString96()).Append(kennungen[schritt.Pfad]).Append('"');
      if (!String.IsNullOrEmpty(schritt.Eigenschaften))
        text.Append(StringTable.GetString93()).Append(MarkupFormat.EscapeAttribute(schritt.Eigenschaften)).Append('"');
      text.Append(StringTable.GetString94());
    }
    return text.Append(StringTable.GetString97()).ToString();
  }

  private static void Schreibe(ZipArchive archiv, String name, Byte[] inhalt, CompressionLevel stufe, DateTimeOffset zeitpunkt)
  {
    // In Create mode ZipArchive allows only one open entry stream at a time. The using declaration
    // closes the stream when this method returns, before the next entry is created.
    ZipArchiveEntry eintrag = archiv.CreateEntry(name, stufe);
    eintrag.LastWriteTime = zeitpunkt;
    using Stream strom = eintrag.Open();
    strom.Write(inhalt);
  }
}
