/*
 * Appends a Document Security Store to a PDF as one incremental update, and reads one back.
 * AddValidationInfo loads the document and numbers new objects from the trailer /Size upward. It
 * extends the existing Certs, OCSPs and CRLs pools with new streams, adds /VRI entries, and writes
 * the DSS together with a copied catalog that points to it. Three registries map the SHA-256 hex
 * of raw bytes to the stream created for them. BuildPool fills them and BuildVri only looks them
 * up, so all pools must be built before the VRI. ExtractValidationInfo resolves the catalog's /DSS
 * and decodes each pool stream with a size cap, returning null on any load or parse failure.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Writer;

namespace Wellavik.PDFTools.Signing;

/// <summary>
/// Schreibt ein Document Security Store (ETSI EN 319 142) nachtraeglich in ein PDF: als letzte inkrementelle Aenderung,
/// ohne die Signaturen der Vorgaenger zu brechen.
/// </summary>
public static class DocumentSecurityStore
{
    /// <summary>
    /// Limit passed to the stream decoder for each pool entry when reading: 8 × 1024 × 1024 =
    /// 8,388,608 bytes.
    /// </summary>
    private const long MaxDecodedPoolEntryBytes = 8L * 1024 * 1024;

    public static byte[] AddValidationInfo(ReadOnlyMemory<byte> pdf, ValidationInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        if (info.IsEmpty)
        {
            throw new ArgumentException("ValidationInfo enthaelt weder Zertifikate noch OCSP-Antworten noch CRLs.", nameof(info));
        }
        var loaded = PdfDocument.Load(pdf);
        var document = loaded.Status == PdfLoadStatus.Success ? loaded.Document : null;
        if (document == null)
        {
            throw new ArgumentException("Das PDF konnte nicht geladen werden.", nameof(pdf));
        }
        if (document.Trailer.ContainsKey("Encrypt"))
        {
            throw new NotSupportedException("Verschluesselte PDFs bekommen keinen DSS.");
        }
        if (document.Trailer["Root"] is not PdfReference rootReference)
        {
            throw new ArgumentException("Das PDF hat keinen /Root-Katalog.", nameof(pdf));
        }
        // Object numbers are taken from /Size upward, or from 1 if /Size is missing. For /Size 40
        // the DSS becomes 40 0 and the first new pool stream becomes 41 0.
        var nextNumber = document.Trailer["Size"] is PdfInteger size ? (int)size.Value : 1;
        var dssId = new PdfObjectId(nextNumber++, 0);
        var updates = new List<IncrementalWriter.PdfUpdate>();

        // The code expects this to be null when the catalog has no /DSS. The pools and /VRI then
        // start empty.
        var existingDss = document.Resolver.Resolve<PdfDictionary>(document.Catalog["DSS"]);
        var certRegistry = new Dictionary<string, PdfReference>(StringComparer.Ordinal);
        var ocspRegistry = new Dictionary<string, PdfReference>(StringComparer.Ordinal);
        var crlRegistry = new Dictionary<string, PdfReference>(StringComparer.Ordinal);

        // Trust anchors come first, then loose certificates, then per-signature ones. The same
        // bytes appearing in several lists still get only one stream, through the registry in
        // EnsureStream.
        var certs = info.TrustAnchors.Concat(info.Certificates).Concat(info.SignatureValidations.SelectMany(v => v.Certificates)).ToList();
        var ocsps = info.OcspResponses.Concat(info.SignatureValidations.SelectMany(v => v.OcspResponses)).ToList();
        var crls = info.Crls.Concat(info.SignatureValidations.SelectMany(v => v.Crls)).ToList();

        // The initializer runs in order, so Certs, OCSPs and CRLs take object numbers in that
        // sequence through the shared ref nextNumber.
        var dss = new PdfDictionary
        {
            ["Type"] = new PdfName("DSS"),
            ["Certs"] = BuildPool(document, existingDss, "Certs", certs, certRegistry, ref nextNumber, updates),
            ["OCSPs"] = BuildPool(document, existingDss, "OCSPs", ocsps, ocspRegistry, ref nextNumber, updates),
            ["CRLs"] = BuildPool(document, existingDss, "CRLs", crls, crlRegistry, ref nextNumber, updates)
        };
        // Earlier /VRI entries are carried over. A new entry for the same key replaces the earlier one.
        var previousVri = existingDss != null ? document.Resolver.Resolve<PdfDictionary>(existingDss["VRI"]) : null;
        // Copies the dictionary so that the loaded document's /VRI is not changed when new keys
        // are written.
        var vri = previousVri != null ? ShallowCopy(previousVri) : new PdfDictionary();
        // Runs only after all three pools exist, because BuildVri finds references solely through
        // the filled registries.
        if (info.SignatureValidations.Count > 0)
        {
            foreach (var (key, value) in BuildVri(document, info.SignatureValidations, certRegistry, ocspRegistry, crlRegistry).Entries)
            {
                vri[key] = value;
            }
        }
        // /VRI is left out entirely when neither an earlier nor a new entry exists.
        if (vri.Entries.Any())
        {
            dss["VRI"] = vri;
        }
        updates.Add(new IncrementalWriter.PdfUpdate(dssId, dss));

        // The catalog keeps its original object id, so the update replaces it. All of its other
        // entries carry over, and only /DSS is set to the new object.
        var newCatalog = ShallowCopy(document.Catalog);
        newCatalog["DSS"] = new PdfReference(dssId.Number, dssId.Generation);
        updates.Add(new IncrementalWriter.PdfUpdate(rootReference.Id, newCatalog));

        return IncrementalWriter.AppendUpdate(pdf, updates, document.Trailer);
    }

    /// <summary>
    /// Previous pool elements are copied unchanged and are not hashed. The registry therefore only
    /// knows streams created during this call.
    /// </summary>
    private static PdfArray BuildPool(PdfDocument document, PdfDictionary? existing, string key,
        IReadOnlyList<ReadOnlyMemory<byte>> additions, Dictionary<string, PdfReference> registry,
        ref int nextNumber, List<IncrementalWriter.PdfUpdate> updates)
    {
        var pool = new PdfArray();
        if (existing != null)
        {
            var previous = document.Resolver.Resolve<PdfArray>(existing[key]);
            if (previous != null)
            {
                foreach (var element in previous)
                {
                    pool.Add(element);
                }
            }
        }
        // Repeated bytes return the same reference from EnsureStream. For example, a certificate
        // listed both in Certificates and in a SignatureValidation would otherwise appear twice in
        // this array.
        var seen = new HashSet<int>();
        foreach (var bytes in additions)
        {
            var reference = EnsureStream(bytes, registry, ref nextNumber, updates);
            if (seen.Add(reference.Id.Number))
            {
                pool.Add(reference);
            }
        }
        return pool;
    }

    /// <summary>Legt einen Stream-Pool-Eintrag genau einmal an; identische Bytes teilen sich den Verweis.</summary>
    private static PdfReference EnsureStream(ReadOnlyMemory<byte> bytes, Dictionary<string, PdfReference> registry,
        ref int nextNumber, List<IncrementalWriter.PdfUpdate> updates)
    {
        // The uppercase hex of the SHA-256 of the raw bytes is the deduplication key. Each pool
        // type has its own registry, so identical bytes in two pool types still yield two streams.
        var key = Convert.ToHexString(SHA256.HashData(bytes.Span));
        if (registry.TryGetValue(key, out var existing))
        {
            return existing;
        }
        // Takes the next free number and creates a stream with an empty dictionary, so the bytes
        // are stored without a filter.
        var id = new PdfObjectId(nextNumber++, 0);
        updates.Add(new IncrementalWriter.PdfUpdate(id, new PdfStream(new PdfDictionary(), bytes)));
        var reference = new PdfReference(id.Number, id.Generation);
        registry[key] = reference;
        return reference;
    }

    private static PdfDictionary BuildVri(PdfDocument document, IReadOnlyList<SignatureValidation> validations,
        Dictionary<string, PdfReference> certRegistry, Dictionary<string, PdfReference> ocspRegistry, Dictionary<string, PdfReference> crlRegistry)
    {
        // If a named field is missing, ComputeVriKey throws and no file is produced. Two
        // validations that resolve to the same key leave only the later entry.
        var fields = SignatureFieldLocator.Locate(document);
        var vri = new PdfDictionary();
        foreach (var validation in validations)
        {
            var key = ComputeVriKey(fields, validation.SignatureFieldName);
            var entry = new PdfDictionary
            {
                ["Type"] = new PdfName("VRI")
            };
            AddReferences(entry, "Cert", validation.Certificates, certRegistry);
            AddReferences(entry, "OCSP", validation.OcspResponses, ocspRegistry);
            AddReferences(entry, "CRL", validation.Crls, crlRegistry);
            vri[key] = entry;
        }
        return vri;
    }

    private static void AddReferences(PdfDictionary entry, string key, IReadOnlyList<ReadOnlyMemory<byte>> items, Dictionary<string, PdfReference> registry)
    {
        // A validation with no items of this kind gets no Cert, OCSP or CRL key at all.
        if (items.Count == 0)
        {
            return;
        }
        var array = new PdfArray();
        foreach (var bytes in items)
        {
            var hash = Convert.ToHexString(SHA256.HashData(bytes.Span));
            // Items whose hash is not in the registry are skipped silently. Items that passed
            // through BuildPool are always found.
            if (registry.TryGetValue(hash, out var reference))
            {
                array.Add(reference);
            }
        }
        entry[key] = array;
    }

    /// <summary>
    /// The key is the uppercase hex SHA-1 of the signature dictionary's /Contents bytes. The first
    /// field with a matching name and a string /Contents wins.
    /// </summary>
    private static string ComputeVriKey(IReadOnlyList<LocatedSignatureField> fields, string fieldName)
    {
        foreach (var field in fields)
        {
            if (field.FieldName == fieldName && field.SignatureDict["Contents"] is PdfString contents)
            {
                var span = contents.Bytes.Span;
                return Convert.ToHexString(SHA1.HashData(span));
            }
        }
        throw new ArgumentException($"Das PDF hat kein Signaturfeld '{fieldName}' mit /Contents fuer den /VRI-Eintrag.", nameof(fieldName));
    }

    /// <summary>
    /// Liest einen vorhandenen DSS maschinenlesbar aus.
    /// </summary>
    public static EmbeddedValidationInfo? ExtractValidationInfo(ReadOnlyMemory<byte> pdf)
    {
        try
        {
            var loaded = PdfDocument.Load(pdf);
            var document = loaded.Status == PdfLoadStatus.Success ? loaded.Document : null;
            if (document == null)
            {
                return null;
            }
            var dss = document.Resolver.Resolve<PdfDictionary>(document.Catalog["DSS"]);
            if (dss == null)
            {
                return null;
            }
            var certs = new List<X509Certificate2>();
            foreach (var certDer in ReadPool(document, dss, "Certs"))
            {
                try
                {
                    // A certificate that fails to load is skipped on its own, and the rest are
                    // still returned. OCSP and CRL bytes are handed over without parsing.
                    certs.Add(X509CertificateLoader.LoadCertificate(certDer.Span));
                }
                catch (Exception ex) when (ex is not (OutOfMemoryException or StackOverflowException))
                {
                    // defektes Zertifikat im DSS: ueberspringen
                }
            }
            return new EmbeddedValidationInfo(certs, ReadPool(document, dss, "OCSPs"), ReadPool(document, dss, "CRLs"));
        }
        catch (Exception ex) when (ex is not (OutOfMemoryException or StackOverflowException))
        {
            return null;
        }
    }

    private static List<ReadOnlyMemory<byte>> ReadPool(PdfDocument document, PdfDictionary dss, string key)
    {
        var resolver = document.Resolver;
        var list = new List<ReadOnlyMemory<byte>>();
        var array = resolver.Resolve<PdfArray>(dss[key]);
        if (array != null)
        {
            foreach (var element in array)
            {
                // Elements that do not resolve to a stream are skipped. The others are decoded
                // through the document's filters with the size cap.
                if (resolver.Resolve<PdfStream>(element) is { } stream)
                {
                    list.Add(PdfStreamDecoder.Decode(stream, resolver.Resolve, resolver.Options.Filters, MaxDecodedPoolEntryBytes));
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Entry values are shared with the source, not cloned. Only the set of keys is independent.
    /// </summary>
    private static PdfDictionary ShallowCopy(PdfDictionary source)
    {
        var copy = new PdfDictionary();
        foreach (var (key, value) in source.Entries)
        {
            copy[key] = value;
        }
        return copy;
    }
}
