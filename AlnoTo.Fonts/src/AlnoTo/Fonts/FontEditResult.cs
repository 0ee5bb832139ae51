namespace AlnoTo.Fonts;

/// <summary>
/// Result payload that contains edited font bytes and an edit report.
/// </summary>
/// <param name="Font">Returned edited font bytes.</param>
/// <param name="Report">Returned edit report.</param>
public sealed record FontEditResult(byte[] Font, string Report);
