using System.IO;
using System.Xml;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;

namespace Wellavik.PDFTools.Forms;

/// <summary>
///     Packages im AcroForm-<c>XFA</c>-Schluessel finden, dekodieren und parsen.
///     Kapselt die Grenzen dabei (entpackte Groesse, Entitaetsaufblaehung,
///     verweigerte fremde Aufloesung).
/// </summary>
internal static class XfaPackages
{
    /// <summary>
    /// Upper bound on the decoded package size: 33,554,432 bytes, which is 32 × 1024 × 1024.
    /// </summary>
    private const long MaxDecodedBytes = 33_554_432L;

    /// <summary>
    ///     Liest den <c>datasets</c>-Teil des XFA-Schluessels: ist der Schluessel ein
    ///     Array, das Paket namens <c>datasets</c>, sonst den einzelnen Strom.
    /// </summary>
    internal static DatasetsLocation? FindDatasets(PdfDocument document)
    {
        ObjectResolver resolver = document.Resolver;
        if (resolver.Resolve<PdfDictionary>(document.Catalog["AcroForm"]) is { } form
            && form.TryGetValue("XFA", out PdfObject? entry))
        {
            if (resolver.Resolve(entry) is PdfArray components)
            {
                // The XFA array alternates name and stream. The bound index + 1 < Count skips a
                // trailing name that has no partner; with 5 entries, only pairs 0 and 2 are read.
                for (int index = 0; index + 1 < components.Count; index += 2)
                {
                    if (resolver.Resolve(components[index]) is PdfString name
                        && PdfText.DecodeString(name.Bytes) == "datasets")
                    {
                        // The first pair named datasets decides the result, even if its partner is
                        // not an indirect stream.
                        return Locate(resolver, components[index + 1]);
                    }
                }

                return null;
            }

            // A single XFA stream holds all packages; it is returned whole, and the data element
            // is searched for inside it.
            return Locate(resolver, entry);
        }

        return null;
    }

    /// <summary>Den XML-Inhalt eines XFA-Pakets (<c>template</c>, <c>config</c>, <c>form</c>) liefern.</summary>
    internal static byte[]? FindPackageXml(PdfDocument document, string packageName)
    {
        ObjectResolver resolver = document.Resolver;
        if (resolver.Resolve<PdfDictionary>(document.Catalog["AcroForm"]) is not { } form
            || !form.TryGetValue("XFA", out PdfObject? entry))
            return null;

        if (resolver.Resolve(entry) is PdfArray components)
        {
            for (int index = 0; index + 1 < components.Count; index += 2)
            {
                if (resolver.Resolve(components[index]) is PdfString name
                    && PdfText.DecodeString(name.Bytes) == packageName
                    && Locate(resolver, components[index + 1]) is { } located)
                    return TryDecode(resolver, located.Stream);
            }

            return null;
        }

        // With a single stream, the whole XFA content is returned whatever packageName asks for.
        return Locate(resolver, entry) is { } single ? TryDecode(resolver, single.Stream) : null;
    }

    private static DatasetsLocation? Locate(ObjectResolver resolver, PdfObject entry)
    {
        // Only indirect streams qualify, because the update needs an object id to replace.
        if (entry is not PdfReference { Id: var id } reference
            || resolver.Resolve(reference) is not PdfStream stream)
            return null;

        return new DatasetsLocation(id, stream);
    }

    /// <summary>
    ///     Inhalt eines XFA-Pakets durch die vorhandene Filterkette ziehen.
    ///     Entpackfehler (defekt oder nicht unterstuetzt) geben <c>null</c> zurück statt
    ///     Ausnahmen aufsteigen zu lassen.
    /// </summary>
    internal static byte[]? TryDecode(ObjectResolver resolver, PdfStream stream)
    {
        try
        {
            return PdfStreamDecoder.Decode(stream, resolver.Resolve, resolver.Options.Filters,
                MaxDecodedBytes);
        }
        catch (Exception exception) when (exception is InvalidDataException
            or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    ///     XML-Parse ohne Aufloesung externer Referenzen, ohne DTD und ohne
    ///     Entitaetsexpansion; liefert <c>null</c> bei ungueltigem XML.
    /// </summary>
    internal static XmlDocument? LoadXml(byte[] xml, bool preserveWhitespace = false)
    {
        // With DTD processing prohibited, a document type declaration raises XmlException, and the
        // method returns null.
        XmlReaderSettings settings = new()
        {
            XmlResolver = null,
            DtdProcessing = DtdProcessing.Prohibit,
            MaxCharactersFromEntities = 1L,
            CloseInput = true,
        };

        try
        {
            using MemoryStream stream = new(xml, writable: false);
            using XmlReader reader = XmlReader.Create(stream, settings);
            XmlDocument document = new() { XmlResolver = null, PreserveWhitespace = preserveWhitespace };
            document.Load(reader);
            return document;
        }
        catch (Exception exception) when (exception is XmlException or InvalidOperationException
            or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    ///     Datensatzwurzel: das erste Element mit dem lokalen Namen <c>data</c> in
    ///     Dokumentreihenfolge.
    /// </summary>
    internal static XmlElement? FindDataRoot(XmlDocument document)
    {
        foreach (XmlNode node in document.GetElementsByTagName("*"))
        {
            if (node is XmlElement e && string.Equals(e.LocalName, "data", StringComparison.Ordinal))
                return e;
        }

        return null;
    }

    internal readonly record struct DatasetsLocation(PdfObjectId StreamId, PdfStream Stream);
}
