namespace AlnoTo.Layout;

/// <summary>Textstück eines Laufs für die Anmerkungsanker des rundlaufgetreuen Exports.</summary>
/// <param name="Run">Der Lauf, zu dem das Stück gehört; leer bei einem Stück, das nur die Ankermarkierung trägt.</param>
/// <param name="Text">Textabschnitt des Laufs.</param>
/// <param name="MarkIndex">Lage des Ankers in der Ankerliste oder -1.</param>
public readonly record struct FlowTextPiece(FlowContentRun? Run, string Text, int MarkIndex);

/// <summary>Bericht über die Fußnoten.</summary>
/// <param name="Count">Anzahl der Fußnoten.</param>
public sealed record FootnoteReport(int Count);

/// <summary>Aufgelöster Querverweis.</summary>
/// <param name="Name">Name des Verweisziels.</param>
/// <param name="PageNumber">Seitenzahl oder leer.</param>
public sealed record ResolvedCrossReference(string Name, int? PageNumber);
