/*
 * Turns designspace XML bytes into a DesignSpaceDocument holding axes and sources. Read rejects
 * empty or oversized input, loads the XML with DTDs prohibited and no resolver, and checks the
 * root element. It then reads only direct children: the first <axes> element's <axis> entries, and
 * the first <sources> element's <source> entries with their <location> dimensions. Unreadable XML
 * surfaces as InvalidDataException, while a missing or unparsable number quietly becomes 0.
 */
using System.Globalization;
using System.IO;
using System.Xml;

namespace AlnoTo.Fonts;

/// <summary>
/// Liest designspace-XML soweit die Skript-Kette es braucht (E4-W7).
/// </summary>
public static class DesignSpaceReader
{
    /// <summary>
    /// 8 MiB, i.e. 8,388,608 bytes; larger input is rejected before any parsing starts.
    /// </summary>
    private const int MaxSize = 8 * 1024 * 1024;

    /// <summary>Liest ein designspace-XML aus Bytes.</summary>
    public static DesignSpaceDocument Read(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        if (bytes.Length == 0 || bytes.Length > MaxSize)
        {
            throw new InvalidDataException(
                "Leere oder zu grosse designspace-Datei.");
        }

        // With DtdProcessing.Prohibit, any DOCTYPE makes the reader throw an XmlException, which
        // the catch below turns into InvalidDataException.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
        };
        var doc = new XmlDocument { XmlResolver = null };
        try
        {
            using var ms = new MemoryStream(bytes);
            using var reader = XmlReader.Create(ms, settings);
            doc.Load(reader);
        }
        catch (XmlException ex)
        {
            throw new InvalidDataException(
                "Kein lesbares designspace-XML.", ex);
        }

        var root = doc.DocumentElement;
        if (root == null || root.LocalName != "designspace")
        {
            throw new InvalidDataException(
                "Wurzelelement ist kein <designspace>.");
        }

        var axes = new List<DesignSpaceAxis>();
        // Only the first direct <axes> child counts; without one the axis list stays empty.
        var axesEl = Children(root)
            .FirstOrDefault(e => e.LocalName == "axes");
        if (axesEl != null)
        {
            foreach (var el in Children(axesEl)
                .Where(e => e.LocalName == "axis"))
            {
                // GetAttribute yields an empty string for a missing attribute, so an absent tag or
                // name becomes "" and an absent number becomes 0.
                axes.Add(new DesignSpaceAxis(
                    el.GetAttribute("tag"),
                    el.GetAttribute("name"),
                    ParseNum(el.GetAttribute("minimum")),
                    ParseNum(el.GetAttribute("default")),
                    ParseNum(el.GetAttribute("maximum"))));
            }
        }

        var sources = new List<DesignSpaceSource>();
        var sourcesEl = Children(root)
            .FirstOrDefault(e => e.LocalName == "sources");
        if (sourcesEl != null)
        {
            foreach (var el in Children(sourcesEl)
                .Where(e => e.LocalName == "source"))
            {
                var location = new Dictionary<string, double>();
                var locEl = Children(el)
                    .FirstOrDefault(e => e.LocalName == "location");
                if (locEl != null)
                {
                    foreach (var dim in Children(locEl)
                        .Where(e => e.LocalName == "dimension"))
                    {
                        // Only xvalue is read, and a repeated dimension name overwrites the
                        // earlier value.
                        location[dim.GetAttribute("name")] =
                            ParseNum(dim.GetAttribute("xvalue"));
                    }
                }

                // HasAttribute keeps an absent familyname or stylename as null, distinct from an
                // attribute that is present but empty.
                sources.Add(new DesignSpaceSource(
                    el.GetAttribute("filename"),
                    el.HasAttribute("familyname") ? el.GetAttribute("familyname") : null,
                    el.HasAttribute("stylename") ? el.GetAttribute("stylename") : null,
                    location));
            }
        }

        return new DesignSpaceDocument(axes, sources);

        static IEnumerable<XmlElement> Children(XmlElement e)
            => e.ChildNodes.OfType<XmlElement>();
        // Float style with the invariant culture: "1e2" gives 100, but "400,5" fails because
        // thousands separators are not allowed, and so yields 0.
        static double ParseNum(string t)
        {
            return double.TryParse(
                t,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var v)
                ? v
                : 0;
        }
    }
}
