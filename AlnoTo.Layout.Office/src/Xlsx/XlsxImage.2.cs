using System;

namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>One picture to be embedded on a worksheet, anchored at (<paramref name="AnchorRow"/>,
/// <paramref name="AnchorColumn"/>). <see cref="Bytes"/> holds the encoded image data.</summary>
public sealed record XlsxImage(
    ReadOnlyMemory<byte> Bytes,
    int AnchorRow,
    int AnchorColumn);
