namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// A rectangular merge spanning cells from rows <c>Row1</c>..<c>Row2</c>
/// and columns <c>Col1</c>..<c>Col2</c>.
/// </summary>
public sealed record KdocMerge(int Row1, int Col1, int Row2, int Col2) {
}
