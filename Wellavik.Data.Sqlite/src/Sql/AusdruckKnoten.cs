using System;
using Wellavik.Data.Sqlite.BBaum;
using Wellavik.Data.Sqlite.Schema;

namespace Wellavik.Data.Sqlite.Sql;

using Ausdruecke = System.Collections.Generic.IEnumerable<Ausdruck>;

/// <summary>Ein Knoten im Ausdrucksbaum.</summary>
internal abstract class Ausdruck
{
	/// <summary>Die Höhe des Baums an dieser Stelle: Blatt ist 1.</summary>
	internal int Hoehe { get; private set; } = 1;

	/// <summary>Obergrenze der Knotenhöhe gegen Speicherüberlauf.</summary>
	internal const int HoechstHoehe = 1000;

	/// <summary>Anfangsstelle im SQL-Text.</summary>
	internal int Start
	{
		get;
		set;
	}

	/// <summary>Endstelle im SQL-Text.</summary>
	internal int Ende
	{
		get;
		set;
	}
	
	/// <summary>Enthält der Teilbaum einen COLLATE-Knoten?</summary>
	internal bool HatKollation { get;
			private set;
		}

	/// <summary>Die Affinität des Ausdrucks, falls er eine hat.</summary>
	internal virtual Wellavik.Data.Sqlite.Schema.Affinitaetsart? Affinitaet => null;

	/// <summary>Die Kindknoten.</summary>
	internal abstract Ausdruecke Kinder {
		get;
	}

	/// <summary>Wertet den Ausdruck aus.</summary>
	internal abstract Wellavik.Data.Sqlite.Schema.Wert Werte (Kontext k);

	/// <summary>Die Namen auf ihre Erklärung binden.</summary>
	internal virtual Ausdruck Binde(Binder b)
	{
		this.BindeKinder(b);
		return this;
	}

	/// <summary>Bindet die Kindknoten.</summary>
	protected virtual void BindeKinder(Binder b)
	{
	}

	/// <summary>Berechnung der Höhe und der Kollation – nach der Bindung.</summary>
	internal void Berechne()
	{
		// Reads the children's Hoehe and HatKollation, so nodes must be computed bottom-up after
		// binding. More than 1000 levels fails, with the position reported one-based.
		var h = 0;
		Boolean k = this is Kollationsausdruck;
		foreach (Ausdruck kind in this.Kinder) {
			h = Math.Max (h, kind.Hoehe);
			k |= kind.HatKollation;
		}
		this.Hoehe = h + 1;
		this.HatKollation = k;
		if (this.Hoehe > Ausdruck.HoechstHoehe) {
			throw new SqliteException (
			                           $"Der Ausdruck ist zu tief verschachtelt (höchstens {Ausdruck.HoechstHoehe} Ebenen).",
			                           Sqlitecode.Error, null, this.Start + 1);
		}
	}

	/// <summary>Liefert den Namen der Kollation, die der Ausdruck trägt, oder <c>null</c>.</summary>
	internal string? EigeneKollation()
	{
		// Walks down until something decides: COLLATE wins, a column gives its own collation
		// (possibly null), CAST and unary plus pass through, and any other node follows its first
		// child flagged HatKollation.
		Ausdruck a = this;
		while (a != null) {
			switch (a) {
				case Kollationsausdruck k:
					return k.Name;
				case Spaltenausdruck s:
					return s.Kollation; // null, wenn keine gesetzt ist
				case Castausdruck c:
					a						   = c.Innen;
					break;
				case Unaerausdruck u when u.Art == Unaerart.Plus:// + lässt die Kollation durch
					a						   = u.Innen;
					break;
				default: {
					if (!a.HatKollation) {
						return null;
					}
					var b = null as Ausdruck;
					// Sonst gilt die Kollation des ersten Kindes, das eine trägt.
					foreach (Ausdruck kind in a.Kinder) {
						if (kind.HatKollation) {
							b = kind;
							break;
						}
					}
					a = b;
					break;
				}
			}
		}
		return null;
	}

	/// <summary>Die Kollation eines Vergleichs.</summary>
	internal static Kollation Vergleichskollation(Ausdruck links, Ausdruck? rechts, int stelle) {
		// An explicit COLLATE on the left beats the right, and then the right's. Otherwise the
		// left's implicit collation comes first, then the right's, then Binary. In a COLLATE
		// NOCASE = b, NOCASE wins even if b is an RTRIM column.
		String? name = null;
		if (links.HatKollation) {
			name = links.EigeneKollation();
		} else if (rechts != null && rechts.HatKollation) {
			name = rechts.EigeneKollation();
		}
		if (name == null) {
			name = links.EigeneKollation()
			?? rechts?.EigeneKollation();
		}
		return name != null ? Vergleich.Kollation (name, stelle) : Kollation.Binary;
	}

	/// <summary>Der Wert als boolescher Wert – <c>null</c> bei Null.</summary>
	internal static Boolean? Wahrheit(in Wellavik.Data.Sqlite.Schema.Wert w) {
		// Text and blobs are true only when RealAusText gives a nonzero value.
		return w.Klasse switch {
			Speicherklasse.Null    => null,
			Speicherklasse.Ganzzahl => w.AlsGanzzahl != 0,
			Speicherklasse.Real    => w.AlsReal != 0.0,
			_                           => Umwandlung.RealAusText (w.Bytes) != 0.0,
		};
	}

	/// <summary>Einen booleschen Wert als SQL-Merkmal.</summary>
	internal static Wellavik.Data.Sqlite.Schema.Wert AlsWert(Boolean? b) =>
		b.HasValue ? Wert.Merkmal(b.Value) : Wert.Null;
}

/// <summary>Ein konstanter Wert.</summary>
internal sealed class Literal : Ausdruck
{
	/// <summary>Der Wert.</summary>
	internal Wellavik.Data.Sqlite.Schema.Wert Wert { get; }

	/// <param name="wert">Der Wert.</param>
	public Literal (Wellavik.Data.Sqlite.Schema.Wert wert)
	{ Wert = wert; }

	/// <summary>Der Betrag von -2⁶³ hinter einem Minus.</summary>
	internal bool IstGrenzwert
	{
		get;
		init;
	}

	internal override Ausdruecke Kinder => System.Array.Empty<Ausdruck>();
	internal override Wellavik.Data.Sqlite.Schema.Wert Werte(Kontext k) => this.Wert;
}

/// <summary>Ein Platzhalter mit Bindungsargument.</summary>
internal sealed class Parameterausdruck : Ausdruck
{
	/// <summary>Die Stelle des Parameters in der Anweisung.</summary>
	internal int Nummer
	{
		get;
	}

	/// <summary>Der Name des Parameters.</summary>
	internal string Name
	{
		get;
	}

	/// <summary>Legt den Ausdruck an.</summary>
	public Parameterausdruck (int nummer, string name)
	{
		Nummer = nummer;
		Name = name;
	}

	internal override Ausdruecke Kinder => System.Array.Empty<Ausdruck>();

	/// <summary>
	/// A parameter past the bound values reads as NULL rather than failing.
	/// </summary>
	internal override Wellavik.Data.Sqlite.Schema.Wert Werte(Kontext k) =>
		this.Nummer < k.Parameter.Length
			? k.Parameter [this.Nummer]
			: Wert.Null;
}

/// <summary>Ein von Hand geschriebener Name.</summary>
internal sealed class Namensausdruck : Ausdruck
{
	/// <summary>Der Schemaname.</summary>
	internal string? Schema
	{
		get;
	}

	/// <summary>Die Tabelle.</summary>
	internal string? Tabelle
	{
		get;
	}

	/// <summary>Der Spaltenname.</summary>
	internal string Name
	{
		get;
	}

	/// <summary>Stand der Name in doppelten Anführungszeichen?</summary>
	internal bool DoppeltAngefuehrt
	{
		get;
	}

	/// <summary>Der volle Name für Fehlermeldungen.</summary>
	internal string Voll =>
		(this.Schema != null ? this.Schema + "." : string.Empty) +
		(this.Tabelle != null ? this.Tabelle + "." : string.Empty) + this.Name;

	/// <summary>Legt den Ausdruck an.</summary>
	public Namensausdruck (string? schema, string? tabelle, string name, bool doppeltAngefuehrt)
	{
		this.Schema = schema;
		this.Tabelle = tabelle;
		this.Name = name;
		DoppeltAngefuehrt = doppeltAngefuehrt;
	}

	internal override Ausdruecke Kinder => System.Array.Empty<Ausdruck>();

	internal override Ausdruck Binde(Binder b) => b.LoeseName(this);

	/// <summary>
	/// Binding must replace this node before any evaluation.
	/// </summary>
	internal override Wellavik.Data.Sqlite.Schema.Wert Werte(Kontext k) =>
		throw new System.InvalidOperationException("Ungebundener Name.");
}

/// <summary>
/// Ein einstelliger Ausdruck.
/// </summary>
internal sealed class Unaerausdruck : Ausdruck
{
	/// <summary>Die Art des Operators.</summary>
	internal Unaerart Art {
		get;
	}

	/// <summary>Der Ausdruck dazu.</summary>
	internal Ausdruck Innen {
		get;
		private set;
	}

	/// <summary>
	/// Erstellt eine neue Instanz eines <see cref="Unaerausdruck"/>.
	/// </summary>
	/// <param name="art">Die Art des Ausdrucks.</param>
	/// <param name="innen">Der innere Ausdruck.</param>
	public Unaerausdruck (Unaerart art, Ausdruck innen)
	{
		Art = art;
		Innen = innen;
	}

	internal override Ausdruecke Kinder => new[] { this.Innen };
	protected override void BindeKinder(Binder b) => this.Innen = this.Innen.Binde(b);

	internal override Wellavik.Data.Sqlite.Schema.Wert Werte(Kontext k) {
		// The magnitude 2^63 does not fit a long, so a minus applied to it yields long.MinValue
		// directly without evaluating the literal.
		if (this.Art == Unaerart.Minus && this.Innen is Literal en && en.IstGrenzwert) {
			return Wellavik.Data.Sqlite.Schema.Wert.Ganzzahl(long.MinValue);
		}
		var w = this.Innen.Werte(k);
		switch (this.Art) {
			case Unaerart.Plus: return w;
			case Unaerart.Nicht: {
				Boolean? b = Ausdruck.Wahrheit(in w);
				// Three-valued: NOT NULL stays NULL.
				return b.HasValue ? Wert.Merkmal(!b.Value) : Wert.Null;
			}
			case Unaerart.BitNicht:
				// NULL passes through unchanged.
				return w.IstNull ? w : Wert.Ganzzahl(~Umwandlung.AlsGanzzahl(w));
			default: {
				// A negated numeric literal is folded directly; long.MinValue has no positive
				// long, so its negation becomes the real 2^63.
				if (this.Innen is Literal lit &&
				    lit.Wert.Klasse is Speicherklasse.Ganzzahl or Speicherklasse.Real) {
					return w.Klasse != Speicherklasse.Ganzzahl
						? Wert.Real(-w.AlsReal)
						: (w.AlsGanzzahl != long.MinValue
							? Wert.Ganzzahl(-w.AlsGanzzahl)
							: Wert.Real(9.2233720368547758E+18));
				}
				// Every other operand is computed as 0 - w, so it follows the subtraction's
				// conversion and overflow rules.
				return Wellavik.Data.Sqlite.Sql.Binaerausdruck.Rechne(
				                                                    Binaerart.Minus, Wert.Ganzzahl(0), w);
			}
		}
	}
}
