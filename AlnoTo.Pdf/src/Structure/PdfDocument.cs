/*
 * Turns a PDF byte buffer into a document by locating the header, walking the startxref chain with
 * XRefLoader, installing a decryptor when the trailer has Encrypt, and resolving the catalog from
 * Root. If that throws a syntax, data or unsupported-format error, or if Root does not resolve,
 * Load falls back to rebuilding the table by scanning object headers. One diagnostics list runs
 * through both attempts, so a repaired result still carries the first attempt's error.
 * TryReadEncryptionParameters repeats the loading prelude only to expose the Encrypt dictionary
 * and first ID, and Create builds a catalog with no backing bytes.
 */
using System.Security.Cryptography.X509Certificates;
using Encryption;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Storage;
using AlnoTo.Pdf.Syntax;

namespace AlnoTo.Pdf.Structure;

/// <summary>Represents one parsed PDF body, cross-reference table, and document catalog.</summary>
public sealed class PdfDocument
{
    /// <summary>
    /// FindHeaderOffset uses only the first occurrence of this signature within the first 1024
    /// bytes.
    /// </summary>
    private static readonly byte[] Header = "%PDF-"u8.ToArray();
    private readonly PdfDictionary trailer;
    private readonly PdfDictionary catalog;
    private readonly ObjectResolver resolver;
    private readonly PdfLoadOptions options;
    private PdfDocument(PdfDictionary trailer, PdfDictionary catalog, ObjectResolver resolver, PdfLoadOptions options)
    {
        this.trailer = trailer;
        this.catalog = catalog;
        this.resolver = resolver;
        this.options = options;
    }

    /// <summary>Gets the logical trailer dictionary selected during startxref traversal.</summary>
    public PdfDictionary Trailer => trailer;
    /// <summary>Gets the resolved document catalog dictionary.</summary>
    public PdfDictionary Catalog => catalog;
    /// <summary>Gets the object resolver bound to this document's xref table.</summary>
    public ObjectResolver Resolver => resolver;
    /// <summary>Gets the load options used to parse this document.</summary>
    public PdfLoadOptions LoadOptions => options;
    /// <summary>Loads a PDF document from memory using startxref traversal and classic or xref-stream tables.</summary>
    public static PdfLoadResult Load(ReadOnlyMemory<byte> data, PdfLoadOptions? options = null)
    {
        options ??= new();
        List<PdfDiagnostic> diagnostics = new();
        // Bytes before the header are dropped so that xref offsets count from the '%'; with the
        // header at byte 3, byte 3 becomes offset 0. If there is no header in the first 1024
        // bytes, the data is left unchanged.
        int headerOffset = FindHeaderOffset(data.Span);
        if (headerOffset > 0)
        {
            data = data.Slice(headerOffset);
        }

        try
        {
            XRefTable table = new();
            // The loader fills the same table the resolver reads, and it gets the resolver as a
            // callback so xref stream parsing can resolve objects through that table.
            ObjectResolver resolver = new(data, table, options);
            PdfDictionary trailer = XRefLoader.Load(data, table, options, resolver.Resolve);
            // A non-null result here is final; null means a decryptor is now installed and loading
            // continues as for an unencrypted file.
            if (trailer.ContainsKey("Encrypt"))
            {
                PdfLoadResult? encryptResult = TryLoadEncrypted(data, trailer, table, resolver, options, diagnostics);
                if (encryptResult is not null)
                {
                    return encryptResult;
                }
            }

            // A Root that is missing or not a dictionary is recorded and falls through to repair
            // instead of returning.
            PdfDictionary? rootCatalog = resolver.Resolve<PdfDictionary>(trailer["Root"]);
            if (rootCatalog is null)
            {
                diagnostics.Add(new(PdfDiagnosticSeverity.Error, "pdf.root.invalid", "The trailer Root entry does not resolve to a dictionary."));
            }
            else
            {
                return new(new(trailer, rootCatalog, resolver, options), PdfLoadStatus.Success, diagnostics);
            }
        }
        catch (Exception exception) when (exception is PdfSyntaxException or InvalidDataException or NotSupportedException)
        {
            // Only syntax, data and unsupported-format errors lead to repair; any other exception
            // leaves Load.
            diagnostics.Add(new(PdfDiagnosticSeverity.Error, "pdf.xref.failed", exception.Message));
        }

        // Repair returns null when it finds nothing usable, which becomes Corrupt with every
        // diagnostic gathered so far.
        PdfLoadResult? repaired = TryRepairDocument(data, options, diagnostics);
        return repaired ?? new(null, PdfLoadStatus.Corrupt, diagnostics);
    }
    /// <summary>
    /// Returns a Corrupt or PasswordRequired result when the Encrypt entry cannot be used, or null
    /// after binding a decryptor to the resolver.
    /// </summary>
    private static PdfLoadResult? TryLoadEncrypted(
        ReadOnlyMemory<byte> data,
        PdfDictionary trailer,
        XRefTable table,
        ObjectResolver resolver,
        PdfLoadOptions options,
        List<PdfDiagnostic> diagnostics)
    {
        // -1 marks an Encrypt dictionary written inline rather than referenced; otherwise its
        // object number goes to the resolver along with the decryptor.
        int encryptObjectNumber = trailer["Encrypt"] is PdfReference reference ? reference.Id.Number : -1;
        PdfDictionary? encryptDictionary = resolver.Resolve<PdfDictionary>(trailer["Encrypt"]);
        if (encryptDictionary is null)
        {
            diagnostics.Add(new(PdfDiagnosticSeverity.Error, "pdf.encrypt.invalid", "The xref Encrypt entry does not resolve to a dictionary."));
            return new(null, PdfLoadStatus.Corrupt, diagnostics);
        }

        byte[] firstId = GetTrailerId(trailer);
        IStreamCipher? context;
        // Adobe.PubSec needs RecipientCertificate; without one the context stays null and the
        // result is PasswordRequired. Any other Filter uses the standard handler with the first
        // trailer ID, and with an empty password when none is configured.
        if (encryptDictionary["Filter"] is PdfName filter && filter.Value == "Adobe.PubSec")
        {
            X509Certificate2? certificate = options.RecipientCertificate;
            context = certificate is not null && PublicKeyDecryptionHandler.TryOpen(encryptDictionary, certificate, out PublicKeyDecryptionHandler? certificateContext) ? certificateContext : null;
        }
        else
        {
            string password = options.Password ?? string.Empty;
            context = StandardSecurityHandler2.TryCreate(encryptDictionary, firstId, password, out StandardSecurityHandler2? standardContext) ? standardContext : null;
        }

        if (context is null)
        {
            diagnostics.Add(new(PdfDiagnosticSeverity.Error, "pdf.encrypt.password", "The encrypted document did not authenticate using the empty user password."));
            return new(null, PdfLoadStatus.PasswordRequired, diagnostics);
        }

        resolver.SetDecryptor(context, encryptObjectNumber);
        return null;
    }
    /// <summary>
    /// Copies the first string of the trailer ID array, or returns an empty array when ID is
    /// absent, empty or starts with a non-string.
    /// </summary>
    private static byte[] GetTrailerId(PdfDictionary trailer)
    {
        if (trailer["ID"] is PdfArray idArray && idArray.Count > 0 && idArray[0] is PdfString id)
        {
            return id.Bytes.ToArray();
        }

        return [];
    }
    /// <summary>Attempts to parse trailer-related dictionaries without loading object content, including encrypted documents.</summary>
    public static bool TryReadEncryptionParameters(ReadOnlyMemory<byte> data, out PdfDictionary? encrypt, out byte[] firstId)
    {
        // Both outputs start cleared, so every false return leaves encrypt null and firstId empty.
        // Default options are used whatever options a later Load would receive.
        encrypt = null;
        firstId = [];
        try
        {
            int offset = FindHeaderOffset(data.Span);
            if (offset > 0)
            {
                data = data.Slice(offset);
            }

            PdfLoadOptions options = new();
            XRefTable table = new();
            ObjectResolver resolver = new(data, table, options);
            PdfDictionary trailer = XRefLoader.Load(data, table, options, resolver.Resolve);
            // An unencrypted file returns false, and so does an Encrypt entry that does not
            // resolve to a dictionary.
            if (!trailer.ContainsKey("Encrypt"))
            {
                return false;
            }

            PdfDictionary? resolved = resolver.Resolve<PdfDictionary>(trailer["Encrypt"]);
            if (resolved is null)
            {
                return false;
            }

            encrypt = resolved;
            firstId = GetTrailerId(trailer);
            return true;
        }
        catch (Exception exception) when (exception is PdfSyntaxException or InvalidDataException or NotSupportedException)
        {
            encrypt = null;
            firstId = [];
            return false;
        }
    }
    private static int FindHeaderOffset(ReadOnlySpan<byte> data)
    {
        // A miss returns 0, the same value as a header at byte 0, so the data stays unsliced.
        int upperBound = Math.Min(1024, data.Length);
        int offset = data.Slice(0, upperBound).IndexOf(Header);
        return offset >= 0 ? offset : 0;
    }
    private static PdfLoadResult? TryRepairDocument(ReadOnlyMemory<byte> data, PdfLoadOptions options, List<PdfDiagnostic> diagnostics)
    {
        try
        {
            // Scan failures, including exceeding MaxObjectCount, are caught below and become null,
            // which Load reports as Corrupt.
            Dictionary<int, XRefEntry> scan = XRefReconstructor.ScanForObjects(data, options);
            if (scan.Count == 0)
            {
                return null;
            }

            XRefTable table = new();
            foreach (KeyValuePair<int, XRefEntry> pair in scan)
            {
                table.Add(pair.Key, pair.Value);
            }

            ObjectResolver resolver = new(data, table, options);
            // The resolver reads through the rebuilt table, which lets DiscoverTrailer check a
            // trailer's Root or search the scanned objects for a catalog.
            PdfDictionary? trailer = XRefReconstructor.DiscoverTrailer(data, table, resolver);
            if (trailer is null)
            {
                return null;
            }

            diagnostics.Add(new(PdfDiagnosticSeverity.Warning, "pdf.repair.xref", "The document was reconstructed by scanning object headers."));
            // Load returns this non-null Encrypted result in place of Corrupt; no decryptor is
            // installed on the repair path.
            if (trailer.ContainsKey("Encrypt"))
            {
                diagnostics.Add(new(PdfDiagnosticSeverity.Error, "pdf.repair.encrypted", "Encrypted document repair is not supported."));
                return new(null, PdfLoadStatus.Encrypted, diagnostics);
            }

            PdfDictionary? rootCatalog = resolver.Resolve<PdfDictionary>(trailer["Root"]);
            if (rootCatalog is null)
            {
                return null;
            }

            // The Repaired status carries the reconstruction warning after any errors from the
            // failed first attempt.
            return new(new(trailer, rootCatalog, resolver, options), PdfLoadStatus.Repaired, diagnostics);
        }
        catch (Exception exception) when (exception is PdfSyntaxException or InvalidDataException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Creates an empty modifiable PDF document with one page tree.</summary>
    public static PdfDocument Create()
    {
        // The page tree is nested directly in the catalog rather than referenced, and the resolver
        // wraps empty data and an empty table, so only objects held in memory are reachable.
        PdfDictionary pages = new()
        {
            ["Type"] = new PdfName("Pages"),
            ["Kids"] = new PdfArray(),
            ["Count"] = new PdfInteger(0)
        };
        PdfDictionary root = new()
        {
            ["Type"] = new PdfName("Catalog"),
            ["Pages"] = pages
        };
        PdfDictionary trailer = new()
        {
            ["Root"] = root
        };
        PdfLoadOptions options = new();
        ObjectResolver resolver = new(ReadOnlyMemory<byte>.Empty, new XRefTable(), options);
        return new(trailer, root, resolver, options);
    }
}
