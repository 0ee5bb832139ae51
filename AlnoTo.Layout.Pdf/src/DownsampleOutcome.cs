namespace AlnoTo.Layout.Pdf;

using System;

using AlnoTo.Imaging;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;

/// <summary>
/// Per-image outcome of a downsample pass.
/// </summary>
/// <param name="ResourceName">Resource key the pass targeted.</param>
/// <param name="Reason">Diagnostic code; <see langword="null"/> when the
/// image was actually downsampled.</param>
/// <param name="NewBytes">Replacement bytes when the pass succeeded;
/// <see langword="null"/> otherwise.</param>
/// <param name="NewWidth">Replacement pixel width when the pass
/// succeeded; <c>0</c> otherwise.</param>
/// <param name="NewHeight">Replacement pixel height when the pass
/// succeeded; <c>0</c> otherwise.</param>
/// <param name="NewImage">Replacement <see cref="IRasterImage"/> when the
/// pass succeeded; <see langword="null"/> otherwise.</param>
public readonly record struct DownsampleOutcome(
    String ResourceName,
    String? Reason,
    Byte[]? NewBytes,
    Int32 NewWidth,
    Int32 NewHeight,
    IRasterImage? NewImage = null);
