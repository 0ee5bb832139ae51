namespace AlnoTo.Layout;

/// <summary>
/// Bedingung fuer einen bedingten Textabschnitt.
/// </summary>
public sealed record TextCondition(string Name, bool Visible = true);
