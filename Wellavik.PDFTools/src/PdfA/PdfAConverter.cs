using System.Security.Cryptography;
using AlnoTo.Layout.Pdf;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Colors;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Rendering;
using AlnoTo.Pdf.Structure;
using Wellavik.PDFTools.Editing;
using Wellavik.PDFTools.Extraction;

namespace Wellavik.PDFTools.PdfA;

/// <summary>
/// Upfront PDF/A producer (PROD-26): takes an existing (non-compliant) PDF and
/// makes it conformant by composing the pipeline that already existed in
/// isolation:
/// <list type="number">
/// <item><see cref="PdfSanitizer"/> strips the actions PDF/A forbids.</item>
/// <item>The document catalog gets the output intent as
/// <c>/OutputIntents [&lt;&lt;/S /GTS_PDFA1 …&gt;&gt;]</c> carrying an <b>embedded</b>
/// ICC destination profile — strictly more than the registry-name-only stance
/// of PROD-17 (PDF/X), which is why <paramref name="outputIntent"/> has to
/// carry actual profile bytes here.</item>
/// <item>The document metadata — the same values the caller already passes —
/// goes out as an <c>/XMP /Metadata</c> stream that carries the
/// <c>pdfaid:part</c> / <c>pdfaid:conformance</c> PDF/A identification
/// (PROD-03's generator).</item>
/// <item><see cref="PdfAFontEmbedder"/> embeds every non-embedded simple standard
/// font from <paramref name="replacementFonts"/>. A font not supplied,
/// non-simple standard fonts, and Type0 fonts stay a listed gap for
/// <see cref="PdfACompliance"/>.</item>
/// <item><b>Re-encode where a clean re-encoding exists</b> (see
/// <see cref="FixReencodableViolations"/>). Everything else stays a
/// reported gap.</item>
/// </list>
/// Then applies the editor-side fixes (<see cref="PdfEditor"/>-level): document
/// ID present and encryption removed (the sanitized output no longer carries
/// /Encrypt). Finally re-<see cref="PdfACompliance.Check"/>s the produced bytes
/// and returns the honest report.
/// </summary>
public static partial class PdfAConverter
{
    /// <summary>
    /// <c>PdfImporter</c>'s ceiling (PROD-34): a hostile source PDF's
    /// inflated image stream must not run out of memory inside <see cref="PdfSanitizer"/>.
    /// </summary>
    private const long MaxDecodedBytes = 256L * 1024 * 1024;

    /// <summary>Converts <paramref name="pdf"/> to a PDF/A-<paramref name="part"/><paramref name="conformance"/>
    /// document whose output intent carries <paramref name="outputIntent"/>'s
    /// embedded destination profile. <paramref name="password"/> is the PROD-38
    /// step: a password-protected source is decrypted first
    /// (<see cref="PdfUnprotector"/>) and the cleaned output is then unencrypted by
    /// construction — PDF/A files must not carry /Encrypt. Failures come back
    /// as a non-success <see cref="PdfAConversionResult"/> naming the cause.</summary>
    public static PdfAConversionResult Convert(
        ReadOnlyMemory<byte> pdf,
        OutputIntent outputIntent,
        string part = "1",
        string conformance = "B",
        IReadOnlyDictionary<string, byte[]>? replacementFonts = null,
        string? password = null)
    {
        ArgumentNullException.ThrowIfNull(outputIntent);
        outputIntent.Validate();
        var iccBytes = outputIntent.IccProfileBytes;
        // An intent with only a registry name, or with profile bytes but no component count, is
        // rejected here because the embedded profile stream needs both.
        if (iccBytes is not { Length: > 0 } || outputIntent.IccComponents is not { } iccComponents)
        {
            throw new ArgumentException(
                "PDF/A verlangt eine Ausgabeabsicht mit eingebettetem ICC-Zielprofil (" +
                "/DestOutputProfile) — anders als bei PDF/X genuegt eine Registry-" +
                "Kennung nicht. Uebergib das Profil ueber OutputIntent.Custom(...) " +
                "oder OutputIntent.FromProfile(...).", nameof(outputIntent));
        }

        // PROD-38: decrypt first — the pipeline's contract (sanitizer, editor,
        // compliance check) is the plain PDF's.
        ReadOnlyMemory<byte> effective = pdf;
        // A null or empty password skips decryption, and the source goes to the sanitizer
        // unchanged.
        if (!string.IsNullOrEmpty(password))
        {
            var unprotected = PdfUnprotector.Unprotect(pdf, password);
            // A wrong password ends the conversion with no output and with empty fixup and issue
            // lists.
            if (unprotected.Status == PdfLoadStatus.PasswordRequired)
            {
                return new(null, false, "Falsches Passwort — das PDF liess sich nicht entschluesseln.",
                    [], [], false);
            }
            // Any other status keeps the original bytes, so the sanitizer's status decides the
            // outcome.
            if (unprotected.Status is PdfLoadStatus.Success or PdfLoadStatus.Encrypted)
            {
                effective = unprotected.Bytes;
            }
        }

        // 1. Structural sanitization first: strips the action types PDF/A
        //    forbids and normalizes the input into a plain object graph.
        var sanitizeOptions = new SanitizeOptions(
            StripPageOpenAction: false,
            StripUriActions: true,
            StripLaunchActions: true,
            StripJavaScript: true,
            StripNamedActions: false);
        var sanitized = PdfSanitizer.Sanitize(effective, sanitizeOptions);
        if (sanitized.Status != PdfLoadStatus.Success)
        {
            return new(null, false,
                $"Das PDF ist nicht ladbar oder verschluesselt ({sanitized.Status}) — " +
                "erst entschluesseln (PdfUnprotector), dann umwandeln.",
                [], [], false);
        }

        // The sanitizer's removals come first in the fixup list, so the report lists them before
        // the later steps.
        var fixups = new List<string>(sanitized.Removed);

        // From here on, a failure still returns the fixups gathered so far.
        var editor = PdfEditor.TryOpen(sanitized.Bytes);
        if (editor is null)
        {
            return new(null, false,
                "Das PDF ist nach dem Bereinigen nicht editierbar.",
                fixups, [], false);
        }

        var catalog = editor.Document.Catalog;
        var resolver = editor.Document.Resolver;

        // The sanitizer keeps the document's /OpenAction; one that runs JavaScript or launches a
        // program is forbidden by every PDF/A part as well.
        if (resolver.Resolve(catalog["OpenAction"]) is PdfDictionary openAction
            && resolver.Resolve(openAction["S"]) is PdfName { Value: "JavaScript" or "Launch" } openKind
            && catalog.Remove("OpenAction"))
        {
            fixups.Add($"{openKind.Value}-Aktion (/OpenAction) des Dokuments entfernt.");
        }

        FixReencodableViolations(editor, fixups);

        // Fix the embedded-fonts check: a simple standard font with no /FontFile
        // carrier gets the caller's replacement program embedded (PROD-36).
        if (replacementFonts is { Count: > 0 })
        {
            PdfAFontEmbedder.EmbedMissingFonts(editor, replacementFonts, fixups);
        }

        // 2. PDF/A output intent carrying the embedded destination profile;
        //    replaces whatever output intents were present.
        var intentDict = new PdfDictionary
        {
            ["Type"] = new PdfName("OutputIntent"),
            ["S"] = new PdfName("GTS_PDFA1"),
            ["OutputConditionIdentifier"] = new PdfString(PdfText.EncodeString(outputIntent.ConditionIdentifier)),
            ["DestOutputProfile"] = editor.Add(IccProfileStream.Build(iccBytes, iccComponents, null)),
        };
        AddIfMeaningful(intentDict, "OutputCondition", outputIntent.Condition);
        AddIfMeaningful(intentDict, "RegistryName", outputIntent.RegistryName);
        AddIfMeaningful(intentDict, "Info", outputIntent.Info);
        // The whole array is replaced with this single intent, so any output intents the source
        // carried are dropped.
        catalog["OutputIntents"] = new PdfArray([intentDict]);
        fixups.Add("Ausgabeabsicht (/OutputIntents, GTS_PDFA1) mit eingebettetem Profil gesetzt.");

        // 3. XMP metadata stream carrying the pdfaid:part/conformance
        //    identification plus the same basic document values the caller
        //    already supplies (nothing new).
        var metadata = MetadataEditor.Read(editor);
        // One timestamp serves both missing dates, so a source with neither date gets equal
        // creation and modification times.
        var now = DateTimeOffset.UtcNow;
        var xmpBytes = XmpMetadataBuilder.BuildPacket(
            metadata.Title,
            metadata.Author,
            metadata.Subject,
            metadata.Creator,
            metadata.Producer ?? "Wellavik.PDFTools",
            metadata.Created ?? now,
            metadata.Modified ?? now,
            pdfXVersion: null,
            keywords: metadata.Keywords,
            pdfAPart: part,
            pdfAConformance: conformance);
        var xmpDict = new PdfDictionary
        {
            ["Type"] = new PdfName("Metadata"),
            ["Subtype"] = new PdfName("XML"),
        };
        var xmpStream = new PdfStream(xmpDict, xmpBytes);
        var xmpRef = editor.Add(xmpStream);
        // Any existing catalog /Metadata is replaced, and the catalog no longer references the old
        // stream.
        catalog["Metadata"] = xmpRef;
        fixups.Add($"PDF/A-XMP-Kennung (pdfaid:part={part}, conformance={conformance}) gesetzt.");

        // 4. /ID: keep an existing one, add one where it is missing.
        //    Hash the sanitized bytes, not the final conversion output.
        if (resolver.Resolve(editor.Document.Trailer["ID"]) is not PdfArray)
        {
            // MD5 yields 16 bytes, and both /ID elements take that same digest. The same sanitized
            // input always yields the same ID.
            var digest = MD5.HashData(sanitized.Bytes);
            editor.SetTrailerEntry("ID", new PdfArray([
                new PdfString(digest, true),
                new PdfString(digest, true)]));
            fixups.Add("Dokument-ID (/ID) gesetzt.");
        }

        // 5. /Encrypt is already dropped by the sanitizer. Touching /Root
        //    guarantees the catalog travels into the incremental delta.
        if (editor.Document.Trailer["Root"] is PdfReference rootRef)
        {
            editor.Touch(rootRef.Id);
        }

        var output = editor.Save();

        // 6. Re-check the produced bytes and return the honest report.
        var complianceAfter = PdfACompliance.Check(output, part, conformance);
        // Success is true even when the re-check fails. Callers must read the compliance flag and
        // the issues separately.
        return new(output, true, null, fixups, complianceAfter.Issues, complianceAfter.IsCompliant);
    }

    // -- internals ------------------------------------------------------------

    private static PdfDictionary CleanStreamDict(PdfDictionary dict, bool dropFilter)
    {
        // A new dictionary is built, and the source dictionary is left unchanged.
        var cleaned = new PdfDictionary();
        foreach (var (key, value) in dict.Entries)
        {
            // /Interpolate is dropped in every case. /Length goes with the filter keys only when
            // dropFilter is set.
            if (key == "Interpolate" || (dropFilter && key is "Filter" or "DecodeParms" or "DP" or "Length"))
            {
                // Drop /Filter/DecodeParms references (a LZW/CCITT-specific
                // parameters dictionary has no Flate equivalent) so the
                // re-encode stays self-consistent.
                continue;
            }

            cleaned[key] = value;
        }

        return cleaned;
    }

    private static IEnumerable<string> FilterNames(ObjectResolver resolver, PdfDictionary dict)
    {
        // A missing /Filter, or one that is neither a name nor an array, yields no names.
        var raw = resolver.Resolve(dict.TryGetValue("Filter", out var filter) ? filter : null);
        if (raw is PdfName name)
        {
            yield return name.Value;
            yield break;
        }

        if (raw is PdfArray array)
        {
            foreach (var item in array)
            {
                // Array entries that do not resolve to names are skipped without being reported.
                if (resolver.Resolve(item) is PdfName n)
                {
                    yield return n.Value;
                }
            }
        }
    }

    private static void AddIfMeaningful(PdfDictionary dict, string key, string? value)
    {
        // Null, empty or whitespace-only values leave the key absent instead of writing an empty
        // string.
        if (!string.IsNullOrWhiteSpace(value))
        {
            dict[key] = new PdfString(PdfText.EncodeString(value));
        }
    }
}
