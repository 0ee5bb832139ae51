namespace AlnoTo.Layout;

/// <summary>Ergebnis eines Layout-Durchlaufs über eine Folge von <see cref="StyledRun"/>s.</summary>
/// <param name="Pieces">Platzierte Stücke.</param>
/// <param name="RemainingRuns">Alles, was nicht mehr gesetzt wurde.</param>
/// <param name="ConsumedHeight">Tatsächlich belegte Höhe.</param>
/// <param name="LineCount">Anzahl gesetzter Zeilen.</param>
public sealed record RunLayoutResult(
	IReadOnlyList<PositionedRun> Pieces,
	IReadOnlyList<StyledRun> RemainingRuns,
	double ConsumedHeight,
	int LineCount);
