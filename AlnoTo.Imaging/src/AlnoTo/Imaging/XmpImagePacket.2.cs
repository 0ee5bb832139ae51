using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace AlnoTo.Imaging;

/// <summary>
/// Verpackt und entpackt den im Metadaten-Stapel transportierten XMP-Datensatz: die Umwandlung zwischen einem
/// <see cref="XmpFields" />-Datensatz und dem XMP-Paket, einem in <c>&lt;?xpacket begin=... end=...?&gt;</c>
/// eingebetteten XML-Dokument.
/// </summary>
public static class XmpImagePacket
{
    // Die für Bildbearbeitung üblichen XMP-Namensräume. Das Paket verwendet immer dieselben Vorsätze — so liefern die
    // separaten Schreibvorgänge derselben Datei byte-identische XML-Baeume.
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
    private static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    private static readonly XNamespace X = "adobe:ns:meta/";
    private static readonly XNamespace Xmp = "http://ns.adobe.com/xap/1.0/";
    private static readonly XNamespace Lr = "http://ns.adobe.com/lightroom/1.0/";

    /// <summary>Schluesselwort der Ergänzungsdaten-Parzelle im PNG (<c>iTXt</c>) — fester Wert, NICHT disponibel.</summary>
    public const string PngKeyword = "XML:com.adobe.xmp";

    /// <summary>TIFF-Tag des XMP-Pakets — fester Wert, NICHT disponibel.</summary>
    public const int TiffTag = 700;

    /// <summary>
    /// Signatur des APP1-Abschnitts im JPEG-Datenstrom samt abschliessendem Null-Byte (<c>00</c>) — ein fester
    /// Prefix, NICHT disponibel. Danach folgt das XMP-Paket.
    /// </summary>
    public static readonly byte[] JpegSignatureBytes = "http://ns.adobe.com/xap/1.0/\0"u8.ToArray();

    /// <summary>Parst ein XMP-Paket in einen <see cref="XmpFields" />-Datensatz.</summary>
    public static XmpFields Parse(string packet)
    {
        // Weder DTD noch externe Entitäten werden verarbeitet.
        XmlReaderSettings readerSettings = new()
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
        };

        XDocument document;

        try
        {
            using StringReader stringReader = new(packet);
            using XmlReader reader = XmlReader.Create(stringReader, readerSettings);

            // DTDs are prohibited, so a packet containing a DOCTYPE throws here and is reported as
            // InvalidDataException below.
            document = XDocument.Load(reader);
        }
        catch (XmlException exception)
        {
            // Malformed XML always leaves as InvalidDataException, with the XmlException kept as
            // the inner exception.
            throw new InvalidDataException("Das XMP-Paket ist kein gueltiges XML.", exception);
        }

        // Every rdf:Description in the document is searched, and for each field the first match
        // wins, so properties split over several descriptions are still found.
        List<XElement> descriptions = [.. document.Descendants(Rdf + "Description")];

        if (descriptions.Count == 0)
        {
            // A packet without any rdf:Description yields a record with all eight fields null
            // rather than an error.
            return new(null, null, null, null, null, null, null, null);
        }

        // Erstes Element namens name in einem der rdf:Description-Elemente.
        XElement? Find(XName name) => descriptions.Select(description => description.Element(name)).FirstOrDefault(element => element != null);

        // Erstes Attribut namens name in einem der rdf:Description-Elemente.
        string? FindAttribute(XName name) => descriptions.Select(description => (string?)description.Attribute(name)).FirstOrDefault(value => value != null);

        string? title = ReadAltOrValue(Find(Dc + "title"));
        string? description = ReadAltOrValue(Find(Dc + "description"));
        string? rights = ReadAltOrValue(Find(Dc + "rights"));
        string? creator = ReadSeqFirst(Find(Dc + "creator"));
        List<string>? keywords = ReadBagAll(Find(Dc + "subject"));
        List<string>? hierarchical = ReadBagAll(Find(Lr + "hierarchicalSubject"));
        // Rating may be an attribute (as Build writes it) or a child element, and the attribute is
        // checked first.
        string? ratingText = FindAttribute(Xmp + "Rating") ?? (string?)Find(Xmp + "Rating");
        // A missing or non-numeric rating becomes null. Surrounding spaces are trimmed and the
        // invariant culture is used, so " 3 " gives 3.
        int? rating = int.TryParse(ratingText?.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int parsedRating) ? parsedRating : null;
        string? labelText = FindAttribute(Xmp + "Label") ?? (string?)Find(Xmp + "Label");
        // A label that is empty or only whitespace becomes null.
        string? label = string.IsNullOrWhiteSpace(labelText) ? null : labelText.Trim();

        // Empty keyword lists map to null, so passing the result back to Build writes no empty
        // bag.
        return new(
            title,
            description,
            creator,
            rights,
            keywords is { Count: > 0 } ? keywords : null,
            rating,
            label,
            hierarchical is { Count: > 0 } ? hierarchical : null
        );
    }

    // Das Sprachattribut einer dc:title/dc:description/dc:rights-Aussage ist immer der Standardwert (x-default) —
    // es wird nur eine Fassung geschrieben.
    private static XElement AltElement(string value) => new(Rdf + "Alt",
        new XElement(Rdf + "li", new XAttribute(XNamespace.Xml + "lang", "x-default"), value)
    );

    /// <summary>
    /// Takes the first rdf:li whatever its xml:lang. Without any rdf:li, the element's own text is
    /// used, trimmed, and blank text gives null.
    /// </summary>
    private static string? ReadAltOrValue(XElement? element)
    {
        if (element is null)
        {
            return null;
        }

        string? fromAlternatives = element.Descendants(Rdf + "li").FirstOrDefault()?.Value;
        return fromAlternatives ?? (string.IsNullOrWhiteSpace(element.Value) ? null : element.Value.Trim());
    }

    /// <summary>
    /// Only the first entry of the creator sequence is kept. Any further creators are dropped.
    /// </summary>
    private static string? ReadSeqFirst(XElement? element) => element?.Descendants(Rdf + "li").FirstOrDefault()?.Value;

    /// <summary>
    /// A missing element yields an empty list, never null.
    /// </summary>
    private static List<string> ReadBagAll(XElement? element) => [
        .. (element?.Descendants(Rdf + "li").Select(li => li.Value) ?? [])
    ];

    /// <summary>
    /// Erstellt aus einem <see cref="XmpFields" />-Datensatz das XMP-Paket mit den rdf/dc/xmp/lr-Vorsätzen.
    /// </summary>
    public static string Build(XmpFields fields)
    {
        ArgumentNullException.ThrowIfNull(fields);

        // The rating is checked before anything is built. -1 marks rejected and 0 to 5 are stars.
        if (fields.Rating is int rating and (< -1 or > 5))
        {
            throw new ArgumentOutOfRangeException(nameof(fields), rating, "Die Bewertung muss zwischen -1 (abgelehnt) und 5 (Sterne) liegen.");
        }

        // rdf:about is written empty, meaning the resource the packet is embedded in.
        XElement description = new(Rdf + "Description", new XAttribute(Rdf + "about", string.Empty));

        if (fields.Title is { } title)
        {
            description.Add(new XElement(Dc + "title", AltElement(title)));
        }

        if (fields.Description is { } desc)
        {
            description.Add(new XElement(Dc + "description", AltElement(desc)));
        }

        if (fields.Rights is { } rights)
        {
            description.Add(new XElement(Dc + "rights", AltElement(rights)));
        }

        if (fields.Creator is { } creator)
        {
            description.Add(new XElement(Dc + "creator", new XElement(Rdf + "Seq", new XElement(Rdf + "li", creator))));
        }

        // Empty keyword lists write nothing, matching Parse, which turns an empty bag into null.
        if (fields.Keywords is { Count: > 0 } keywords)
        {
            description.Add(new XElement(
                Dc + "subject",
                new XElement(Rdf + "Bag", keywords.Select(keyword => new XElement(Rdf + "li", keyword)))
            ));
        }

        if (fields.Rating is int ratingValue)
        {
            // The invariant culture keeps "-1" free of locale-specific minus signs.
            description.Add(new XAttribute(Xmp + "Rating", ratingValue.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        if (fields.Label is { } label)
        {
            description.Add(new XAttribute(Xmp + "Label", label));
        }

        if (fields.HierarchicalKeywords is { Count: > 0 } hierarchical)
        {
            description.Add(new XElement(
                Lr + "hierarchicalSubject",
                new XElement(Rdf + "Bag", hierarchical.Select(path => new XElement(Rdf + "li", path)))
            ));
        }

        // Nur die Vorsätze eintragen, die genutzt werden.
        if (fields.Rating is not null || fields.Label is not null)
        {
            description.Add(new XAttribute(XNamespace.Xmlns + "xmp", Xmp.NamespaceName));
        }

        if (fields.HierarchicalKeywords is { Count: > 0 })
        {
            description.Add(new XAttribute(XNamespace.Xmlns + "lr", Lr.NamespaceName));
        }

        XElement outer = new(
            X + "xmpmeta",
            new XAttribute(XNamespace.Xmlns + "x", X.NamespaceName),
            new XElement(Rdf + "RDF", new XAttribute(XNamespace.Xmlns + "rdf", Rdf.NamespaceName), description)
        );

        // dc wird erst hier, nach dem Zusammensetzen des Pakets, an rdf:Description gebunden.
        description.Add(new XAttribute(XNamespace.Xmlns + "dc", Dc.NamespaceName));

        // Without formatting no whitespace is added between elements, so repeated writes give
        // identical text.
        string xml = outer.ToString(SaveOptions.DisableFormatting);

        // Der xpacket-Kopf traegt das Byte-Reihenfolge-Zeichen, wie es die XMP-Spezifikation vorsieht.
        const string packetBegin = "<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>";
        // end="w" marks the packet as writable in place.
        const string packetEnd = "<?xpacket end=\"w\"?>";

        return string.Concat(packetBegin, xml, packetEnd);
    }
}
