using System.IO;
using System.Xml;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Writer;

namespace Wellavik.PDFTools.Forms;

/// <summary>
///     Schreibt Feldwerte in die XFA-Datensatzdaten eines Dokuments. Vorhandene
///     Elemente werden an ihrem Ort geaendert, noch fehlende unter dem ersten
///     Gruppenelement von <c>data</c> angelegt.
///     Geschrieben wird nur der Datensatz (<c>datasets</c> des AcroForm-
///     <c>XFA</c>-Schluessels) als inkrementelle Aktualisierung. Vorlage, Layout und
///     Skripte bleiben unangetastet.
/// </summary>
public static class XfaDataFiller
{
    /// <summary>
    ///     Laed das Dokument, setzt die Werte und gibt den erneuerten Datei Stand
    ///     zurueck. Ungueltige Felder (kein gueltiger XML-Elementname oder von der
    ///     Vorlage abgelehnt) werden gemeldet und nicht geschrieben, gueltige
    ///     trotzdem.
    /// </summary>
    /// <param name="removeUsageRights">
    ///     Entfernt die Benutzungsrechte (<c>UR3</c>/<c>UR</c>) aus dem
    ///     <c>/Perms</c>-Eintrag des Katalogs: Aenderungen an einem Dokument mit
    ///     aktiver Benutzungsrechtssignatur machen diese ungueltig.
    /// </param>
    public static XfaFillResult Fill(
        ReadOnlyMemory<byte> pdf,
        IReadOnlyDictionary<string, string> values,
        bool removeUsageRights = false)
    {
        // Null keys or values are rejected before anything is loaded, so a bad dictionary never
        // produces a partially filled result.
        ArgumentNullException.ThrowIfNull(values);
        foreach ((string key, string value) in values)
            if (key == null || value == null)
                throw new ArgumentException(
                    "Weder Schluessel noch Wert duerfen null sein.", nameof(values));

        // A copy of the input is kept so that every status after loading can return the unchanged
        // bytes.
        byte[] original = pdf.ToArray();
        PdfLoadResult load = PdfDocument.Load(pdf);
        // Recovered documents are filled as well; any other load status returns no bytes at all.
        if (load.Status is not (PdfLoadStatus.Success or PdfLoadStatus.Repaired)
            || load.Document is not { } document)
            return new XfaFillResult(null, XfaFillStatus.DocumentNotLoadable,
                XfaClassification.None, []);

        XfaClassification classification = document.GetXfaClassification();
        if (document.Trailer.ContainsKey("Encrypt"))
            return new XfaFillResult(original, XfaFillStatus.EncryptedNotSupported,
                classification, []);

        if (XfaPackages.FindDatasets(document) is not { } location)
            return new XfaFillResult(original, XfaFillStatus.NoXfa,
                classification, []);

        // Den Datensatz parsen und nur nach Erfolg schreiben: bleibt das hier
        // aus, kommt das unveraenderte Dokument mit der Meldung MalformedXfa
        // zurueck.
        byte[]? decoded = XfaPackages.TryDecode(document.Resolver, location.Stream);
        if (decoded == null || XfaPackages.LoadXml(decoded, false) is not { } data
            || XfaPackages.FindDataRoot(data) is not { } dataRoot)
            return new XfaFillResult(original, XfaFillStatus.MalformedXfa,
                classification, []);

        // Die Vorlage bindet Felder an Datensatzelemente und normiert die Werte.
        // Ohne lesbare Vorlage wird der Name ohne Normierung auf ein
        // Datensatzelement geschrieben.
        byte[]? templateXml = XfaPackages.FindPackageXml(document, "template");
        // A template that does not parse is treated like a missing one: there are no bindings, and
        // values are written by name without normalisation.
        XmlDocument? template = templateXml == null ? null : XfaPackages.LoadXml(templateXml, false);
        IReadOnlyDictionary<string, XfaBindung> bindings;
        bindings = template == null ? new Dictionary<string, XfaBindung>()
            : XfaVorlagenBindung.Lies(template);
        List<string> warnings = [];
        IReadOnlyList<string> filled = ApplyValues(
            data, dataRoot, values, bindings, warnings);
        // The datasets were parsed without whitespace preservation, so insignificant whitespace
        // from the source is not written back.
        byte[] updatedXml = Serialize(data);

        PdfStream updatedStream = RebuildStream(location.Stream, updatedXml);
        // The datasets stream keeps its object id, so the update replaces it in place rather than
        // adding a new object.
        List<IncrementalWriter.PdfUpdate> updates =
        [
            new IncrementalWriter.PdfUpdate(location.StreamId, updatedStream),
        ];
        // RemoveUsageRights runs only when requested, and removed is true only if a UR3 or UR
        // entry was actually dropped.
        bool removed = removeUsageRights && RemoveUsageRights(document, updates);

        // The update is appended after the original bytes using the old trailer, so earlier
        // revisions stay intact.
        byte[] result = IncrementalWriter.AppendUpdate(
            pdf, updates, document.Trailer);
        if (classification == XfaClassification.Hybrid)
        {
            //  Hybride Formulare tragen auch die AcroForm-Felder.
            PdfFillResult acro = PdfFormFiller.Fill(result, values);
            // If the AcroForm fill does not succeed, the XFA-only update is still returned with
            // Success.
            if (acro.Status == FillStatus.Success
                && acro.Bytes is { } acroBytes)
                result = acroBytes;
        }

        // filled lists only the keys actually written; every rejected key appears in warnings
        // instead.
        return new XfaFillResult(result, XfaFillStatus.Success,
            classification, filled) { Warnings = warnings,
            UsageRightsRemoved = removed };
    }

    /// <summary>
    /// Queues a replacement catalog without UR3 and UR. Returns false and adds nothing when Root is
    /// not indirect or Perms holds neither entry.
    /// </summary>
    private static bool RemoveUsageRights(
        PdfDocument document, List<IncrementalWriter.PdfUpdate> updates)
    {
        if (document.Trailer["Root"] is not PdfReference rootReference
            || document.Resolver.Resolve<PdfDictionary>(
                   document.Catalog["Perms"]) is not { } perms
            || !perms.ContainsKey("UR3") && !perms.ContainsKey("UR"))
            return false;

        PdfDictionary kept = new();
        foreach ((string key, PdfObject value) in perms.Entries)
            if (key is not ("UR3" or "UR"))
                kept[key] = value;

        PdfDictionary changedCatalog = new();
        foreach ((string key, PdfObject value) in document.Catalog.Entries)
        {
            // Perms is dropped entirely when no other entry remains, instead of being written as
            // an empty dictionary.
            if (key != "Perms")
                changedCatalog[key] = value;
            else if (kept.Entries.Any())
                changedCatalog[key] = kept;
        }

        // The reduced Perms dictionary is written inline in the new catalog, even if it was an
        // indirect object before.
        updates.Add(new IncrementalWriter.PdfUpdate(rootReference.Id, changedCatalog));
        return true;
    }

    /// <summary>
    ///     Setzt jeden Schluessel als Pfad unter dem ersten Gruppenelement. Bekannte
    ///     Felder werden ueber die Vorlagenbindung normiert und an ihren
    ///     gebundenen Pfad geschrieben.
    /// </summary>
    private static List<string> ApplyValues(
        XmlDocument document,
        XmlElement dataRoot,
        IReadOnlyDictionary<string, string> values,
        IReadOnlyDictionary<string, XfaBindung> bindings,
        List<string> warnings)
    {
        List<string> filled = [];
        XmlElement? firstGroup = dataRoot.ChildNodes.OfType<XmlElement>().FirstOrDefault();
        // Unbound keys go under the first child of data only if that child has element children of
        // its own. For example, <data><form1><a/></form1></data> gives form1, and
        // <data><x/></data> gives data.
        XmlElement targetRoot = firstGroup != null
            && firstGroup.ChildNodes.OfType<XmlElement>().Any()
                ? firstGroup
                : dataRoot;

        foreach ((string key, string value) in values)
        {
            string text = value;
            XmlElement? element;
            if (bindings.TryGetValue(key, out XfaBindung? binding))
            {
                if (binding.Art == XfaBindungsArt.OhneDaten)
                {
                    warnings.Add(key
                                 + ": bindet laut Vorlage keine Daten (bind none), nicht"
                                 + " geschrieben.");
                    continue;
                }

                if (!XfaVorlagenBindung.Normiere(binding, value, out text))
                {
                    warnings.Add($"{key}: Wert \"{value}\" passt nicht, erlaubt: "
                                 + $"{string.Join(", ", binding.Werte.Select(w => "\"" + w + "\""))}"
                                 + (binding.KnopfWerte.Count > 0
                                     ? " oder ein Knopfname ("
                                       + string.Join(", ", binding.KnopfWerte.Keys) + ")"
                                     : string.Empty)
                                 + "; nicht geschrieben.");
                    continue;
                }

                // Bound paths start at dataRoot, not at targetRoot, and the key itself is the last
                // path step.
                element = Ensure(
                    document, dataRoot,
                    [.. binding.Pfad, key]);
            }
            else
                element = FindByLocalName(dataRoot, key)
                          ?? Ensure(document, targetRoot, [key]);

            // Null here means Ensure met a path step that is not a valid XML name.
            if (element == null)
                warnings.Add(key + ": kein gueltiger XML-Elementname, nicht geschrieben.");
            else
            {
                // InnerText replaces all existing child content with a single text node.
                element.InnerText = text;
                filled.Add(key);
            }
        }

        return filled;
    }

    /// <summary>
    ///     Geht den Pfad ab und legt fehlende Elemente darunter an; liefert
    ///     <c>null</c>, wenn ein Schritt kein gueltiger XML-Elementname ist.
    /// </summary>
    private static XmlElement? Ensure(
        XmlDocument document, XmlElement start, IReadOnlyList<string> path)
    {
        XmlElement parent = start;
        foreach (string segment in path)
        {
            // Matching uses the local name only, so an existing prefixed element is reused, while
            // new elements are created without a namespace.
            XmlElement? next = parent.ChildNodes.OfType<XmlElement>()
                .FirstOrDefault(e => string.Equals(e.LocalName, segment, StringComparison.Ordinal));
            if (next == null)
            {
                try
                {
                    next = document.CreateElement(XmlConvert.VerifyName(segment));
                }
                catch (XmlException)
                {
                    return null;
                }
                catch (ArgumentNullException)
                {
                    return null;
                }

                parent.AppendChild(next);
            }

            parent = next;
        }

        return parent;
    }

    private static XmlElement? FindByLocalName(XmlElement root, string localName)
    {
        foreach (XmlNode node in root.GetElementsByTagName("*"))
        {
            if (node is XmlElement e
                && string.Equals(e.LocalName, localName, StringComparison.Ordinal))
                return e;
        }

        return null;
    }

    private static byte[] Serialize(XmlDocument document)
    {
        // Output has no BOM, and an XML declaration is written only if the parsed datasets started
        // with one.
        XmlWriterSettings settings = new()
        {
            Encoding = new System.Text.UTF8Encoding(false),
            OmitXmlDeclaration = document.FirstChild is not XmlDeclaration,
        };
        using MemoryStream memory = new();
        using (XmlWriter writer = XmlWriter.Create(memory, settings))
            document.Save(writer);
        return memory.ToArray();
    }

    /// <summary>
    ///     Neues Stromobjekt mit dem geaenderten Inhalt: die alten
    ///     Kodierungsoptionen (<c>Filter</c>, <c>DecodeParms</c>) wuerden den Inhalt
    ///     falsch beschreiben und kommen heraus, ebenso die alte <c>Length</c>.
    /// </summary>
    private static PdfStream RebuildStream(PdfStream original, byte[] xml)
    {
        PdfDictionary dictionary = new();
        foreach ((string key, PdfObject value) in original.Dictionary.Entries)
        {
            // Without Filter, the new stream holds the plain serialized XML.
            if (key is not ("Filter" or "DecodeParms" or "Length"))
                dictionary[key] = value;
        }

        return new PdfStream(dictionary, xml);
    }
}
