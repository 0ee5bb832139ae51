/*
 * Serializes a DesignSpaceDocument into indented, BOM-less UTF-8 designspace XML marked
 * format="4.1", writing all axes first and then all sources. Numbers use the invariant culture so
 * DesignSpaceReader parses them back, and the <axes>, <sources> and every <location> element are
 * written even when empty.
 */
using System.Globalization;
using System.Text;
using System.Xml;

namespace AlnoTo.Fonts;

/// <summary>
/// Schreibt ein <see cref="DesignSpaceDocument"/> als designspace-4.1-XML (E4-W61).
/// </summary>
public static class DesignSpaceWriter
{
    /// <summary>Serialisiert das Dokument als designspace-4.1-XML.</summary>
    public static byte[] Write(DesignSpaceDocument doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        var ic = CultureInfo.InvariantCulture;
        var settings = new XmlWriterSettings
        {
            Indent = true,
            Encoding = new UTF8Encoding(false),
        };
        using var ms = new MemoryStream();
        // The writer is disposed at the end of this block, which flushes its buffered output into
        // ms before ToArray reads it below.
        using (var writer = XmlWriter.Create(ms, settings))
        {
            writer.WriteStartDocument();
            writer.WriteStartElement("designspace");
            writer.WriteAttributeString("format", "4.1");

            writer.WriteStartElement("axes");
            foreach (var axis in doc.Axes)
            {
                writer.WriteStartElement("axis");
                writer.WriteAttributeString("tag", axis.Tag);
                writer.WriteAttributeString("name", axis.Name);
                // Invariant formatting writes 0.5 as "0.5"; under a German current culture it
                // would be "0,5", which the reader's invariant parse rejects and turns into 0.
                writer.WriteAttributeString(
                    "minimum",
                    axis.Minimum.ToString(ic));
                writer.WriteAttributeString(
                    "default",
                    axis.Default.ToString(ic));
                writer.WriteAttributeString(
                    "maximum",
                    axis.Maximum.ToString(ic));
                writer.WriteEndElement();
            }

            writer.WriteEndElement();

            writer.WriteStartElement("sources");
            foreach (var source in doc.Sources)
            {
                writer.WriteStartElement("source");
                writer.WriteAttributeString("filename", source.Filename);
                // Null or empty names are left out, so after a round trip through
                // DesignSpaceReader an empty name comes back as null.
                if (!string.IsNullOrEmpty(source.FamilyName))
                {
                    writer.WriteAttributeString("familyname", source.FamilyName);
                }

                if (!string.IsNullOrEmpty(source.StyleName))
                {
                    writer.WriteAttributeString("stylename", source.StyleName);
                }

                writer.WriteStartElement("location");
                // Dimensions appear in the dictionary's enumeration order, and only xvalue is
                // written.
                foreach (var (axis, value) in source.Location)
                {
                    writer.WriteStartElement("dimension");
                    writer.WriteAttributeString("name", axis);
                    writer.WriteAttributeString(
                        "xvalue",
                        value.ToString(ic));
                    writer.WriteEndElement();
                }

                // Closes <location>, then <source>; after the loop <sources> and finally
                // <designspace> are closed in turn.
                writer.WriteEndElement();

                writer.WriteEndElement();
            }

            writer.WriteEndElement();

            writer.WriteEndElement();
            writer.WriteEndDocument();
        }

        return ms.ToArray();
    }
}
