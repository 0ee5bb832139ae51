namespace AlnoTo.Fonts;

/// <summary>
/// The result of attempting to apply a variable coordinate set to CFF2.
/// </summary>
/// <param name="Font">
/// The CFF2 table bytes.
/// </param>
/// <param name="Notes">
/// Diagnostics recorded while writing.
/// </param>
public sealed record Cff2WriteResult(byte[] Font, IReadOnlyList<string> Notes);
