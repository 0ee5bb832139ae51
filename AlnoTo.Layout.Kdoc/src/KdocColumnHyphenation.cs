namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// Hyphenation override for one table column. Any property left
/// null falls back to the table's settings.
/// </summary>
public sealed record KdocColumnHyphenation(int Column, bool? Enabled, string? Language) : IEquatable<KdocColumnHyphenation> {
}
