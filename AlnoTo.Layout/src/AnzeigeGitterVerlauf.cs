namespace AlnoTo.Layout;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Grafik;

#pragma warning disable CA1708 // Der Bezeichner unterscheidet sich nur hinsichtlich der Groß- /Kleinschreibung von einem anderen.
#pragma warning disable CA1720 // Der Bezeichnername enthält einen Typnamen.
#pragma warning disable CA2231 // Überschreibt den Op_Equality-Operator und verwendet nicht ValueType.Equals
#pragma warning disable CA2225 // Der Operator ist für den CLS-Vertrag möglicherweise nicht erforderlich.
#pragma warning disable CA2225 // Der Operator ist für den CLS-Vertrag möglicherweise nicht erforderlich.

/// <summary>
/// Darstellung eines Gittervereinigungsverlaufs in Anzeige-Bezugsrahmen.
/// </summary>
public sealed record AnzeigeGitterVerlauf(IReadOnlyList<GitterDreieck> Dreiecke) : AnzeigeVerlauf([], false, false);
