namespace AlnoTo.Layout;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

#pragma warning disable CA1708 // Der Bezeichner unterscheidet sich nur hinsichtlich der Groß- /Kleinschreibung von einem anderen.
#pragma warning disable CA1720 // Der Bezeichnername enthält einen Typnamen.
#pragma warning disable CA2231 // Überschreibt den Op_Equality-Operator und verwendet nicht ValueType.Equals
#pragma warning disable CA2225 // Der Operator ist für den CLS-Vertrag möglicherweise nicht erforderlich.
#pragma warning disable CA2225 // Der Operator ist für den CLS-Vertrag möglicherweise nicht erforderlich.

/// <summary>
/// Darstellung eines linearen Farbverlaufs in Anzeige-Bezugsrahmen.
/// </summary>
public sealed record AnzeigeAchsenVerlauf(double X0, double Y0, double X1, double Y1, IReadOnlyList<AnzeigeHalt> Halte, bool ErweiterungAnfang, bool ErweiterungEnde) : AnzeigeVerlauf(Halte, ErweiterungAnfang, ErweiterungEnde);
