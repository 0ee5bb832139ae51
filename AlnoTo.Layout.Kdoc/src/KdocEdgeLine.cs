namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// Sparse per-edge line override. <c>Index</c> identifies the
/// affected row (for a bottom line) or column (for a right line).
/// </summary>
public sealed record KdocEdgeLine(int Index, KdocLine Line) : IEquatable<KdocEdgeLine> {
}
