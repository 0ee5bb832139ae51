/*
 * Collects Visio masters and pages in memory, then Baue writes them as one VSDX zip package. The
 * package includes the OPC relationship parts and the content-type list that tie the parts
 * together. FuegeMasterHinzu and FuegeSeiteHinzu only queue header, shape and media tuples. Baue
 * numbers each queued item by its list position and uses that one counter for the header's Rel id,
 * the content part name, its media rels and the index rels. Baue adds a Rel child to each queued
 * header element, so every call changes those elements.
 */
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Wellavik.PDFTools.Visio
{
    /// <summary>
    /// Paket-Aufbau mit OPC-Beziehungen fuer Visio-Masters, Pages, Shapes und Bilder.
    /// </summary>
    internal sealed class VisioPaketBauer
    {
        internal static readonly XNamespace M = "http://schemas.microsoft.com/office/visio/2012/main";
        internal static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly XNamespace Pr = "http://schemas.openxmlformats.org/package/2006/relationships";
        private static readonly XNamespace Ct = "http://schemas.openxmlformats.org/package/2006/content-types";
        private const string DokumentTyp = "http://schemas.microsoft.com/visio/2010/relationships/document";
        private const string BildTyp = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/image";

        /// <summary>
        /// The list position i decides the names: the master at index i becomes master{i+1}.xml and
        /// is referenced as rId{i+1}.
        /// </summary>
        private readonly List<(XElement Kopf, XElement Shapes, IReadOnlyList<Medium> Medien)> _master = new();
        private readonly List<(XElement Kopf, XElement Shapes, XElement Connects,
            IReadOnlyList<Medium> Medien)> _seiten = new();

        /// <summary>
        /// Becomes the child content of the VisioDocument root in visio/document.xml, written
        /// unchanged.
        /// </summary>
        internal List<XElement> Dokumentteile { get; } = new();

        /// <summary>
        /// RelId becomes the Id in the owning part's rels file. Datei is both the zip entry name
        /// under visio/media/ and the key for its content-type override.
        /// </summary>
        internal sealed record Medium(string RelId, string Datei, byte[] Daten);

        /// <summary>
        /// Fuegt ein Master mit Kopf, Shapes und optionalen Bildmedien hinzu.
        /// </summary>
        /// <param name="kopf">Master-Kopf.</param>
        /// <param name="shapes">Shapes.</param>
        /// <param name="medien">Bildmedien.</param>
        internal void FuegeMasterHinzu(XElement kopf, XElement shapes,
            IReadOnlyList<Medium>? medien = null) =>
            _master.Add((kopf, shapes, medien ?? System.Array.Empty<Medium>()));

        /// <summary>
        /// Fuegt eine Seite mit Kopf, Shapes, Connects und optionalen Bildmedien hinzu.
        /// </summary>
        /// <param name="kopf">Seiten-Kopf.</param>
        /// <param name="shapes">Shapes.</param>
        /// <param name="connects">Connects.</param>
        /// <param name="medien">Bildmedien.</param>
        internal void FuegeSeiteHinzu(XElement kopf, XElement shapes, XElement connects,
            IReadOnlyList<Medium>? medien = null) =>
            _seiten.Add((kopf, shapes, connects, medien ?? System.Array.Empty<Medium>()));

        /// <summary>
        /// Baut das VSDX-Paket.
        /// </summary>
        /// <returns>VSDX-Bytes.</returns>
        internal byte[] Baue()
        {
            using MemoryStream ms = new();
            // leaveOpen is true so the MemoryStream survives disposal of the archive. Disposing
            // the archive at the end of this block finishes the zip, so ToArray is only called
            // afterwards.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                // The package root relationship points only to the document part. Masters and
                // pages are reached through the document's own rels.
                Schreibe(zip, "_rels/.rels", Beziehungen(
                    ("rId1", DokumentTyp, "visio/document.xml")));
                Schreibe(zip, "visio/document.xml",
                    new XElement(M + "VisioDocument", Dokumentteile));
                // These ids are fixed because the document rels file lists exactly these two
                // targets.
                Schreibe(zip, "visio/_rels/document.xml.rels", Beziehungen(
                    ("rId1", "http://schemas.microsoft.com/visio/2010/relationships/masters",
                     "masters/masters.xml"),
                    ("rId2", "http://schemas.microsoft.com/visio/2010/relationships/pages",
                     "pages/pages.xml")));

                // Declaring the r prefix on the root makes the R-namespaced id attributes on Rel
                // children serialize as r:id, not under an automatically generated prefix.
                XElement masters = new(M + "Masters",
                    new XAttribute(XNamespace.Xmlns + "r", R.NamespaceName));
                List<(string Id, string Typ, string Ziel)> masterRels = new();
                for (int i = 0; i < _master.Count; i++)
                {
                    var (kopf, shapes, medien) = _master[i];
                    // Example: the third master (i = 2) gets rId3 here and Target master3.xml in
                    // masters.xml.rels. Its images go to master3.xml.rels.
                    string id = "rId" + (i + 1).ToString();
                    kopf.Add(new XElement(M + "Rel", new XAttribute(R + "id", id)));
                    masters.Add(kopf);
                    masterRels.Add((id, "http://schemas.microsoft.com/visio/2010/relationships/master",
                        "master" + (i + 1).ToString() + ".xml"));
                    Schreibe(zip, "visio/masters/master" + (i + 1).ToString() + ".xml",
                        new XElement(M + "MasterContents", shapes));
                    // The rels file is written only when this master has media.
                    SchreibeMedien(zip, "visio/masters/_rels/master" + (i + 1).ToString() + ".xml.rels", medien);
                }
                Schreibe(zip, "visio/masters/masters.xml", masters);
                Schreibe(zip, "visio/masters/_rels/masters.xml.rels", Beziehungen(masterRels.ToArray()));

                XElement pages = new(M + "Pages",
                    new XAttribute(XNamespace.Xmlns + "r", R.NamespaceName));
                List<(string Id, string Typ, string Ziel)> pageRels = new();
                for (int i = 0; i < _seiten.Count; i++)
                {
                    var (kopf, shapes, connects, medien) = _seiten[i];
                    string id = "rId" + (i + 1).ToString();
                    kopf.Add(new XElement(M + "Rel", new XAttribute(R + "id", id)));
                    pages.Add(kopf);
                    pageRels.Add((id, "http://schemas.microsoft.com/visio/2010/relationships/page",
                        "page" + (i + 1).ToString() + ".xml"));
                    // Connects are appended after the shapes, and only when an element was given.
                    XElement inhalt = new(M + "PageContents", shapes);
                    if (connects is not null) inhalt.Add(connects);
                    Schreibe(zip, "visio/pages/page" + (i + 1).ToString() + ".xml", inhalt);
                    SchreibeMedien(zip, "visio/pages/_rels/page" + (i + 1).ToString() + ".xml.rels", medien);
                }
                Schreibe(zip, "visio/pages/pages.xml", pages);
                Schreibe(zip, "visio/pages/_rels/pages.xml.rels", Beziehungen(pageRels.ToArray()));

                // The Default entries cover every .rels and .xml part by extension. The Override
                // entries below give specific parts their Visio content types.
                XElement typen = new(Ct + "Types",
                    new XElement(Ct + "Default", new XAttribute("Extension", "rels"),
                        new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                    new XElement(Ct + "Default", new XAttribute("Extension", "xml"),
                        new XAttribute("ContentType", "application/xml")),
                    Inhaltstyp("/visio/document.xml", "application/vnd.ms-visio.drawing.main+xml"),
                    Inhaltstyp("/visio/masters/masters.xml", "application/vnd.ms-visio.masters+xml"),
                    Inhaltstyp("/visio/pages/pages.xml", "application/vnd.ms-visio.pages+xml"));
                // These loops repeat the numbering of the write loops above, so each override's
                // PartName matches a written entry.
                for (int i = 0; i < _master.Count; i++)
                    typen.Add(Inhaltstyp("/visio/masters/master" + (i + 1).ToString() + ".xml",
                        "application/vnd.ms-visio.master+xml"));
                for (int i = 0; i < _seiten.Count; i++)
                    typen.Add(Inhaltstyp("/visio/pages/page" + (i + 1).ToString() + ".xml",
                        "application/vnd.ms-visio.page+xml"));
                // Media from all masters and pages are merged by file name. A name used by several
                // parts therefore gets only one override.
                foreach (string datei in _master.SelectMany(x => x.Medien)
                    .Concat(_seiten.SelectMany(x => x.Medien)).Select(x => x.Datei).Distinct())
                    typen.Add(Inhaltstyp("/visio/media/" + datei, BildInhaltstyp(datei)));
                Schreibe(zip, "[Content_Types].xml", typen);
            }
            // At this point the archive is already disposed, so the buffer holds the finished zip.
            return ms.ToArray();
        }

        private static void SchreibeMedien(ZipArchive zip, string relPfad,
            IReadOnlyList<Medium> medien)
        {
            // A part without images gets no rels file at all.
            if (medien.Count == 0) return;
            foreach (Medium m in medien)
            {
                using Stream s = zip.CreateEntry("visio/media/" + m.Datei,
                    CompressionLevel.Fastest).Open();
                // Image bytes are copied as they are; no format check or conversion happens.
                s.Write(m.Daten, 0, m.Daten.Length);
            }
            // Targets are relative to the owning part's folder. For visio/pages/page2.xml and
            // Datei "a.png", ../media/a.png resolves to visio/media/a.png.
            Schreibe(zip, relPfad, Beziehungen(
                medien.Select(m => (m.RelId, BildTyp, "../media/" + m.Datei)).ToArray()));
        }

        /// <summary>
        /// PartName must be an absolute package path, so callers pass names starting with a slash.
        /// </summary>
        private static XElement Inhaltstyp(string teil, string typ) =>
            new(Ct + "Override", new XAttribute("PartName", teil), new XAttribute("ContentType", typ));

        /// <summary>
        /// The extension is lower-cased first, so "x.PNG" maps to image/png. An unknown extension
        /// or none at all falls back to application/octet-stream.
        /// </summary>
        private static string BildInhaltstyp(string datei) =>
            Path.GetExtension(datei).ToLowerInvariant() switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".gif" => "image/gif",
                ".bmp" => "image/bmp",
                ".tif" or ".tiff" => "image/tiff",
                ".emf" => "image/x-emf",
                ".wmf" => "image/x-wmf",
                ".svg" => "image/svg+xml",
                _ => "application/octet-stream"
            };

        /// <summary>
        /// With an empty array, this yields an empty Relationships element, as happens for
        /// masters.xml.rels when no master was added.
        /// </summary>
        private static XElement Beziehungen(params (string Id, string Typ, string Ziel)[] eintraege) =>
            new(Pr + "Relationships", eintraege.Select(e => new XElement(Pr + "Relationship",
                new XAttribute("Id", e.Id), new XAttribute("Type", e.Typ),
                new XAttribute("Target", e.Ziel))));

        private static void Schreibe(ZipArchive zip, string pfad, XElement wurzel)
        {
            using Stream s = zip.CreateEntry(pfad, CompressionLevel.Fastest).Open();
            // UTF-8 without a byte order mark and no indentation or newline changes, so the XML is
            // written as compactly as the tree allows.
            XmlWriterSettings einstellungen = new()
            {
                Encoding = new UTF8Encoding(false),
                Indent = false,
                NewLineHandling = NewLineHandling.None
            };
            using XmlWriter writer = XmlWriter.Create(s, einstellungen);
            // The settings leave the XML declaration switched on, so each part starts with one.
            new XDocument(wurzel).Save(writer);
        }
    }
}
