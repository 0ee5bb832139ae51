using AlnoTo.Fonts;

namespace AlnoTo.Layout;

/// <summary>Ein einzeln platziertes Stück Text – z.&#160;B. eine Silbe bei der Blocksatz-Verteilung
/// oder ein einzelnes Feld- oder Variablen-Ergebnis auf seiner Zeile.</summary>
/// <param name="Text">Darzustellende Zeichen (Unicode).</param>
/// <param name="X">X-Position der linken Kante.</param>
/// <param name="Baseline">Y-Position der Basislinie.</param>
/// <param name="Style">Einheitlicher Stil dieses Stücks.</param>
/// <param name="Inline">Optionales eingebettetes Inline-Element.</param>
/// <param name="RunIndex">Index des <see cref="StyledRun"/>, zu dem dieses Stück gehört
/// (<c>-1</c> = unbekannt/nicht gesetzt).</param>
public readonly record struct PositionedRun(
	string Text,
	double X,
	double Baseline,
	TextStyle Style,
	IInlineBox? Inline = null,
	int RunIndex = -1);
