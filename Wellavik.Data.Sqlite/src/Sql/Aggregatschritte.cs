using Wellavik.Data.Sqlite.Schema;

namespace Wellavik.Data.Sqlite.Sql;

internal sealed partial class Zaehlung
{
	/// <summary><c>count(*)</c> zählt jede Zeile, <c>count(x)</c> nur die, in denen x nicht NULL ist.</summary>
	internal override void Schritt(System.ReadOnlySpan<Wert> a)
	{
		if (a.Length == 0 || !a[0].IstNull)
			{
				this._anzahl++;
			}
	}
}

internal sealed partial class Verkettung
{
	/// <summary>
	/// Hängt den Textwert an; vor jedem außer dem ersten steht der Trenner (Vorgabe ein Komma).
	/// NULL-Werte werden übergangen, ein NULL-Trenner fügt nichts ein.
	/// </summary>
	internal override void Schritt(System.ReadOnlySpan<Wert> a)
	{
		Wert wert = a[0];
		if (wert.IstNull)
			{
				return;
			}
		if (this._text == null)
			{
				this._text = new System.Collections.Generic.List<byte>();
			}
		else if (a.Length < 2)
			{
				this._text.Add((byte)',');
			}
		else if (!a[1].IstNull)
			{
				this._text.AddRange(Umwandlung.TextBytes(in a[1]));
			}
		this._text.AddRange(Umwandlung.TextBytes(in wert));
	}
}

internal sealed partial class Verschiedene
{
	/// <summary>Gibt den Wert nur beim ersten Vorkommen (nach der Kollation) an das innere Aggregat weiter.</summary>
	internal override void Schritt(System.ReadOnlySpan<Wert> a)
	{
		if (this._gesehen.Add(Schluessel.Aus(in a[0], Kollation)))
			{
				this._innen.Schritt(a);
			}
	}
}
