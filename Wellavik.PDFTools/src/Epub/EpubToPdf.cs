/*
 * Converts an EPUB to PDF by unpacking the archive into a fresh temporary folder and finding the
 * package document through container.xml. It maps manifest ids to hrefs and renders each spine
 * entry with the HTML converter. Spine order is kept; entries that are unmapped, missing or
 * resolve outside the folder are skipped, and the parts are merged. The temporary folder is
 * removed in finally, whether the conversion succeeds or throws.
 */
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Wellavik.PDFTools.Assembly;
using Wellavik.PDFTools.Html;

namespace Wellavik.PDFTools.Epub;

/// <summary>
/// EPUB → PDF: META-INF/container.xml nennt das Paketdokument (OPF), dessen spine die Reihenfolge der
/// Inhaltsdokumente. Jedes wird mit dem HTML-Satz gesetzt (Bilder und Stilbögen aus dem Paket), die Teile
/// werden zu einem PDF zusammengefügt.
/// </summary>
public static class EpubToPdf
{
    public static byte[] Convert(byte[] epub)
    {
        ArgumentNullException.ThrowIfNull(epub);
        // A GUID-named folder per call keeps concurrent conversions apart.
        string ordner = Path.Combine(Path.GetTempPath(), "epub-" + Guid.NewGuid().ToString("N"));
        try
        {
            using (ZipArchive zip = new(new MemoryStream(epub, writable: false), ZipArchiveMode.Read))
                Entpacken(zip, ordner);

            string opfPfad = Paketdokument(ordner);
            XDocument opf = Laden(opfPfad);
            XElement paket = opf.Root ?? throw new InvalidDataException("EPUB: das Paketdokument ist leer.");
            // Manifest items need both id and href, and for duplicate ids the first item wins.
            // Hrefs are percent-decoded so that escaped names match the files on disk.
            Dictionary<string, string> manifest = paket.Descendants().Where(e => e.Name.LocalName == "item")
                .Where(e => e.Attribute("id") is not null && e.Attribute("href") is not null)
                .GroupBy(e => (string)e.Attribute("id")!)
                .ToDictionary(g => g.Key, g => Uri.UnescapeDataString((string)g.First().Attribute("href")!), StringComparer.Ordinal);
            // The first language element anywhere in the package sets the tagging language for
            // every part; an empty value means none.
            string? sprache = paket.Descendants().FirstOrDefault(e => e.Name.LocalName == "language")?.Value.Trim();
            string opfOrdner = Path.GetDirectoryName(opfPfad)!;

            List<ReadOnlyMemory<byte>> teile = [];
            foreach (XElement itemref in paket.Descendants().Where(e => e.Name.LocalName == "itemref"))
            {
                if ((string?)itemref.Attribute("idref") is not { } idref || !manifest.TryGetValue(idref, out string? href)) continue;
                // A fragment after # is dropped because the file is rendered whole. The path is
                // normalized before the containment check so that .. segments are resolved.
                string pfad = Path.GetFullPath(Path.Combine(opfOrdner, href.Split('#')[0]));
                if (!Innen(ordner, pfad) || !File.Exists(pfad)) continue;
                HtmlConversionOptions optionen = new() { TaggingLanguage = string.IsNullOrEmpty(sprache) ? null : sprache };
                // Each document is converted with its own folder as base, so relative images and
                // stylesheets resolve inside the unpacked package.
                teile.Add(HtmlConverter.Convert(File.ReadAllText(pfad, Encoding.UTF8), optionen, Path.GetDirectoryName(pfad)).Pdf);
            }
            if (teile.Count == 0) throw new InvalidDataException("EPUB: der spine nennt kein lesbares Inhaltsdokument.");
            // A single part is returned as it is; two or more parts go to the merger.
            return teile.Count == 1 ? teile[0].ToArray() : PdfMerger.Merge(teile, new MergeOptions(true, true));
        }
        finally
        {
            // Only an IOException from cleanup is swallowed, so a locked file leaves the folder
            // behind instead of replacing the conversion's result or exception.
            try { if (Directory.Exists(ordner)) Directory.Delete(ordner, recursive: true); }
            catch (IOException) { }
        }
    }

    /// <summary>Packt das Archiv aus; Einträge, die aus dem Ordner hinausführen, bleiben liegen.</summary>
    private static void Entpacken(ZipArchive zip, string ordner)
    {
        string wurzel = Path.GetFullPath(ordner);
        Directory.CreateDirectory(wurzel);
        foreach (ZipArchiveEntry eintrag in zip.Entries)
        {
            // Directory entries end with a slash and are skipped; the folders are created for the
            // files they contain.
            if (eintrag.FullName.EndsWith('/')) continue;
            string ziel = Path.GetFullPath(Path.Combine(wurzel, eintrag.FullName));
            // Entries whose resolved path leaves the root, such as ../x, are skipped silently.
            if (!Innen(wurzel, ziel)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
            eintrag.ExtractToFile(ziel, overwrite: true);
        }
    }

    private static string Paketdokument(string ordner)
    {
        string container = Path.Combine(ordner, "META-INF", "container.xml");
        if (!File.Exists(container)) throw new InvalidDataException("EPUB: META-INF/container.xml fehlt.");
        // Only the first rootfile counts; its full-path is taken relative to the folder root.
        string? pfad = Laden(container).Descendants().FirstOrDefault(e => e.Name.LocalName == "rootfile")?.Attribute("full-path")?.Value;
        if (string.IsNullOrEmpty(pfad)) throw new InvalidDataException("EPUB: container.xml nennt kein Paketdokument.");
        string voll = Path.GetFullPath(Path.Combine(ordner, pfad));
        if (!Innen(ordner, voll) || !File.Exists(voll)) throw new InvalidDataException("EPUB: das Paketdokument fehlt.");
        return voll;
    }

    private static XDocument Laden(string pfad)
    {
        try
        {
            using XmlReader reader = XmlReader.Create(pfad, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore });
            return XDocument.Load(reader);
        }
        catch (XmlException ex)
        {
            // XML errors surface as InvalidDataException, like the other malformed-EPUB cases
            // here.
            throw new InvalidDataException("EPUB: " + Path.GetFileName(pfad) + " ist kein lesbares XML.", ex);
        }
    }

    /// <summary>
    /// The prefix test adds a trailing separator, so a sibling folder such as root-x does not count
    /// as inside root. The comparison is ordinal and therefore case-sensitive.
    /// </summary>
    private static bool Innen(string ordner, string pfad)
        => pfad.StartsWith(Path.GetFullPath(ordner).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal);
}
