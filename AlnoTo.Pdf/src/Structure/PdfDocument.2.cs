using System.Security.Cryptography.X509Certificates;

using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Security;
using AlnoTo.Pdf.Syntax;

namespace AlnoTo.Pdf.Structure;

/// <summary>
/// Ergebnis des Ladens eines PDF-Dokuments.
/// </summary>
public sealed class PdfDocument
{
    private PdfDocument(PdfDictionary trailer, PdfDictionary catalog, ObjectResolver resolver, PdfLoadOptions options)
    {
        Trailer = trailer;
        Catalog = catalog;
        Resolver = resolver;
        LoadOptions = options;
    }

    /// <summary>
    /// Der endgueltige Trailer.
    /// </summary>
    public PdfDictionary Trailer { get; }

    /// <summary>
    /// Der aufgeloeste Dokumentenkatalog.
    /// </summary>
    public PdfDictionary Catalog { get; }

    /// <summary>
    /// Der Objekt-Resolver des Dokuments.
    /// </summary>
    public ObjectResolver Resolver { get; }

    /// <summary>
    /// Die Ladeoptionen, mit denen das Dokument geladen wurde.
    /// </summary>
    public PdfLoadOptions LoadOptions { get; }

    /// <summary>
    /// Laedt ein PDF aus der angegebenen Bytefolge.
    /// </summary>
    /// <param name="data">Die PDF-Bytes.</param>
    /// <param name="options">
    /// Ladeoptionen. <see langword="null"/> verwendet neue Standardoptionen.
    /// </param>
    /// <returns>Das Ladeergebnis.</returns>
    public static PdfLoadResult Load(ReadOnlyMemory<byte> data, PdfLoadOptions? options = null)
    {
        options ??= new PdfLoadOptions();
        List<PdfDiagnostic> warnings = [];

        // Einige Dateien enthalten Bytes vor dem Header: den Offset beruecksichtigen.
        int headerOffset = FindHeaderOffset(data.Span);
        // FindHeaderOffset returns 0 both when the header is at the start and when none is found,
        // so the data is sliced only when the header is further in. After slicing, every offset
        // from startxref, xref and Prev counts from the "%PDF-" byte: with 3 leading bytes, file
        // offset 103 becomes 100.
        if (headerOffset > 0)
        {
            data = data[headerOffset..];
        }

        try
        {
            XRefTable table = new();
            ObjectResolver resolver = new(data, table, options);

            PdfDictionary trailer = XRefLoader.Load(data, table, options, resolver.Resolve);

            if (trailer.ContainsKey("Encrypt"))
            {
                // Schon hier versuchen: ist das Passwort falsch oder das Verfahren
                // nicht unterstuetzt, meldet das Laden das direkt.
                if (SetUpDecryption(data, trailer, table, resolver, options, warnings) is { } early)
                {
                    // A non-null result is returned directly, so wrong credentials or an
                    // unreadable /Encrypt never reach the repair path. Only the exceptions caught
                    // below that are thrown during this setup fall through to repair.
                    return early;
                }
            }

            // Katalog fehlt oder ist nicht aufloesbar: der Reparaturpfad findet den
            // Katalog notfalls selbst per Scan.
            PdfDictionary? catalog = resolver.Resolve<PdfDictionary>(trailer["Root"]);
            if (catalog is not null)
            {
                PdfDocument document = new(trailer, catalog, resolver, options);
                return new PdfLoadResult(document, PdfLoadStatus.Success, warnings);
            }

            // This error stays in warnings, so a successful repair result carries it next to
            // PDF1100.
            warnings.Add(new PdfDiagnostic(
                PdfDiagnosticSeverity.Error,
                "PDF1002",
                "Der Trailer verweist auf keinen lesbaren Katalog."));
        }
        catch (Exception ex) when (
            ex is PdfSyntaxException or InvalidDataException or NotSupportedException)
        {
            // Strukturfehler: Reparaturversuch unten.
            warnings.Add(new PdfDiagnostic(
                PdfDiagnosticSeverity.Error,
                "PDF1000",
                ex.Message));
        }

        // Repair runs after a missing catalog and after a caught structure exception. If it
        // returns null, the load ends as Corrupt with all collected diagnostics and no document.
        return TryRepair(data, options, warnings)
            ?? new PdfLoadResult(null, PdfLoadStatus.Corrupt, warnings);
    }

    /// <summary>
    /// Bereitet die Entschluesselung vor und prueft dabei, ob sie gelingt.
    /// </summary>
    /// <param name="data">Die Grunddaten.</param>
    /// <param name="trailer">Der Trailer mit dem <c>/Encrypt</c> Schlüssel.</param>
    /// <param name="table">Die Querverweistabelle.</param>
    /// <param name="resolver">Der Objekt-Resolver.</param>
    /// <param name="options">Die Ladeoptionen.</param>
    /// <param name="warnings">Das Zielfeld für Warnungen.</param>
    /// <returns>Ein Ergebnis bei Fehlschlag; sonst <see langword="null"/>.</returns>
    private static PdfLoadResult? SetUpDecryption(
        ReadOnlyMemory<byte> data,
        PdfDictionary trailer,
        XRefTable table,
        ObjectResolver resolver,
        PdfLoadOptions options,
        List<PdfDiagnostic> warnings)
    {
        // A direct /Encrypt dictionary has no object number, so -1 is passed on in that case.
        int encryptObjectNumber = trailer["Encrypt"] is PdfReference encryptRef
            ? encryptRef.Id.Number
            : -1;
        PdfDictionary? encrypt = resolver.Resolve<PdfDictionary>(trailer["Encrypt"]);
        if (encrypt is null)
        {
            warnings.Add(new PdfDiagnostic(
                PdfDiagnosticSeverity.Error,
                "PDF1003",
                "Ungueltiges /Encrypt-Dictionary."));
            return new PdfLoadResult(null, PdfLoadStatus.Corrupt, warnings);
        }

        byte[] firstId = FirstId(trailer);

        // Je nach /Filter wird der Standard-Passwort-Handler oder der PubSec-
        // Zertifikatshandler gewaehlt. Nur ein gesetztes Empfaengerzertifikat schaltet
        // den Zertifikatspfad frei.
        ISecurityDecryptor? decryptor;

        if (encrypt["Filter"] is PdfName filter
            && filter.Value == "Adobe.PubSec")
        {
            X509Certificate2? recipient = options.RecipientCertificate;

            // A PubSec filter without RecipientCertificate, or with a certificate that TryCreate
            // rejects, leaves the decryptor null. That case is then reported as PasswordRequired,
            // like a wrong password.
            decryptor = recipient is not null
                && PubSecSecurityHandler.TryCreate(
                    encrypt, recipient, out PubSecSecurityHandler? pubSecHandler)
                ? pubSecHandler
                : null;
        }
        else
        {
            // A missing password is tried as the empty string rather than skipping the check.
            string password = options.Password ?? string.Empty;

            decryptor = StandardSecurityHandler.TryCreate(
                    encrypt, firstId, password, out var handler)
                ? handler
                : null;
        }

        if (decryptor is null)
        {
            warnings.Add(new PdfDiagnostic(
                PdfDiagnosticSeverity.Error,
                "PDF1004",
                "Das Passwort/Zertifikat passt nicht, oder die Verschluesselung wird nicht unterstuetzt."));
            return new PdfLoadResult(null, PdfLoadStatus.PasswordRequired, warnings);
        }

        // Reached only when a handler accepted the credentials. Returning null tells Load to go on
        // with the catalog.
        resolver.EnableDecryption(decryptor, encryptObjectNumber);
        return null;
    }

    /// <summary>
    /// Liest die erste Dokumentkennung aus dem Trailer.
    /// </summary>
    /// <param name="trailer">Der Trailer, aus dem der erste Kennungseintrag gelesen wird.</param>
    /// <returns>Die erste Kennung oder ein leeres <see cref="byte"/>-Feld, wenn kein Eintrag vorhanden ist.</returns>
    private static byte[] FirstId(PdfDictionary trailer)
    {
        // A missing /ID, a non-array, an empty array or a non-string first element all yield an
        // empty array, which is still handed to the standard handler.
        if (trailer["ID"] is PdfArray { Count: > 0 } ids && ids[0] is PdfString id)
        {
            return id.Bytes.ToArray();
        }

        return [];
    }

    /// <summary>
    /// Liest das <c>/Encrypt</c>-Dictionary und die erste Dokumentkennung mit minimalem
    /// Aufwand: Header finden, Querverweise laden und nur das aufgeloeste Encrypt abliefern.
    /// Es werden keine Seiten oder Inhaltsstroeme verarbeitet.
    /// </summary>
    /// <param name="data">Die Dateidaten.</param>
    /// <param name="encrypt">Das <c>/Encrypt</c> Dictionary oder <see langword="null"/>.</param>
    /// <param name="firstId">Die erste Dokumentkennung oder ein leeres <see cref="byte"/>-Feld.</param>
    /// <returns><see langword="true"/>, wenn ein aufloesbares <c>/Encrypt</c>-Dictionary gefunden wurde; sonst <see langword="false"/>.</returns>
    public static bool TryReadEncryptionParameters(
        ReadOnlyMemory<byte> data,
        out PdfDictionary? encrypt,
        out byte[] firstId)
    {
        encrypt = null;
        firstId = [];

        // No repair is tried here, so a damaged cross-reference yields false just like a file
        // without /Encrypt.
        try
        {
            int headerOffset = FindHeaderOffset(data.Span);
            if (headerOffset > 0)
            {
                data = data[headerOffset..];
            }

            // Default options are used, not the caller's, and EnableDecryption is never called.
            // The /Encrypt dictionary is returned as read, with default limits.
            PdfLoadOptions options = new();
            XRefTable table = new();
            ObjectResolver resolver = new(data, table, options);

            PdfDictionary trailer = XRefLoader.Load(
                data, table, options, resolver.Resolve);

            if (!trailer.ContainsKey("Encrypt"))
            {
                return false;
            }

            if (resolver.Resolve<PdfDictionary>(trailer["Encrypt"]) is not { } resolved)
            {
                return false;
            }

            encrypt = resolved;
            firstId = FirstId(trailer);
            return true;
        }
        catch (Exception ex) when (
            ex is PdfSyntaxException or InvalidDataException or NotSupportedException)
        {
            encrypt = null;
            firstId = [];
            return false;
        }
    }

    /// <summary>
    /// Sucht den PDF-Header in den ersten 1024 Bytes und gibt seine Position zurueck.
    /// </summary>
    /// <param name="data">Die zu durchsuchenden Daten.</param>
    /// <returns>Die Position des Headers oder <c>0</c> wenn keiner gefunden wird.</returns>
    private static int FindHeaderOffset(ReadOnlySpan<byte> data)
    {
        // Only the first 1024 bytes are searched. A header further in is ignored, and the data is
        // then read from position 0.
        ReadOnlySpan<byte> window = data[..Math.Min(1024, data.Length)];
        int index = window.IndexOf(HeaderMarker);
        return index >= 0 ? index : 0;
    }

    /// <summary>
    /// Versucht die PDF zu reparieren, indem alle Objekte neu aufgebaut werden.
    /// </summary>
    /// <param name="data">Die zu reparierenden Daten.</param>
    /// <param name="options">Die Ladeoptionen.</param>
    /// <param name="warnings">Das Zielfeld für Warnungen.</param>
    /// <returns>Das Reparaturergebnis oder <see langword="null"/>, wenn auch die Reparatur scheitert.</returns>
    private static PdfLoadResult? TryRepair(
        ReadOnlyMemory<byte> data,
        PdfLoadOptions options,
        List<PdfDiagnostic> warnings)
    {
        try
        {
            // ScanForObjects throws InvalidDataException once MaxObjectCount is exceeded. The
            // catch below turns that into null, and Load turns null into Corrupt.
            Dictionary<int, XRefEntry> scanned = XRefReconstructor.ScanForObjects(data, options);

            if (scanned.Count == 0)
            {
                return null;
            }

            XRefTable table = new();
            foreach (var (objectNumber, entry) in scanned)
            {
                table.Add(objectNumber, entry);
            }

            // A fresh resolver over the rebuilt table is used. The resolver from the failed first
            // attempt, with any decryption it had, is not reused.
            ObjectResolver resolver = new(data, table, options);
            PdfDictionary? trailer = XRefReconstructor.DiscoverTrailer(data, table, resolver);

            if (trailer is null)
            {
                return null;
            }

            warnings.Add(new PdfDiagnostic(
                PdfDiagnosticSeverity.Warning,
                "PDF1100",
                "Der Querverweis war beschaedigt und wurde durch einen Objekt-Scan rekonstruiert."));

            // DiscoverTrailer copies /Encrypt into a rebuilt trailer, so a damaged encrypted file
            // ends here as Encrypted without a document.
            if (trailer.ContainsKey("Encrypt"))
            {
                // Entschluesselung im Reparaturpfad wird nicht unterstuetzt.
                warnings.Add(new PdfDiagnostic(
                    PdfDiagnosticSeverity.Error,
                    "PDF1001",
                    "Das Dokument ist verschluesselt; im Reparaturpfad wird die Entschluesselung nicht unterstuetzt."));
                return new PdfLoadResult(null, PdfLoadStatus.Encrypted, warnings);
            }

            PdfDictionary? catalog = resolver.Resolve<PdfDictionary>(trailer["Root"]);

            // A Root that does not resolve to a dictionary makes repair return null, which Load
            // reports as Corrupt.
            if (catalog is null)
            {
                return null;
            }

            PdfDocument document = new(trailer, catalog, resolver, options);
            return new PdfLoadResult(document, PdfLoadStatus.Repaired, warnings);
        }
        catch (Exception ex) when (
            ex is PdfSyntaxException or InvalidDataException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Erzeugt ein neues, leeres PDF-Dokument im Speicher – ohne Daten und ohne Seiten.
    /// </summary>
    /// <returns>Das neue, minimale Dokument.</returns>
    public static PdfDocument Create()
    {
        // Count must match Kids; an empty tree has 0 of both. Pages and catalog are direct objects
        // because the table has no entries to reference.
        PdfDictionary pages = new()
        {
            ["Type"] = new PdfName("Pages"),
            ["Kids"] = new PdfArray(),
            ["Count"] = new PdfInteger(0),
        };

        PdfDictionary catalog = new()
        {
            ["Type"] = new PdfName("Catalog"),
            ["Pages"] = pages,
        };

        PdfDictionary trailer = new();
        trailer["Root"] = catalog;

        PdfLoadOptions options = new();
        // Empty data and an empty table give the resolver nothing to read, so the document
        // consists only of these in-memory dictionaries.
        ObjectResolver resolver = new(ReadOnlyMemory<byte>.Empty, new XRefTable(), options);

        return new PdfDocument(trailer, catalog, resolver, options);
    }

    /// <summary>
    /// Ein PDF-Dokument beginnt mit <c>%PDF-</c> <see cref="byte"/>-Sequenz.
    /// </summary>
    private static readonly byte[] HeaderMarker =
        "%PDF-"u8.ToArray();
}
