using System;
using System.Collections.Generic;
using AlnoTo.Pdf.Content;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Snapshot of the document properties consumed by
/// <see cref="PdfXConformance.AuditCore"/> to flag PDF/X profile blockers.
/// <see cref="PdfXAudit.For(PdfDocument)"/> populates every field on the
/// author's behalf; this record exists so the rule ladder can be exercised
/// from unit tests without round-tripping through a real document.
/// </summary>
/// <param name="Version">Targeted PDF/X subprofile (typically from <see cref="PdfXVersion.Parse"/> of <see cref="PdfXProofConfiguration.Version"/>).</param>
/// <param name="IsEncrypted">Whether the document holds an encryption context. Encrypted files inside a PDF/X delivery contradict the contract's printer-facing premise.</param>
/// <param name="OutputIntent">The document's <c>/OutputIntents</c> ICC colour target, or <see langword="null"/> if the host did not declare one. PDF/X-1a / X-3 / X-4 require this to be set.</param>
/// <param name="NotEmbeddedFonts">Base-14 font BaseFonts in use that do not ship an embedded <c>/FontFile</c>. PDF/X-1a requires every referenced font to be embedded, so any entries here are blockers.</param>
/// <param name="Title">Document title used to derive the embedded-XMP dc:title value.</param>
/// <param name="HasRawXmpOverride">Whether a raw XMP metadata packet has been pinned via <c>PdfDocument.SetXmpMetadata</c>. Suppresses the auto-XMP-generation warning.</param>
/// <param name="PlacedForeignPageCount">Number of pages placed via <c>IPdfPageComposer.PlacePage</c>; PDF/X-4 admits these but X-1a / X-3 do not.</param>
/// <param name="EmbeddedFileCount">Number of file specifications in the catalog's <c>/Names /EmbeddedFiles</c> subtree.</param>
/// <param name="ImageColorSpaces">Image XObject resource name → photometric colour space, from a forward scan of the page-tree content streams. Drives the PDF/X-1 / X-1a RGB / CMYK matrix.</param>
/// <param name="LinkCount">Number of <c>/Subtype /Link</c> annotation dictionaries on the page tree. PDF/X-1 forbids links because a print shop cannot route an interactive navigation target.</param>
/// <param name="HasOpenActionAsAction">Whether the catalog <c>/OpenAction</c> uses an action dictionary rather than a bare destination array. PDF/X-1 forbids these because every dispatch point is interactive at print time.</param>
/// <param name="FormFieldCount">Number of AcroForm field dictionaries in <c>/AcroForm /Fields</c> (no descent into <c>/Kids</c>). Any non-zero count is a PDF/X profile blocker.</param>
/// <param name="TransparencyBlendComponents">Component count of the transparency blend colour space, or <see langword="null"/> when no blend space was declared. Destructure as <c>TransparencyBlendComponents: var b</c>.</param>
/// <param name="DeviceColorSpaces"><see cref="DeviceColorSpaces"/> flags from the scan of the device colour spaces used by the content streams. Destructure as <c>DeviceColorSpaces: var devices</c>.</param>
/// <param name="UsesTransparency">Whether the forward scan reached a transparency-adjacent operator in the page tree. Destructure as <c>UsesTransparency: var enabled</c>.</param>
/// <param name="LayerCount">Number of distinct Optional Content Groups in the document. Destructure as <c>LayerCount: var layerCount</c>.</param>
/// <param name="ReferenceXObjectCount">Number of reference XObjects in the document. Destructure as <c>ReferenceXObjectCount: var references</c>.</param>
public sealed record PdfXConformanceInput(
    PdfXVersion Version,
    bool IsEncrypted,
    OutputIntent? OutputIntent,
    IReadOnlyList<string> NotEmbeddedFonts,
    string Title,
    bool HasRawXmpOverride,
    int PlacedForeignPageCount,
    int EmbeddedFileCount,
    IReadOnlyDictionary<string, PreflightImageColorSpace> ImageColorSpaces,
    int LinkCount,
    bool HasOpenActionAsAction,
    int FormFieldCount,
    int? TransparencyBlendComponents,
    DeviceColorSpaces DeviceColorSpaces,
    bool UsesTransparency,
    int LayerCount,
    int ReferenceXObjectCount = 0);
