/*
 * Turns an XmpFields value into an x:xmpmeta/rdf:RDF/rdf:Description XML string, and reads such a
 * string back into an XmpFields. Build maps each non-null field to an XMP shape: language
 * alternatives for title, description and rights, an ordered list for the creator, unordered bags
 * for keywords and hierarchical keywords, and Description attributes for rating and label. Parse
 * looks each field up across every rdf:Description in the document. The static namespaces are
 * shared by both directions and by the private helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace AlnoTo.Imaging;

/// <summary>
/// Minimal, dependency-free XMP (Adobe XML Metadata Platform) packet builder and reader —
/// the XML:com.adobe.xmp metadata model shared by JPEG (APP1 segment), PNG (iTXt chunk,
/// keyword "XML:com.adobe.xmp") and TIFF/DNG (tag 700, XMLPacket).
/// </summary>
public static class XmpImagePacket
{
    /// <summary>
    /// These namespaces only build names; the prefixes written for them come from the xmlns
    /// attributes added in Build.
    /// </summary>
    private static readonly XNamespace rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    private static readonly XNamespace xmp = "http://ns.adobe.com/xap/1.0/";
    private static readonly XNamespace dc = "http://purl.org/dc/elements/1.1/";
    private static readonly XNamespace xmpmeta = "adobe:ns:meta/";
    private static readonly XNamespace lr = "http://ns.adobe.com/lightroom/1.0/";

    /// <summary>The iTXt keyword that identifies an XMP packet in a PNG file.</summary>
    public const string PngKeyword = "XML:com.adobe.xmp";

    /// <summary>The TIFF/DNG tag number carrying the XMP packet (XMLPacket).</summary>
    public const int TiffTag = 700;

    /// <summary>
    /// The JPEG APP1 signature identifying an XMP packet, including the mandatory trailing
    /// null-terminator byte. Exposed so codec code can point at the exact same signature.
    /// </summary>
    public static readonly byte[] JpegSignatureBytes =
        "http://ns.adobe.com/xap/1.0/\0"u8.ToArray();

    /// <summary>
    /// Builds a complete XMP packet. Only fields that are non-null are written
    /// (<see cref="XmpFields.Rating"/> must lie between -1 and 5):
    /// <c>&lt;rdf:Description rdf:about="" xmlns:dc="..." xmlns:xmp="..." xmlns:lr="..."&gt;</c>.
    /// </summary>
    public static string Build(XmpFields fields)
    {
        ArgumentNullException.ThrowIfNull(fields);

        // Rating is checked before any XML is built, so a value such as 6 throws and no packet is
        // produced, while null skips the check.
        if (fields.Rating is { } r && (r < -1 || r > 5))
            throw new ArgumentOutOfRangeException(nameof(fields), r, "XMP xmp:Rating must be between -1 and 5.");

        var description = new XElement(rdf + "Description", new XAttribute(rdf + "about", string.Empty));

        // Title, description and rights each become an rdf:Alt holding a single x-default entry,
        // built by Alt.
        if (fields.Title is { } title)
            description.Add(new XElement(dc + "title", Alt(title)));
        if (fields.Description is { } caption)
            description.Add(new XElement(dc + "description", Alt(caption)));
        if (fields.Rights is { } rights)
            description.Add(new XElement(dc + "rights", Alt(rights)));
        // Only one creator is stored, as the sole item of an ordered rdf:Seq.
        if (fields.Creator is { } creator)
            description.Add(new XElement(dc + "creator", new XElement(rdf + "Seq", new XElement(rdf + "li", creator))));
        // An empty keyword list writes nothing, exactly as null does.
        if (fields.Keywords is { Count: > 0 } keywords)
            description.Add(new XElement(dc + "subject", new XElement(rdf + "Bag", keywords.Select(k => new XElement(rdf + "li", k)))));

        // InvariantCulture keeps a rating of -1 written as "-1" whatever the current culture.
        if (fields.Rating is { } rating)
            description.Add(new XAttribute(xmp + "Rating", rating.ToString(CultureInfo.InvariantCulture)));
        if (fields.Label is { } label)
            description.Add(new XAttribute(xmp + "Label", label));
        if (fields.HierarchicalKeywords is { Count: > 0 } hierarchical)
            description.Add(new XElement(lr + "hierarchicalSubject", new XElement(rdf + "Bag", hierarchical.Select(h => new XElement(rdf + "li", h)))));

        // Prefix declarations are added only when a property in that namespace was written, so
        // serialization uses xmp: and lr: instead of generated prefixes.
        if (fields.Rating is not null || fields.Label is not null)
            description.Add(new XAttribute(XNamespace.Xmlns + "xmp", xmp.NamespaceName));
        if (fields.HierarchicalKeywords is { Count: > 0 })
            description.Add(new XAttribute(XNamespace.Xmlns + "lr", lr.NamespaceName));

        var packet = new XElement(xmpmeta + "xmpmeta",
            new XAttribute(XNamespace.Xmlns + "x", xmpmeta.NamespaceName),
            new XElement(rdf + "RDF",
                new XAttribute(XNamespace.Xmlns + "rdf", rdf.NamespaceName),
                description));
        // dc is declared on every Description, even when no dc property was written.
        description.Add(new XAttribute(XNamespace.Xmlns + "dc", dc.NamespaceName));

        // DisableFormatting puts the whole packet on one line with no indentation.
        string body = packet.ToString(SaveOptions.DisableFormatting);
        return body;
    }

    /// <summary>
    /// Parses an XMP packet and extracts exactly the fields this library understands.
    /// Any XML construct this library does not understand is simply ignored.
    /// </summary>
    public static XmpFields Parse(string packet)
    {
        // With DTDs prohibited, any DOCTYPE raises XmlException, which is rethrown below as
        // InvalidDataException.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
        };

        XDocument doc;
        try
        {
            using var stringReader = new StringReader(packet);
            using var reader = XmlReader.Create(stringReader, settings);
            doc = XDocument.Load(reader);
        }
        catch (XmlException ex)
        {
            throw new InvalidDataException("The XMP packet is not well-formed XML.", ex);
        }

        // All Descriptions at any depth are searched together, and for each property the first
        // Description holding it in document order wins, so properties split across Descriptions
        // are merged.
        var descriptions = doc.Descendants(rdf + "Description").ToList();
        // A packet without any Description is not an error and yields an XmpFields with every
        // member null.
        if (descriptions.Count == 0)
            return new XmpFields(null, null, null, null, null, null, null, null);

        // Only direct children of each Description are checked, not deeper descendants.
        static XElement? FindElement(XName name, List<XElement> all)
            => all.Select(d => d.Element(name)).FirstOrDefault(e => e is not null);

        static string? FindAttribute(List<XElement> all, XName name)
            => all.Select(d => (string?)d.Attribute(name)).FirstOrDefault(v => v is not null);

        string? title = AltValue(FindElement(dc + "title", descriptions));
        string? captionValue = AltValue(FindElement(dc + "description", descriptions));
        string? rights = AltValue(FindElement(dc + "rights", descriptions));
        string? creator = SeqFirst(FindElement(dc + "creator", descriptions));
        var keywords = ReadBag(FindElement(dc + "subject", descriptions));

        // The attribute form is tried before the element form; xmp:Rating=" 3 " trims to "3" and
        // parses to 3, non-integer text gives null, and the -1 to 5 range from Build is not
        // enforced here.
        string? ratingText = (string?)FindAttribute(descriptions, xmp + "Rating")
                             ?? FindElement(xmp + "Rating", descriptions)?.Value;
        int? rating = int.TryParse(ratingText?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedRating)
            ? parsedRating
            : null;
        string? labelText = (string?)FindAttribute(descriptions, xmp + "Label")
                            ?? FindElement(xmp + "Label", descriptions)?.Value;

        var hierarchical = ReadBag(FindElement(lr + "hierarchicalSubject", descriptions));

        // Empty bags become null, and the label is trimmed, with whitespace-only text becoming
        // null.
        return new XmpFields(
            title,
            captionValue,
            creator,
            rights,
            keywords.Count > 0 ? keywords : null,
            rating,
            string.IsNullOrWhiteSpace(labelText) ? null : labelText.Trim(),
            hierarchical.Count > 0 ? hierarchical : null);
    }

    private static XElement Alt(string x)
        => new XElement(rdf + "Alt", new XElement(rdf + "li", new XAttribute(XNamespace.Xml + "lang", "x-default"), x));

    /// <summary>
    /// The first rdf:li in document order is taken, not specifically the x-default one; a property
    /// with no li, such as a dc:title whose content is just Sunset, falls back to its trimmed text,
    /// and blank text gives null.
    /// </summary>
    private static string? AltValue(XElement? wrapper)
    {
        if (wrapper is null)
            return null;
        string? value = wrapper.Descendants(rdf + "li").FirstOrDefault()?.Value;
        return value ?? (string.IsNullOrWhiteSpace(wrapper.Value) ? null : wrapper.Value.Trim());
    }

    /// <summary>
    /// Only the first item is returned, so further creators are dropped, and the container is not
    /// checked to be a Seq.
    /// </summary>
    private static string? SeqFirst(XElement? wrapper)
        => wrapper?.Descendants(rdf + "li").FirstOrDefault()?.Value;

    /// <summary>
    /// Every rdf:li value is collected in order, empty ones included; a missing element gives an
    /// empty list, which Parse turns into null.
    /// </summary>
    private static List<string> ReadBag(XElement? element)
        => element?.Descendants(rdf + "li").Select(item => item.Value).ToList() ?? new List<string>();
}
