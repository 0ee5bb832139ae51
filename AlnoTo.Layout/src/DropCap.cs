namespace AlnoTo.Layout;

/// <summary>
/// Angaben zum Initialbuchstaben: über wie viele Zeilen er reicht und wie
/// viele Anfangszeichen er umfasst.
/// </summary>
public readonly record struct DropCap(int LineCount, int CharacterCount = 1);
