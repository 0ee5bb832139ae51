using System.Globalization;
using System.Text;
using System.Xml;

namespace AlnoTo.Fonts;

/// <summary>One source master within a DesignSpace document.</summary>
/// <param name="Filename">Master source file name, as listed in the document (not resolved to disk).</param>
/// <param name="FamilyName">Suggested family name for this master, or <see langword="null"/> when unspecified.</param>
/// <param name="StyleName">Suggested style name for this master, or <see langword="null"/> when unspecified.</param>
/// <param name="Location">
/// Location of this master keyed by axis name (e.g. <c>"Weight"</c> → <c>300</c>). Values are the
/// decoded <c>xvalue</c> attributes.
/// A master element without a <c>&lt;location&gt;</c> yields an empty map (i.e. cannot be located on any axis).
/// </param>
public sealed record DesignSpaceSource(string Filename, string? FamilyName, string? StyleName, IReadOnlyDictionary<string, double> Location);

/// <summary>An immutable model of a UFO DesignSpace document (<c>.designspace</c>): weight/style axes plus source masters.</summary>
/// <remarks>Only the <c>axes</c> and <c>sources</c> blocks are fully modelled; instances, rules, glyph substitutions and
/// glyph filtering are not parsed.</remarks>
/// <param name="Axes">Declared design axes in document order.</param>
/// <param name="Sources">Declared master sources in document order.</param>
public sealed record DesignSpaceDocument(IReadOnlyList<DesignSpaceAxis> Axes, IReadOnlyList<DesignSpaceSource> Sources);

/// <summary>Serializes a <see cref="DesignSpaceDocument"/> to UTF-8 XML bytes (XmlWriter-based).</summary>
/// <exception cref="ArgumentNullException"><paramref name="doc"/> is <see langword="null"/>.</exception>
public static class DesignSpaceWriter
{
    /// <summary>Serializes <paramref name="doc"/> to freshly allocated UTF-8 XML bytes. All numbers use <see cref="CultureInfo.InvariantCulture"/>.</summary>
    /// <param name="doc">Document to serialize.</param>
    /// <returns>UTF-8 XML bytes.</returns>
    public static byte[] Write(DesignSpaceDocument doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        var inv = CultureInfo.InvariantCulture;

        // No byte order mark is emitted, so the output begins directly with the XML declaration.
        var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false) };
        using var stream = new MemoryStream();
        // The writer must be disposed at the end of this block so it flushes into the stream.
        // Calling ToArray before that point could return truncated XML.
        using (var xw = XmlWriter.Create(stream, settings))
        {
            xw.WriteStartDocument();
            xw.WriteStartElement("designspace");
            xw.WriteAttributeString("format", "4.0");

            xw.WriteStartElement("axes");
            foreach (var axis in doc.Axes)
            {
                xw.WriteStartElement("axis");
                xw.WriteAttributeString("tag", axis.Tag);
                xw.WriteAttributeString("name", axis.Name);
                xw.WriteAttributeString("minimum", Num(axis.Minimum, inv));
                xw.WriteAttributeString("default", Num(axis.Default, inv));
                xw.WriteAttributeString("maximum", Num(axis.Maximum, inv));
                xw.WriteEndElement();
            }
            xw.WriteEndElement();

            xw.WriteStartElement("sources");
            foreach (var source in doc.Sources)
            {
                xw.WriteStartElement("source");
                xw.WriteAttributeString("filename", source.Filename);
                // Null and empty names are both omitted, so an empty name reads back as null
                // rather than "".
                if (!string.IsNullOrEmpty(source.FamilyName)) xw.WriteAttributeString("familyname", source.FamilyName);
                if (!string.IsNullOrEmpty(source.StyleName)) xw.WriteAttributeString("stylename", source.StyleName);
                xw.WriteStartElement("location");
                // One dimension element is written per map entry, in the dictionary's enumeration
                // order.
                foreach (var (name, value) in source.Location)
                {
                    xw.WriteStartElement("dimension");
                    xw.WriteAttributeString("name", name);
                    xw.WriteAttributeString("xvalue", Num(value, inv));
                    xw.WriteEndElement();
                }
                xw.WriteEndElement();
                xw.WriteEndElement();
            }
            xw.WriteEndElement();

            xw.WriteEndElement();
            xw.WriteEndDocument();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Invariant culture always uses a period as the decimal separator, so the reader's invariant
    /// parse reads the same text back, e.g. 300.5 → "300.5".
    /// </summary>
    private static string Num(double v, CultureInfo inv) => v.ToString(inv);
}

/// <summary>Parses UFO DesignSpace XML into a <see cref="DesignSpaceDocument"/>. Namespace-agnostic; parse failures surface as <see cref="InvalidDataException"/> (XmlException wrapped).</summary>
/// <remarks>Safe by default (DTD handling prohibited, no external resolver) and bounded by an 8 MiB input cap. Only the <c>axes</c> and <c>sources</c> blocks are parsed; all other XML is ignored.</remarks>
public static class DesignSpaceReader
{
    /// <summary>
    /// 8 MiB is 8,388,608 bytes. Lengths from 8,388,609 up are rejected, as is zero.
    /// </summary>
    private const int MaxBytes = 8 * 1024 * 1024;

    /// <summary>Parses UTF-8 XML <see cref="byte"/>[]s (a UFO DesignSpace document) into a <see cref="DesignSpaceDocument"/>.</summary>
    /// <param name="bytes">Raw document bytes.</param>
    /// <returns>A new <see cref="DesignSpaceDocument"/> snapshot.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="bytes"/> is <see langword="null"/>.</exception>
    /// <exception cref="InvalidDataException">Input is empty, exceeds 8 MiB, has a DOCTYPE, malformed XML, missing root <c>designspace</c>, or otherwise unparseable.</exception>
    public static DesignSpaceDocument Read(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        if (bytes.Length == 0 || bytes.Length > MaxBytes)
            throw new InvalidDataException("DesignSpace data is empty or exceeds the 8 MiB input cap.");

        // With DTDs prohibited, a DOCTYPE raises XmlException, which is rethrown below as
        // InvalidDataException. The null resolver stops external resources from being fetched.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        var doc = new XmlDocument { XmlResolver = null };
        try
        {
            using var ms = new MemoryStream(bytes);
            using var reader = XmlReader.Create(ms, settings);
            doc.Load(reader);
        }
        catch (XmlException ex)
        {
            throw new InvalidDataException("DesignSpace XML is malformed.", ex);
        }

        // The root is matched by local name only, so any namespace prefix or URI is accepted.
        var root = doc.DocumentElement;
        if (root == null || root.LocalName != "designspace")
            throw new InvalidDataException("Not a DesignSpace document.");

        var axes = new List<DesignSpaceAxis>();
        // Only the first axes element is read, and any later ones are ignored. The same holds for
        // sources below.
        var axesEl = Children(root).FirstOrDefault(e => e.LocalName == "axes");
        if (axesEl != null)
        {
            // A missing attribute reads as an empty string. A missing or unparseable number
            // becomes 0 through ParseDouble.
            foreach (var ax in Children(axesEl).Where(e => e.LocalName == "axis"))
                axes.Add(new DesignSpaceAxis(ax.GetAttribute("tag"), ax.GetAttribute("name"),
                                             ParseDouble(ax.GetAttribute("minimum")), ParseDouble(ax.GetAttribute("default")), ParseDouble(ax.GetAttribute("maximum"))));
        }

        var sources = new List<DesignSpaceSource>();
        var sourcesEl = Children(root).FirstOrDefault(e => e.LocalName == "sources");
        if (sourcesEl != null)
        {
            foreach (var src in Children(sourcesEl).Where(e => e.LocalName == "source"))
            {
                // If a dimension name repeats, the last one wins because the indexer overwrites.
                var loc = new Dictionary<string, double>();
                var locEl = Children(src).FirstOrDefault(e => e.LocalName == "location");
                if (locEl != null)
                    foreach (var dim in Children(locEl).Where(e => e.LocalName == "dimension"))
                        loc[dim.GetAttribute("name")] = ParseDouble(dim.GetAttribute("xvalue"));

                // HasAttribute separates an absent name (null) from one that is present but empty
                // ("").
                sources.Add(new DesignSpaceSource(src.GetAttribute("filename"),
                    src.HasAttribute("familyname") ? src.GetAttribute("familyname") : null,
                    src.HasAttribute("stylename") ? src.GetAttribute("stylename") : null, loc));
            }
        }

        return new DesignSpaceDocument(axes, sources);
    }

    /// <summary>
    /// Only element children are returned. Text, comments and processing instructions are skipped.
    /// </summary>
    private static IEnumerable<XmlElement> Children(XmlElement e) => e.ChildNodes.OfType<XmlElement>();

    /// <summary>
    /// Null, empty or unparseable text yields 0. For example, "1e3" gives 1000, but "1,5" fails
    /// because thousands separators are not allowed, so it yields 0.
    /// </summary>
    internal static double ParseDouble(string s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
}
