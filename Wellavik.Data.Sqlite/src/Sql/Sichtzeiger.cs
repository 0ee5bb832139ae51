namespace Wellavik.Data.Sqlite.Sql;

/// <summary>Zeiger über einer in der Anfrage definierten Sicht.</summary>
/// <remarks>
/// Als innere Quelle einer Verknüpfung sammelt er die Sichtzeilen einmal und
/// liefert sie für jede äußere Zeile erneut aus.
/// </remarks>
internal sealed class Sichtzeiger : Quellzeiger
{
	private readonly Abfrage _sicht;
	private readonly bool _innen;
	private readonly Umgebung _umgebung;
	private Wellavik.Data.Sqlite.Schema.Wert[] _zeile;
	private bool _laeuft;
	private System.Collections.Generic.List<Wellavik.Data.Sqlite.Schema.Wert[]> _gesammelt;
	private int _stelle;

	/// <summary>Legt den Zeiger an.</summary>
	public Sichtzeiger(Abfrage sicht, bool innen, Umgebung u)
	{
		this._sicht = sicht;
		this._innen = innen;
		this._umgebung = u;
		this._zeile = [];
	}

	internal override void Oeffne(Kontext k)
	{
		// Die Sicht bekommt einen eigenen Aufrufkontext, der nur durch den Abbruchschalter der äußeren Anweisung
		// mit ihr verbunden ist; die Zuordnung von Parametern und Aggregaten gehört der äußeren Anweisung.
		Kontext kontext = new Kontext
			{
				Abbruch = k.Abbruch,
			};
		// As the inner source of a join, the view is run once and its rows are kept for every
		// later opening; more than 1,000,000 rows fails with code 18 instead of growing without
		// bound.
		if (this._innen)
			{
				if (this._gesammelt == null)
					{
						System.Collections.Generic.List<Wellavik.Data.Sqlite.Schema.Wert[]> gesammelt = new System.Collections.Generic.List<Wellavik.Data.Sqlite.Schema.Wert[]>();
						this._sicht.Starte(kontext, this._umgebung);
						while (this._sicht.Naechste())
							{
								if (gesammelt.Count >= 1000000)
									{
										throw new SqliteException("Die Sicht liefert als innere Quelle einer Verknüpfung zu viele Zeilen (höchstens 1 000 000).", Sqlitecode.Toobig);
									}
								// Each row is cloned so the stored entries do not share the array
								// the view exposes as Zeile.
								gesammelt.Add((Wellavik.Data.Sqlite.Schema.Wert[])this._sicht.Zeile.Clone());
							}
						this._gesammelt = gesammelt;
					}
				// -1 so the first Naechster lands on row 0; the collected rows are replayed, never
				// recomputed.
				this._stelle = -1;
				return;
			}
		this._sicht.Starte(kontext, this._umgebung);
		this._laeuft = true;
	}

	internal override bool Naechster()
	{
		if (this._gesammelt != null)
			{
				return ++this._stelle < this._gesammelt.Count;
			}
		// Once the view is exhausted, _laeuft stays false and the view is not asked again until
		// the next Oeffne.
		if (!this._laeuft || !this._sicht.Naechste())
			{
				this._laeuft = false;
				return false;
			}
		this._zeile = this._sicht.Zeile;
		return true;
	}

	/// <inheritdoc/>
	protected override Wellavik.Data.Sqlite.Schema.Wert Lies(int spalte)
	{
		if (this._gesammelt == null)
			{
				return this._zeile[spalte];
			}
		return this._gesammelt[this._stelle][spalte];
	}
}
