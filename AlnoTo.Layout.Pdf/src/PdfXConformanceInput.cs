/*
 * Bundles the document facts a PDF/X conformance check reads into one immutable positional record;
 * it only holds these values and validates or computes nothing.
 */
using AlnoTo.Pdf.Content;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// ReferenceXObjectCount is the only optional parameter, and it is zero when a caller leaves it
/// out.
/// </summary>
public sealed record PdfXConformanceInput(
	PdfXVersion Version,
	bool IsEncrypted,
	OutputIntent? OutputIntent,
	IReadOnlyList<string> NotEmbeddedFonts,
	string? Title,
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
