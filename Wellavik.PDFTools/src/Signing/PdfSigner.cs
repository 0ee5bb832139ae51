/*
 * Signs a PDF by appending an incremental update and then filling placeholders in the written
 * bytes. Sign checks the options and the key material, numbers new objects from the trailer's
 * /Size, and collects every new or replaced object as a PdfUpdate: the signature dictionary, the
 * widget field, any appearance objects, the AcroForm and catalog changes, and the page with the
 * extended /Annots. The signature dictionary holds a fixed-width /ByteRange placeholder and a
 * zero-filled /Contents hex string. After IncrementalWriter writes the update,
 * PatchByteRangeAndContents finds both placeholders past the original length, writes the real byte
 * range, hashes everything except the /Contents value and puts the hex-encoded CMS signature into
 * the reserved space. No patch changes the file length, so offsets recorded by the writer stay
 * valid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using AlnoTo.Fonts;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Fonts;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Writer;
using static AlnoTo.Pdf.Writer.IncrementalWriter;
namespace Wellavik.PDFTools.Signing;

/// <summary>Signiert ein PDF inkrementell mit einer detached CMS-Signatur.</summary>
public static class PdfSigner
{
    /// <summary>
    /// Platzhalter fester Laenge fuer <c>/ByteRange</c>; <see cref="PatchByteRange"/> ueberschreibt
    /// ihn nach dem Schreiben mit einem gleich langen Wert.
    /// </summary>
    internal const string ByteRangePlaceholder = "[0 0000000000 0000000000 0000000000]";

    /// <summary>
    /// Resource name of the image XObject in the appearance stream. BuildAppearanceStream uses this
    /// one constant for both the Do operator and the resource map, so the two always agree.
    /// </summary>
    private const string ImageResourceName = "Sig_Img";
    
    /// <summary>
    /// Signiert die PDF-Bytes und liefert die signierte Datei. Die Eingabe wird nicht veraendert.
    /// </summary>
    public static byte[] Sign(ReadOnlyMemory<byte> pdf, SignatureOptions options)
    {
        // The options and the certificate are checked before the PDF is parsed, so bad arguments
        // fail without loading the document.
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(options.Certificate);
        // The reserve sets the length of the /Contents placeholder at ContentsReserveBytes * 2 hex
        // digits. A value of zero or less would leave no room for any signature.
        if (options.ContentsReserveBytes <= 0)
        {
            throw new ArgumentException("ContentsReserveBytes muss positiv sein.", nameof(options));
        }
        // When an Ed25519 seed is given, the RSA/ECDSA private-key check in the else branch is
        // skipped.
        if (options.Ed25519PrivateKey is { } seed)
        {
            // A seed must be exactly 32 bytes; any other length is rejected before a public key is
            // derived from it.
            if (seed.Length != 32)
            {
                throw new ArgumentException(
                    "Der Ed25519PrivateKey muss 32 Bytes lang sein.", nameof(options));
            }
            // Der Seed gehoert zum Zertifikat: der eingebettete Public Key muss zu ihm passen —
            // sonst passt die Signatur nicht zum Key, der im Zertifikat steht.
            if (!Ed25519Certificate.TryGetPublicKey(options.Certificate, out var certKey)
                || !certKey.AsSpan().SequenceEqual(Ed25519.GetPublicKey(seed.Span)))
            {
                throw new ArgumentException(
                    "Das Certificate ist kein Ed25519-Zertifikat zum uebergebenen Ed25519PrivateKey " +
                    "(der eingebettete Public Key passt nicht zum Seed).", nameof(options));
            }
        }
        else if (!HasSupportedPrivateKey(options.Certificate))
        {
            throw new ArgumentException(
                "Das Zertifikat hat weder einen privaten RSA- noch einen privaten ECDSA-Schluessel; " +
                "einer davon wird zum Signieren benoetigt (oder einen Ed25519PrivateKey setzen).",
                nameof(options));
        }
        // Only the RSA/ECDSA path is checked here. A certificate with only an ECDSA key and
        // UseRsaPss set fails now rather than during signing. The probed key is disposed at the
        // end of the block.
        if (options.UseRsaPss && options.Ed25519PrivateKey is null)
        {
            using RSA? rsaKey = options.Certificate.GetRSAPrivateKey();
            if (rsaKey is null)
            {
                throw new ArgumentException(
                    "UseRsaPss verlangt ein Zertifikat mit privatem RSA-Schluessel.", nameof(options));
            }
        }

        // A failed load and a missing document both surface as ArgumentException on the pdf
        // parameter.
        PdfLoadResult load = PdfDocument.Load(pdf);
        if (load.Status != PdfLoadStatus.Success || load.Document is not { } document)
        {
            throw new ArgumentException("Das PDF konnte nicht geladen werden.", nameof(pdf));
        }
        // An /Encrypt entry in the trailer marks the file as encrypted, and the file is refused
        // before any object is built.
        if (document.Trailer.ContainsKey("Encrypt"))
        {
            throw new NotSupportedException("Verschluesselte PDFs werden nicht signiert.");
        }
        // A certification must be the first signature, so an existing /Sig field among the
        // AcroForm fields blocks Certify.
        if (options.Certify is not null && HasSignature(document))
        {
            throw new InvalidOperationException(
                "Eine Zertifizierung muss die erste Signatur des Dokuments sein; dieses PDF ist " +
                "bereits signiert.");
        }

        // This single timestamp feeds /M, the visible date line and the CMS signing time, so all
        // three agree.
        DateTimeOffset signingTime = options.SigningTime ?? DateTimeOffset.Now;

        // Without an integer /Size, numbering falls back to 1.
        if (document.Trailer["Size"] is not PdfInteger size)
        {
            size = null;
        }

        // New objects are numbered from /Size upward. Example: /Size 20 gives the signature
        // dictionary 20 and the field 21. With an appearance, the font gets 22, the appearance
        // stream 23, and image objects start at 24.
        int nextNumber = size is not null ? (int)size.Value : 1;
        PdfObjectId signatureId = new(nextNumber++, 0);
        PdfObjectId fieldId = new(nextNumber++, 0);
        // The first signature is "Signature1"; a later one takes the next number no signed field
        // carries yet, so no two signature fields share a name.
        HashSet<string> takenNames = SignatureFieldLocator.Locate(document).Select(f => f.FieldName).ToHashSet();
        // Example: if the existing names are Signature1 and Signature2, the new field is
        // Signature3. If only Signature2 exists, the new field takes the free name Signature1.
        int fieldNumber = 1;
        while (takenNames.Contains("Signature" + fieldNumber.ToString(CultureInfo.InvariantCulture)))
        {
            fieldNumber++;
        }
        string fieldName = "Signature" + fieldNumber.ToString(CultureInfo.InvariantCulture);
        // The dictionary is built here as raw bytes. It contains the /ByteRange and /Contents
        // placeholders that PatchByteRangeAndContents overwrites after writing.
        byte[] signatureDictionary = BuildSignatureDictionary(options, signingTime);

        // Holds the appearance objects (font, image, appearance stream); they are added after the
        // signature and field entries.
        List<PdfUpdate> updates = new();

        SignatureAppearance? appearance = options.Appearance;
        PdfObjectId pageId;
        PdfDictionary field;
        if (appearance is not null)
        {
            // Geometry and font size are checked before any object number is spent on the
            // appearance.
            ValidateAppearance(appearance);
            PdfObjectId? resolvedPage = FindPageByIndex(document, appearance.PageIndex);
            if (resolvedPage is not { } targetPageId)
            {
                throw new ArgumentException(
                    $"Das PDF hat keine Seite mit Index {appearance.PageIndex}.", nameof(options));
            }
            pageId = targetPageId;

            // The font and appearance stream numbers are taken before the image, so the image
            // continues numbering from the current nextNumber.
            PdfObjectId fontId = new(nextNumber++, 0);
            PdfObjectId apId = new(nextNumber++, 0);
            // Helvetica is one of the standard 14 fonts, so a font dictionary is added without a
            // font program.
            updates.Add(new PdfUpdate(fontId, Standard14FontPdf.BuildFontDict(StandardFont.Helvetica)));

            IRasterImage? image = null;
            PdfReference? imageReference = null;
            if (appearance.Image is { } imageBytes)
            {
                image = ParseSignatureImage(imageBytes);
                // Embed numbers the image objects starting at nextNumber and reports the next free
                // number. Taking that value keeps all later numbers unique.
                EmbeddedImage embedded = image.Embed(nextNumber);
                nextNumber = embedded.NextObjectNumber;
                imageReference = embedded.ImageReference;
                foreach ((PdfObjectId objectId, PdfObject imageObject) in embedded.Objects)
                {
                    updates.Add(new PdfUpdate(objectId, imageObject));
                }
            }

            updates.Add(new PdfUpdate(
                apId,
                BuildAppearanceStream(appearance, options, signingTime, fontId, image, imageReference)));

            // The visible field sits at the given page coordinates and refers to the appearance
            // stream via /AP /N.
            field = BuildVisibleSignatureField(signatureId, pageId, appearance, apId, fieldName);
        }
        else
        {
            // The invisible field still needs a /P page, so it uses the first page in tree order.
            PdfObjectId? firstPage = FindFirstPage(document);
            if (firstPage is not { } defaultPageId)
            {
                throw new ArgumentException("Das PDF enthaelt keine Seite.", nameof(pdf));
            }
            pageId = defaultPageId;
            field = BuildSignatureField(signatureId, pageId, fieldName);
        }

        // Entries are added in this order: signature dictionary, field, appearance objects,
        // AcroForm/catalog, the optional /Perms, and last the page.
        List<PdfUpdate> newUpdates =
        [
            new(signatureId, new PdfRawObject(signatureDictionary)),
            new(fieldId, field)
        ];
        newUpdates.AddRange(updates);
        // This must run before AppendPermsUpdate. If this step writes a new catalog,
        // AppendPermsUpdate finds that entry and extends it. Otherwise it would add a second
        // catalog copied from the original, which lacks the new /AcroForm.
        AppendAcroFormUpdates(document, fieldId, ref nextNumber, newUpdates);
        if (options.Certify is not null)
        {
            AppendPermsUpdate(document, signatureId, newUpdates);
        }
        // The page update adds the field reference to the page's /Annots, which places the widget
        // on that page.
        newUpdates.Add(new PdfUpdate(pageId, BuildUpdatedPage(document, pageId, fieldId)));

        // The loaded trailer is passed to the writer, and the patching below works on the returned
        // array.
        byte[] result = IncrementalWriter.AppendUpdate(pdf, newUpdates, document.Trailer);
        // Passing pdf.Length makes the placeholder searches start after the original bytes, so
        // only the appended update is searched.
        return PatchByteRangeAndContents(result, pdf.Length, options, signingTime);
    }

    /// <summary>
    /// Finds the /Contents placeholder in the update and writes the final /ByteRange. It then
    /// hashes the two covered ranges and writes the hex-encoded CMS signature into the reserved
    /// digits. Every write keeps the byte count the same.
    /// </summary>
    private static byte[] PatchByteRangeAndContents(
        byte[] result,
        int originalLength,
        SignatureOptions options,
        DateTimeOffset signingTime)
    {
        // Platzhalter erst hinter dem Original suchen, damit fruehere Signaturen
        // im Dokument nicht getroffen werden.
        int contentsValueStart = IndexOf(result, "/Contents <"u8, originalLength) + "/Contents ".Length;
        // IndexOf returns -1 when nothing is found, which makes the start -1 + 10 = 9, below the
        // prefix length, so this check catches it. On success, contentsValueStart points at the
        // '<'.
        if (contentsValueStart < "/Contents ".Length)
        {
            throw new InvalidOperationException("Signatur-Platzhalter /Contents nicht gefunden.");
        }
        // The end is one past the closing '>', so the excluded gap covers both delimiters and the
        // hex digits. A missing '>' gives -1 + 1 = 0 and fails the check below.
        int contentsValueEnd = Array.IndexOf(result, (byte)'>', contentsValueStart) + 1;
        if (contentsValueEnd <= contentsValueStart)
        {
            throw new InvalidOperationException("Signatur-Platzhalter /Contents ist unvollstaendig.");
        }
        // afterGap counts the bytes from the end of /Contents to the end of the file. Example: a
        // 30000-byte result with /Contents from 20000 to 26386 gives afterGap 3614 and the byte
        // range [0 20000 26386 3614].
        int afterGap = result.Length - contentsValueEnd;
        // /ByteRange is patched before hashing because its bytes lie inside the first hashed
        // range. Hashing the placeholder would give a digest that does not match the final file.
        PatchByteRange(result, originalLength, contentsValueStart, contentsValueEnd, afterGap);

        // The digest follows the key type: SHA-512 with an Ed25519 seed, SHA-256 otherwise.
        bool ed25519 = options.Ed25519PrivateKey is not null;
        using IncrementalHash hash = IncrementalHash.CreateHash(
            ed25519 ? HashAlgorithmName.SHA512 : HashAlgorithmName.SHA256);
        // These two calls hash exactly the ranges named in /ByteRange: from offset 0 up to the
        // '<', and from after the '>' to the end of the file.
        hash.AppendData(result, 0, contentsValueStart);
        hash.AppendData(result, contentsValueEnd, afterGap);
        // The signature is detached, so CMS receives only the digest of the ranges. An empty span
        // stands for "no Ed25519 key".
        byte[] der = CmsSigner.BuildDetachedSignature(
            hash.GetHashAndReset(),
            options.Certificate,
            options.CertificateChain,
            signingTime,
            options.Timestamp,
            ed25519 ? options.Ed25519PrivateKey!.Value.Span : [],
            options.UseRsaPss);
        string hex = Convert.ToHexString(der);
        // Each byte takes two hex digits. Example: a reserve of 8192 gives 16384 digits; a
        // 3000-byte signature fills 6000 of them and the remaining 10384 stay '0'.
        int capacity = options.ContentsReserveBytes * 2;
        if (hex.Length > capacity)
        {
            throw new InvalidOperationException(
                $"Die Signatur ist zu gross fuer den reservierten Platz ({der.Length} > " +
                $"{options.ContentsReserveBytes} Bytes). ContentsReserveBytes erhoehen.");
        }
        // Writing starts right after the '<' and covers the whole placeholder, padding with '0',
        // so the /Contents value keeps its length.
        int hexStart = contentsValueStart + 1;
        for (int i = 0; i < capacity; i++)
        {
            result[hexStart + i] = i < hex.Length ? (byte)hex[i] : (byte)'0';
        }
        return result;
    }

    /// <summary>
    /// Schreibt das finale /ByteRange in den vorhandenen Platzhalter — <b>ohne die Dateigroesse zu
    /// veraendern</b>.
    /// </summary>
    /// <remarks>
    /// Die drei Werte werden linksbuendig auf 10 Stellen mit Leerzeichen aufgefuellt, sodass der
    /// Ersatz genau so lang ist wie <see cref="ByteRangePlaceholder"/>. Passt er nicht hinein, wird
    /// eine <see cref="InvalidOperationException"/> geworfen.
    /// </remarks>
    internal static void PatchByteRange(byte[] result, int searchFrom, int contentsStart, int contentsEnd, int afterGap)
    {
        // byteRangeStart points at the '['. A not-found -1 becomes 10, which is below the prefix
        // length of 11.
        int byteRangeStart = IndexOf(result, "/ByteRange ["u8, searchFrom) + "/ByteRange ".Length;
        if (byteRangeStart < "/ByteRange ".Length)
        {
            throw new InvalidOperationException("Signatur-Platzhalter /ByteRange nicht gefunden.");
        }
        // Each value is left-aligned and padded to ten characters, so three values of up to ten
        // characters give the placeholder's 36 characters. Example: 20000, 26386 and 3614 become
        // '[0 20000      26386      3614      ]'.
        string replacement = string.Create(
            CultureInfo.InvariantCulture,
            $"[0 {contentsStart,-10} {contentsEnd,-10} {afterGap,-10}]");
        // A value wider than ten characters would lengthen the replacement and shift every
        // following byte, so it is refused.
        if (replacement.Length != ByteRangePlaceholder.Length)
        {
            throw new InvalidOperationException(
                "Die Datei ist zu gross fuer das feste /ByteRange-Feldlayout.");
        }
        for (int i = 0; i < replacement.Length; i++)
        {
            result[byteRangeStart + i] = (byte)replacement[i];
        }
    }

    /// <summary>
    /// Baut das Signatur-Dictionary als Rohbytes (inkl. Platzhalter und Sperrparameter).
    /// </summary>
    private static byte[] BuildSignatureDictionary(SignatureOptions options, DateTimeOffset signingTime)
    {
        // Unpacks the options so the byte builder takes plain values.
        return BuildSignatureDictionaryBytes(
            options.ContentsReserveBytes, options.Reason, options.Location,
            options.SignerName, options.ContactInfo, signingTime, options.Certify);
    }

    /// <summary>
    /// Writes the /Sig dictionary as raw PDF syntax. The /ByteRange and /Contents placeholders come
    /// before /M and the optional text entries, so a reason or name containing the same text cannot
    /// be matched first within this dictionary.
    /// </summary>
    internal static byte[] BuildSignatureDictionaryBytes(
        int contentsReserveBytes,
        string? reason,
        string? location,
        string? name,
        string? contactInfo,
        DateTimeOffset signingTime,
        CertificationLevel? certify)
    {
        using MemoryStream buffer = new();
        WriteAscii(buffer, "<< /Type /Sig /Filter /Adobe.PPKLite /SubFilter /adbe.pkcs7.detached");
        WriteAscii(buffer, " /ByteRange ");
        WriteAscii(buffer, ByteRangePlaceholder);
        WriteAscii(buffer, " /Contents <");
        // Example: a reserve of 4 bytes gives '<00000000>', eight zeros between the delimiters.
        for (int i = 0; i < contentsReserveBytes * 2; i++)
        {
            buffer.WriteByte((byte)'0');
        }
        WriteAscii(buffer, ">");
        WriteAscii(buffer, " /M ");
        // /M gets the PDF date from FormatPdfDate, written as an escaped literal string.
        WriteLiteralString(buffer, FormatPdfDate(signingTime));
        // A null value is skipped entirely, while an empty string still writes the key with '()'.
        WriteOptionalString(buffer, "Reason", reason);
        WriteOptionalString(buffer, "Location", location);
        WriteOptionalString(buffer, "Name", name);
        WriteOptionalString(buffer, "ContactInfo", contactInfo);
        // Only a certification adds the DocMDP reference; /P is the numeric value of the
        // CertificationLevel enum.
        if (certify is { } level)
        {
            // DocMDP-Sperrparameter (PDF 32000-1, Table 254).
            WriteAscii(
                buffer,
                " /Reference [ << /Type /SigRef /TransformMethod /DocMDP /TransformParams << /Type "
                    + "/TransformParams /P " + ((int)level).ToString(CultureInfo.InvariantCulture)
                    + " /V /1.2 >> /DigestMethod /SHA256 >> ]");
        }
        WriteAscii(buffer, " >>");
        return buffer.ToArray();
    }

    /// <summary>
    /// Gives the catalog a /Perms /DocMDP entry that points to the signature dictionary. If the
    /// trailer has no Root reference, nothing is added.
    /// </summary>
    private static void AppendPermsUpdate(
        PdfDocument document, PdfObjectId sigId, List<PdfUpdate> updates)
    {
        if (document.Trailer["Root"] is not PdfReference root)
        {
            return;
        }
        // Liegt der Catalog bereits im Update (AcroForm-Schritt), wird dieser um /Perms
        // ergaenzt und ersetzt, sonst eine flache Kopie des bestehenden Catalogs.
        int existing = updates.FindIndex(u => u.Id.Number == root.Id.Number);
        // If that update does not hold a dictionary, the cast yields null and the original catalog
        // is copied instead.
        PdfDictionary catalog = (existing >= 0
            ? updates[existing].Object as PdfDictionary
            : null) ?? ShallowCopy(document.Catalog);
        catalog["Perms"] = new PdfDictionary
        {
            ["DocMDP"] = new PdfReference(sigId.Number, sigId.Generation)
        };
        PdfUpdate replacement = new(root.Id, catalog);
        // Replacing the entry in place keeps a single update for the catalog object.
        if (existing >= 0)
        {
            updates[existing] = replacement;
        }
        else
        {
            updates.Add(replacement);
        }
    }

    /// <summary>
    /// Checks only the direct entries of /AcroForm /Fields and returns true at the first one that
    /// resolves to a dictionary with /FT /Sig. A missing AcroForm or Fields array counts as
    /// unsigned.
    /// </summary>
    private static bool HasSignature(PdfDocument document)
    {
        PdfDictionary? acro = document.Resolver.Resolve<PdfDictionary>(document.Catalog["AcroForm"]);
        if (acro is null)
        {
            return false;
        }
        PdfArray? fields = document.Resolver.Resolve<PdfArray>(acro["Fields"]);
        if (fields is null)
        {
            return false;
        }
        foreach (PdfObject entry in fields)
        {
            PdfDictionary? field = document.Resolver.Resolve<PdfDictionary>(entry);
            if (field is not null &&
                document.Resolver.Resolve<PdfName>(field["FT"])?.Value == "Sig")
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Builds the invisible widget: it has a zero-size /Rect, /V points to the signature dictionary
    /// and /P points to its page.
    /// </summary>
    internal static PdfDictionary BuildSignatureField(PdfObjectId sigId, PdfObjectId pageId, string fieldName)
    {
        PdfDictionary field = new();
        field["Type"] = new PdfName("Annot");
        field["Subtype"] = new PdfName("Widget");
        field["FT"] = new PdfName("Sig");
        // The name is written as ASCII bytes; the generated names are "Signature" plus digits.
        field["T"] = new PdfString(Encoding.ASCII.GetBytes(fieldName), false);
        // F = Print (4) | NoView (128) = 132.
        field["F"] = new PdfInteger(4 | 128);
        field["Rect"] = new PdfArray([new PdfInteger(0), new PdfInteger(0), new PdfInteger(0), new PdfInteger(0)]);
        field["P"] = new PdfReference(pageId.Number, pageId.Generation);
        field["V"] = new PdfReference(sigId.Number, sigId.Generation);
        return field;
    }

    /// <summary>
    /// Builds the same widget as BuildSignatureField, but printable and visible, with /AP /N
    /// pointing to the appearance stream. Example: X 50, Y 700, Width 200, Height 60 give /Rect [50
    /// 700 250 760].
    /// </summary>
    private static PdfDictionary BuildVisibleSignatureField(
        PdfObjectId sigId,
        PdfObjectId pageId,
        SignatureAppearance appearance,
        PdfObjectId apId,
        string fieldName)
    {
        PdfDictionary field = new();
        field["Type"] = new PdfName("Annot");
        field["Subtype"] = new PdfName("Widget");
        field["FT"] = new PdfName("Sig");
        field["T"] = new PdfString(Encoding.ASCII.GetBytes(fieldName), false);
        field["F"] = new PdfInteger(4); // Print
        field["Rect"] = new PdfArray(
        [
            new PdfReal(appearance.X), new PdfReal(appearance.Y),
            new PdfReal(appearance.X + appearance.Width), new PdfReal(appearance.Y + appearance.Height)
        ]);
        field["P"] = new PdfReference(pageId.Number, pageId.Generation);
        field["V"] = new PdfReference(sigId.Number, sigId.Generation);
        field["AP"] = new PdfDictionary { ["N"] = new PdfReference(apId.Number, apId.Generation) };
        return field;
    }

    /// <summary>
    /// Rejects NaN, infinity and sizes of zero or less before they reach /Rect, the form size or
    /// the text layout.
    /// </summary>
    private static void ValidateAppearance(SignatureAppearance appearance)
    {
        if (!double.IsFinite(appearance.X) ||
            !double.IsFinite(appearance.Y) ||
            !double.IsFinite(appearance.Width) ||
            !double.IsFinite(appearance.Height))
        {
            throw new ArgumentException(
                "Die Geometrie der Signatur-Darstellung (X/Y/Width/Height) muss endlich sein.",
                nameof(appearance));
        }
        if (appearance.Width <= 0 || appearance.Height <= 0)
        {
            throw new ArgumentException(
                "Breite und Hoehe der Signatur-Darstellung muessen groesser als 0 sein.",
                nameof(appearance));
        }
        if (!double.IsFinite(appearance.FontSize) || appearance.FontSize <= 0)
        {
            throw new ArgumentException(
                "Die Schriftgroesse der Signatur-Darstellung muss endlich und groesser als 0 sein.",
                nameof(appearance));
        }
    }

    /// <summary>
    /// Draws the appearance into a form XObject the size of the field: an optional image first,
    /// then the text lines in Helvetica. With both, the image takes a square at the left and the
    /// text starts to its right. With an image and no lines, the image fills the whole box.
    /// </summary>
    private static PdfStream BuildAppearanceStream(
        SignatureAppearance appearance,
        SignatureOptions options,
        DateTimeOffset signingTime,
        PdfObjectId fontId,
        IRasterImage? image,
        PdfReference? imageRef)
    {
        List<string> lines = BuildAppearanceLines(appearance, options, signingTime);
        const double Padding = 2;
        double fontSize = appearance.FontSize;
        // Example: font size 10 in a box 60 high puts the first baseline at 50, then 38 and 26.
        double lineHeight = fontSize * 1.2;

        ContentStreamBuilder cs = new();
        double textMinX = Padding;

        if (image is not null && imageRef is not null)
        {
            // A zero image height would divide by zero here, so the aspect falls back to 1.
            double aspect = image.Height > 0 ? (double)image.Width / image.Height : 1.0;
            double imageX, imageY, imageWidth, imageHeight;
            if (lines.Count > 0)
            {
                // Example: a 200 x 60 box gives a 60 x 60 frame at y 0, and the text starts at x
                // 62.
                double size = Math.Min(appearance.Height, appearance.Width); // quadratischer Bildrahmen
                imageX = 0;
                imageY = (appearance.Height - size) / 2;
                imageWidth = size;
                imageHeight = size;
                textMinX = size + Padding;
            }
            else
            {
                imageX = 0;
                imageY = 0;
                imageWidth = appearance.Width;
                imageHeight = appearance.Height;
            }
            // The image keeps its aspect ratio and is centred in its frame instead of stretched.
            var (fx, fy, fw, fh) = ContainFit(imageX, imageY, imageWidth, imageHeight, aspect);
            // An image XObject is painted into the unit square, so this matrix scales it to fw x
            // fh and moves it to (fx, fy). Saving and restoring the graphics state keeps the
            // matrix away from the text.
            cs.SaveState()
              .Transform(fw, 0, 0, fh, fx, fy)
              .DrawXObject(ImageResourceName)
              .RestoreState();
        }

        // Text is skipped only when there is an image and no lines. Without an image, the text
        // block is written even when there are zero lines.
        if (image is null || lines.Count > 0)
        {
            double textBaselineBegin = appearance.Height - fontSize;
            cs.SetFillGray(0);
            cs.BeginText();
            cs.SetFont("Helv", fontSize);
            bool isFirst = true;
            foreach (string line in lines)
            {
                // The first move sets the absolute start (textMinX, Height - fontSize). Each later
                // move is relative and goes down one line height.
                cs.MoveText(isFirst ? textMinX : 0, isFirst ? textBaselineBegin : -lineHeight);
                // Text is encoded byte by byte in WinAnsi; characters outside that encoding become
                // '?'.
                cs.ShowBytes(EncodeWinAnsiLenient(line));
                isFirst = false;
            }
            cs.EndText();
        }

        // "Helv" is the name given to SetFont above and maps to the font object that Sign added.
        var fontResources = new Dictionary<string, PdfObject>(StringComparer.Ordinal)
        {
            ["Helv"] = new PdfReference(fontId.Number, fontId.Generation)
        };
        // The XObject resource map exists only when there is an image; otherwise null is passed.
        var xObjectResources = imageRef is not null
            ? new Dictionary<string, PdfObject>(StringComparer.Ordinal) { [ImageResourceName] = imageRef }
            : null;
        return AppearanceStreamBuilder.BuildFormXObject(
            cs.ToBytes(),
            appearance.Width,
            appearance.Height,
            fontResources,
            xObjectResources);
    }

    /// <summary>
    /// Turns the parser's InvalidDataException and NotSupportedException into ArgumentException, so
    /// bad image data reads as a bad option. Other exceptions pass through unchanged.
    /// </summary>
    private static IRasterImage ParseSignatureImage(ReadOnlyMemory<byte> imageBytes)
    {
        try
        {
            return RasterImage.Parse(imageBytes);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
        {
            throw new ArgumentException(
                "Die Bilddaten der Signatur-Darstellung sind ungueltig oder werden nicht unterstuetzt " +
                "(JPEG, PNG, TIFF).",
                nameof(imageBytes),
                ex);
        }
    }

    /// <summary>Platziert ein Bild mit gegebenem Aspekt (Breite/Hoehe) contain-gefittet in einem Frame.</summary>
    private static (double X, double Y, double Width, double Height) ContainFit(
        double frameX, double frameY, double frameWidth, double frameHeight, double aspect)
    {
        double fittedWidth, fittedHeight;
        // If the full frame width fits the frame height at this aspect, the width fills the frame;
        // otherwise the height does. Example: a 60 x 60 frame with aspect 2 gives 60 x 30 with a y
        // offset of 15; aspect 0.5 gives 30 x 60 with an x offset of 15.
        if (frameWidth / aspect <= frameHeight)
        {
            fittedWidth = frameWidth;
            fittedHeight = fittedWidth / aspect;
        }
        else
        {
            fittedHeight = frameHeight;
            fittedWidth = fittedHeight * aspect;
        }
        double x = frameX + (frameWidth - fittedWidth) / 2;
        double y = frameY + (frameHeight - fittedHeight) / 2;
        return (x, y, fittedWidth, fittedHeight);
    }

    private static List<string> BuildAppearanceLines(
        SignatureAppearance appearance,
        SignatureOptions options,
        DateTimeOffset signingTime)
    {
        // Custom text replaces every generated line. "\r\n" is listed first so it counts as one
        // break, and empty lines are kept, leaving visible gaps.
        if (appearance.CustomText is { } customText)
        {
            return customText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None).ToList();
        }

        var lines = new List<string>();
        // Generated lines follow a fixed order: signer, date, reason, location. The reason and
        // location lines appear only when the option is set and not empty.
        if (appearance.ShowSignerName)
        {
            // An explicit SignerName takes precedence over the certificate's simple name. With
            // neither, the line leaves out the "von" part.
            string? signerName = options.SignerName ?? ExtractCommonName(options.Certificate);
            lines.Add(string.IsNullOrEmpty(signerName)
                ? "Digital signiert"
                : "Digital signiert von " + signerName);
        }
        if (appearance.ShowDate)
        {
            // Invariant formatting keeps the date independent of the current culture; the time is
            // shown in signingTime's own offset.
            lines.Add(FormattableString.Invariant($"Datum: {signingTime:yyyy-MM-dd HH:mm:ss}"));
        }
        if (appearance.ShowReason && !string.IsNullOrEmpty(options.Reason))
        {
            lines.Add("Grund: " + options.Reason);
        }
        if (appearance.ShowLocation && !string.IsNullOrEmpty(options.Location))
        {
            lines.Add("Ort: " + options.Location);
        }
        return lines;
    }

    private static string ExtractCommonName(X509Certificate2 certificate)
    {
        // A null result becomes an empty string, which BuildAppearanceLines treats like a missing
        // name.
        return certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false) ?? string.Empty;
    }

    /// <summary>WinAnsi-Kodierung mit Fallback auf '?' fuer nicht darstellbare Zeichen.</summary>
    private static byte[] EncodeWinAnsiLenient(string text)
    {
        // Writes one byte per UTF-16 code unit, and any unit that WinAnsiEncoding cannot encode
        // becomes '?'.
        byte[] bytes = new byte[text.Length];
        for (int i = 0; i < text.Length; i++)
        {
            bytes[i] = WinAnsiEncoding.TryEncode(text[i], out byte encoded) ? encoded : (byte)'?';
        }
        return bytes;
    }

    /// <summary>
    /// Sucht per depth-first Tree-Walk die Seite mit 0-basiertem Seitenindex. Gibt null zurueck,
    /// wenn der Index ausserhalb des Dokuments liegt.
    /// </summary>
    private static PdfObjectId? FindPageByIndex(PdfDocument document, int index)
    {
        // Negative indices are rejected here; indices past the last page run through the whole
        // walk and also yield null.
        if (index < 0)
        {
            return null;
        }

        // The set of visited object numbers stops cycles in /Kids, and the depth limit of 50 stops
        // very deep nesting.
        HashSet<int> visited = new();
        int counter = 0;

        PdfObjectId? Walk(PdfObject? nodeRef, int depth)
        {
            if (nodeRef is not PdfReference reference ||
                depth > 50 ||
                !visited.Add(reference.Id.Number))
            {
                return null;
            }

            if (document.Resolver.GetObject(reference.Id) is not PdfDictionary node)
            {
                return null;
            }

            // A node with a /Kids array is an inner node and only its children are searched. The
            // first child that yields a page ends the walk.
            if (document.Resolver.Resolve(node["Kids"]) is PdfArray kids)
            {
                foreach (PdfObject child in kids)
                {
                    PdfObjectId? result = Walk(child, depth + 1);
                    if (result is not null)
                    {
                        return result;
                    }
                }
                return null;
            }

            // A leaf counts as a page if it has /Type /Page or at least a /MediaBox. Example: with
            // pages A, B and C in tree order, index 2 returns C after the counter has passed 0 and
            // 1.
            if ((document.Resolver.Resolve(node["Type"]) is PdfName t
                 && t.Value == "Page")
                || node.ContainsKey("MediaBox"))
            {
                if (counter == index)
                {
                    return reference.Id;
                }
                counter++;
            }
            return null;
        }

        // The walk starts from the catalog's /Pages entry; a /Pages value that is not a reference
        // yields null.
        return Walk(document.Catalog["Pages"], 0);
    }

    /// <summary>
    /// Haengt den Verweis auf das Signaturfeld an <c>/AcroForm/Fields</c> an und setzt
    /// <c>/SigFlags 3</c>. Liegt <c>/AcroForm</c> inline im Catalog, wird der Catalog neu
    /// geschrieben; fehlt es, wird ein neues AcroForm-Objekt angelegt.
    /// </summary>
    internal static void AppendAcroFormUpdates(
        PdfDocument document,
        PdfObjectId fieldId,
        ref int nextNumber,
        List<PdfUpdate> updates)
    {
        PdfReference fieldRef = new(fieldId.Number, fieldId.Generation);
        PdfObject? acroForm = document.Catalog["AcroForm"];
        // acroFormId is set only when /AcroForm is an indirect reference. An inline dictionary
        // leaves it null, which leads to the catalog rewrite below.
        PdfObjectId? acroFormId = (acroForm as PdfReference)?.Id;
        PdfDictionary? existingAcroForm = document.Resolver.Resolve<PdfDictionary>(acroForm);
        if (existingAcroForm is not null)
        {
            PdfDictionary updated = ShallowCopy(existingAcroForm);
            // A new /Fields array is built so the loaded AcroForm stays unchanged and only the
            // update carries the extended list.
            PdfArray fields = new();
            // Existing field references are kept in order. If /Fields was itself a reference, its
            // entries are now written inline in the updated AcroForm.
            if (document.Resolver.Resolve(existingAcroForm["Fields"]) is PdfArray existing)
            {
                foreach (PdfObject entry in existing)
                {
                    fields.Add(entry);
                }
            }
            fields.Add(fieldRef);
            updated["Fields"] = fields;
            // SigFlags 3 sets SignaturesExist (1) and AppendOnly (2).
            updated["SigFlags"] = new PdfInteger(3);

            if (acroFormId is not null)
            {
                updates.Add(new PdfUpdate(acroFormId.Value, updated));
            }
            else if (document.Trailer["Root"] is PdfReference root)
            {
                PdfDictionary catalog = ShallowCopy(document.Catalog);
                catalog["AcroForm"] = updated;
                updates.Add(new PdfUpdate(root.Id, catalog));
            }
            return;
        }

        // The new AcroForm takes the next free number, and the ref parameter advances the caller's
        // counter past it.
        PdfObjectId newAcroForm = new(nextNumber++, 0);
        PdfDictionary acroFormDict = new()
        {
            ["Fields"] = new PdfArray([fieldRef]),
            ["SigFlags"] = new PdfInteger(3)
        };
        updates.Add(new PdfUpdate(newAcroForm, acroFormDict));
        if (document.Trailer["Root"] is PdfReference rootRef)
        {
            PdfDictionary catalog = ShallowCopy(document.Catalog);
            catalog["AcroForm"] = new PdfReference(newAcroForm.Number, 0);
            updates.Add(new PdfUpdate(rootRef.Id, catalog));
        }
    }

    /// <summary>
    /// Kopiert die Zielseite um einen <c>/Annots</c>-Eintrag auf die Signatur-Field-Referenz
    /// erweitert — die bestehenden Annots (Text, Links) bleiben erhalten.
    /// </summary>
    internal static PdfDictionary BuildUpdatedPage(PdfDocument document, PdfObjectId pageId, PdfObjectId fieldId)
    {
        PdfDictionary page = (document.Resolver.GetObject(pageId) as PdfDictionary)
            ?? throw new ArgumentException("Die Zielseite ist nicht lesbar.");

        // Works on a copy, so the loaded page stays unchanged; the copy replaces the page under
        // the same id.
        PdfDictionary updated = ShallowCopy(page);
        PdfArray annots = new();
        // Existing annotations stay in order and the field reference is added last. An indirect
        // /Annots array is resolved and written inline.
        if (document.Resolver.Resolve(page["Annots"]) is PdfArray existing)
        {
            foreach (PdfObject entry in existing)
            {
                annots.Add(entry);
            }
        }
        annots.Add(new PdfReference(fieldId.Number, fieldId.Generation));
        updated["Annots"] = annots;
        return updated;
    }

    /// <summary>
    /// Erste Seite des Dokuments per depth-first Tree-Walk (Default ohne
    /// <see cref="SignatureAppearance"/>). Gibt null zurueck, wenn das Dokument
    /// keine Seite enthaelt.
    /// </summary>
    internal static PdfObjectId? FindFirstPage(PdfDocument document)
    {
        // Uses the same walk as FindPageByIndex but returns the first page leaf, so the result
        // matches FindPageByIndex with index 0.
        HashSet<int> visited = new();

        PdfObjectId? Walk(PdfObject? nodeRef, int depth)
        {
            if (nodeRef is not PdfReference reference ||
                depth > 50 ||
                !visited.Add(reference.Id.Number))
            {
                return null;
            }

            if (document.Resolver.GetObject(reference.Id) is not PdfDictionary node)
            {
                return null;
            }

            if (document.Resolver.Resolve(node["Kids"]) is PdfArray kids)
            {
                foreach (PdfObject child in kids)
                {
                    PdfObjectId? result = Walk(child, depth + 1);
                    if (result is not null)
                    {
                        return result;
                    }
                }
                return null;
            }

            // Blattknoten: /Type /Page oder zumindest MediaBox enthalten.
            if ((document.Resolver.Resolve(node["Type"]) is PdfName t
                 && t.Value == "Page")
                || node.ContainsKey("MediaBox"))
            {
                return reference.Id;
            }
            return null;
        }

        return Walk(document.Catalog["Pages"], 0);
    }

    /// <summary>
    /// RSA is checked first, then ECDSA. Only presence matters, so both probe keys are disposed
    /// when the method returns.
    /// </summary>
    private static bool HasSupportedPrivateKey(X509Certificate2 certificate)
    {
        using RSA? rsa = certificate.GetRSAPrivateKey();
        if (rsa is not null)
        {
            return true;
        }

        using ECDsa? ecdsa = certificate.GetECDsaPrivateKey();
        return ecdsa is not null;
    }

    private static PdfDictionary ShallowCopy(PdfDictionary source)
    {
        // Values are shared, not cloned, so only top-level keys can be changed without touching
        // the loaded object.
        PdfDictionary copy = new();
        foreach ((string key, PdfObject value) in source.Entries)
        {
            copy[key] = value;
        }
        return copy;
    }


    private static void WriteOptionalString(MemoryStream buffer, string key, string? value)
    {
        if (value is null)
        {
            return;
        }
        WriteAscii(buffer, " /" + key + " ");
        WriteLiteralString(buffer, value);
    }

    /// <summary>
    /// Writes a PDF literal string. Parentheses and backslash are escaped, and bytes outside
    /// 32..126 become three-digit octal escapes. Example: byte 0xFE is written as \376, and '(' as
    /// \(.
    /// </summary>
    private static void WriteLiteralString(MemoryStream buffer, string text)
    {
        byte[] bytes = EncodeText(text);
        buffer.WriteByte((byte)'(');
        foreach (byte b in bytes)
        {
            switch (b)
            {
                case (byte)'(': WriteAscii(buffer, "\\("); break;
                case (byte)')': WriteAscii(buffer, "\\)"); break;
                case (byte)'\\': WriteAscii(buffer, "\\\\"); break;
                default:
                    if (b is < 32 or > 126)
                    {
                        buffer.WriteByte((byte)'\\');
                        WriteAscii(buffer, Convert.ToString(b, 8).PadLeft(3, '0'));
                    }
                    else
                    {
                        buffer.WriteByte(b);
                    }
                    break;
            }
        }
        buffer.WriteByte((byte)')');
    }

    /// <summary>
    /// Text where every char is at most 0xFF is written as Latin-1 single bytes. Any other text
    /// becomes UTF-16BE with the FE FF byte order mark, which marks a PDF Unicode text string.
    /// </summary>
    private static byte[] EncodeText(string text)
    {
        bool latin1 = true;
        foreach (char c in text)
        {
            if (c > 0xff)
            {
                latin1 = false;
                break;
            }
        }
        if (latin1)
        {
            return Encoding.Latin1.GetBytes(text);
        }

        byte[] utf16 = Encoding.BigEndianUnicode.GetBytes(text);
        byte[] result = new byte[utf16.Length + 2];
        result[0] = 0xfe;
        result[1] = 0xff;
        utf16.CopyTo(result, 2);
        return result;
    }

    /// <summary>
    /// Builds D:YYYYMMDDHHmmSS followed by the offset as a sign, then hours and minutes each
    /// followed by an apostrophe. Example: an offset of -05:30 ends in -05'30', and UTC ends in
    /// +00'00'.
    /// </summary>
    private static string FormatPdfDate(DateTimeOffset value)
    {
        TimeSpan offset = value.Offset;
        char sign = offset < TimeSpan.Zero ? '-' : '+';
        int magnitude = Math.Abs(offset.Hours);
        int minutes = Math.Abs(offset.Minutes);
        return FormattableString.Invariant(
            $"D:{value.Year:D4}{value.Month:D2}{value.Day:D2}{value.Hour:D2}{value.Minute:D2}{value.Second:D2}{sign}{magnitude:D2}'{minutes:D2}'");
    }

    internal static int IndexOf(byte[] haystack, ReadOnlySpan<byte> needle, int from)
    {
        // Searches from 'from' onward and turns the hit, which is relative to that start, back
        // into an absolute index; -1 means not found.
        int index = haystack.AsSpan(from).IndexOf(needle);
        return index < 0 ? -1 : from + index;
    }

    private static void WriteAscii(MemoryStream buffer, string text)
    {
        // Each char is cast to a byte, keeping only its low eight bits. In this file it writes
        // only fixed syntax, keys and digits, while user text goes through WriteLiteralString.
        foreach (char c in text)
        {
            buffer.WriteByte((byte)c);
        }
    }
}
