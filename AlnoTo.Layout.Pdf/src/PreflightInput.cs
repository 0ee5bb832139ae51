using System.Collections.Generic;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Pages;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Input for a preflight check.
/// </summary>
/// <param name="Pages">
/// Pages to check.
/// </param>
/// <param name="ImageColorSpaces">
/// Color space for each image resource name.
/// </param>
/// <param name="NotEmbeddedFonts">
/// Font names referenced by page content that are not embedded.
/// </param>
/// <param name="MinimumImageDpi">
/// Minimum image resolution in pixels per inch.
/// </param>
/// <param name="MaximumImageDpi">
/// Maximum image resolution in pixels per inch.
/// </param>
/// <param name="IntendedColorSpace">
/// Color space the document intends to be printed in.
/// </param>
/// <param name="OutputIntent">
/// Declared output intent, if the document has one.
/// </param>
/// <param name="SpotColorants">
/// Spot color (separation) colorant names the document declares.
/// </param>
/// <param name="ToolColorants">
/// Tool colorant names.
/// </param>
/// <param name="NotDownsampled">
/// Images that were not downsampled, as pairs of names.
/// </param>
/// <param name="DeviceColorSpaces">
/// Document device color spaces.
/// </param>
/// <param name="FormFieldsUseNonEmbeddedFont">
/// True when a form field uses a non-embedded font.
/// </param>
public sealed record class PreflightInput(IReadOnlyList<PreflightPage> Pages,
    IReadOnlyDictionary<string, PreflightImageColorSpace> ImageColorSpaces, IReadOnlyList<string> NotEmbeddedFonts,
    double MinimumImageDpi, double MaximumImageDpi, IntendedColorSpace IntendedColorSpace,
    OutputIntent OutputIntent,
    IReadOnlyList<string> SpotColorants, IReadOnlyList<string> ToolColorants,
    IReadOnlyList<(string, string)> NotDownsampled, DeviceColorSpaces DeviceColorSpaces,
    bool FormFieldsUseNonEmbeddedFont = false);
