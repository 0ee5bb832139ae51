using System.Collections.Generic;
using AlnoTo.Pdf.Pages;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Page data for a preflight check — its trim, its placed images, and its placed pages.
/// </summary>
/// <param name="PageIndex">
/// Zero-based page index.
/// </param>
/// <param name="HasBleed">
/// True when the page declares a bleed.
/// </param>
/// <param name="TrimLeft">
/// Trim edge, left (PDF user space units).
/// </param>
/// <param name="TrimBottom">
/// Trim edge, bottom (PDF user space units).
/// </param>
/// <param name="TrimRight">
/// Trim edge, right (PDF user space units).
/// </param>
/// <param name="TrimTop">
/// Trim edge, top (PDF user space units).
/// </param>
/// <param name="Images">
/// Placed images.
/// </param>
/// <param name="VisibleImageAreas">
/// Visible image areas, page user space.
/// </param>
/// <param name="FilledAreas">
/// Filled areas, page user space.
/// </param>
/// <param name="PlacedPages">
/// Placed pages.
/// </param>
/// <param name="Canvas">
/// Canvas placement on the page.
/// </param>
public sealed record class PreflightPage(int PageIndex,
    bool HasBleed, double TrimLeft, double TrimBottom, double TrimRight, double TrimTop,
    IReadOnlyList<PlacedImage> Images,
    IReadOnlyList<PreflightArea> VisibleImageAreas, IReadOnlyList<PreflightArea> FilledAreas,
    IReadOnlyList<PlacedPage> PlacedPages, PageCanvas Canvas);
