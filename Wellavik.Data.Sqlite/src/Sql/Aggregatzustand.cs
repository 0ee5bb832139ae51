using Wellavik.Data.Sqlite.BBaum;
using Wellavik.Data.Sqlite.Schema;

namespace Wellavik.Data.Sqlite.Sql;

/// <summary>
/// Zustand eines Aggregats: hier wird Wert für Wert aufsummiert, gezählt oder verglichen.
/// </summary>
/// <remarks>
/// Numerische Aggregate folgen der numerischen Affinität: Textwerte werden zuerst umgewandelt.
/// Ganzzahlen werden so lange exakt zusammengezählt, wie das Ergebnis in eine 64-Bit-Ganzzahl (C# long)
/// hinein passt; sonst wird mit Real-Zahlen (C# double) zusammengezählt.
/// </remarks>
internal abstract class Aggregatzustand
{
	/// <summary>Die Kollation, nach der ein Vergleich unter den Aggregatwerten geht.</summary>
	internal Kollation Kollation {
		get;
		set;
	}

	/// <summary>Nimmt eine Zeile in das Aggregat auf.</summary>
	internal abstract void Schritt(System.ReadOnlySpan<Wert> a);

	/// <summary>Liefert das Ergebnis.</summary>
	internal abstract Wert Ende();
}

/// <summary>Zählt die Zeilen.</summary>
internal sealed partial class Zaehlung : Aggregatzustand
{
	private long _anzahl;

	internal override Wert Ende()
	{
		return Wert.Ganzzahl(this._anzahl);
	}
}

/// <summary>Summe, Summe ohne Null und Durchschnitt.</summary>
internal sealed class Summe : Aggregatzustand
{
	private readonly Summenart _art;
	private long _ganz;
	private bool _genaeht;
	private bool _ueberlauf;
	private long _anzahl;
	private double _summe;
	private double _fehler;

	/// <summary>Legt den Zustand an.</summary>
	public Summe(Summenart art)
	{
		this._art = art;
	}

	/// <summary>
	/// NULL is skipped and not counted, so _anzahl is the number of non-null values used for the
	/// average and for the empty-sum NULL.
	/// </summary>
	internal override void Schritt(System.ReadOnlySpan<Wert> a)
	{
		Wert wert = a[0];
		if (wert.IstNull)
			{
				return;
			}
		// Ein Textwert wird zunächst in einen sachgerechten Numerischen Wert überführt.
		Wert numerisch = ((wert.Klasse == Speicherklasse.Text) ? Umwandlung.NumerischeAffinitaet(in wert) : wert);
		this._anzahl++;
		// While every value is an integer, the sum stays exact in _ganz; the first real or the
		// first overflow switches for good to compensated double summation.
		if (!this._genaeht)
			{
				if (numerisch.Klasse != Speicherklasse.Ganzzahl)
					{
						// The integer sum so far is carried into the double accumulator before the
						// current value is added.
						this.InitGanz(this._ganz);
						this._genaeht = true;
						this.Schritt(Umwandlung.AlsReal(in numerisch));
						return;
					}
				long ganz = this._ganz;
				long summand = numerisch.AlsGanzzahl;
				long neu = ganz + summand;
				// Signed overflow happens only when both operands share a sign and the result's
				// sign differs: long.MaxValue + 1 wraps to long.MinValue.
				if (((ganz ^ neu) & (summand ^ neu)) < 0L)
					{
						// _ganz keeps the sum before the overflow; SUM then fails in Ende, while
						// TOTAL and AVG go on in double.
						this._ueberlauf = true;
						this.InitGanz(this._ganz);
						this._genaeht = true;
						this.SchrittGanz(summand);
						return;
					}
				this._ganz = neu;
			}
		else if (numerisch.Klasse == Speicherklasse.Ganzzahl)
			{
				this.SchrittGanz(numerisch.AlsGanzzahl);
			}
		else
			{
				this.Schritt(Umwandlung.AlsReal(in numerisch));
			}
	}

	internal override Wert Ende()
	{
		// SUM gives NULL on no values, an integer if it never left integers, an error after
		// integer overflow, else a real; TOTAL is always real (0.0 when empty); AVG divides by the
		// count of non-null values.
		return this._art switch
			{
				Summenart.Sum when this._anzahl == 0L => Wert.Null,
				Summenart.Sum when !this._genaeht => Wert.Ganzzahl(this._ganz),
				Summenart.Sum when this._ueberlauf => throw new SqliteException("Ganzzahlüberlauf.", Sqlitecode.Error),
				Summenart.Sum => Wert.Real(this.Ergebnis()),
				Summenart.Total => Wert.Real(this._anzahl == 0L ? 0.0 : (this._genaeht ? this.Ergebnis() : this._ganz)),
				_ => this._anzahl == 0L ? Wert.Null : Wert.Real((this._genaeht ? this.Ergebnis() : this._ganz) / (double)this._anzahl),
			};
	}

	private double Ergebnis()
	{
		// A correction so large that 1.5 times it is not finite is dropped, and the raw sum is
		// returned.
		if (!double.IsFinite(this._fehler * 1.5))
			{
				return this._summe;
			}
		return this._summe + this._fehler;
	}

	/// <summary>
	/// Neumaier step: what rounding loses from the smaller operand goes into _fehler. 1e16 + 1.0
	/// rounds to 1e16, and _fehler gains 1.
	/// </summary>
	private void Schritt(double r)
	{
		double summe = this._summe;
		double neu = summe + r;
		if (System.Math.Abs(summe) > System.Math.Abs(r))
			{
				this._fehler += summe - neu + r;
			}
		else
			{
				this._fehler += r - neu + summe;
			}
		this._summe = neu;
	}

	private void SchrittGanz(long v)
	{
		// Größere ganze Zahlen werden für die Fehlerrechnung in zwei Real-Zahlen zerlegt.
		if (v > -4503599627370496L && v < 4503599627370496L)
			{
				this.Schritt(v);
				return;
			}
		long rest = v % 16384;
		this.Schritt(v - rest);
		this.Schritt(rest);
	}

	/// <summary>
	/// Same split as SchrittGanz, with the low part starting the correction term.
	/// </summary>
	private void InitGanz(long v)
	{
		if (v > -4503599627370496L && v < 4503599627370496L)
			{
				this._summe = v;
				this._fehler = 0.0;
				return;
			}
		long rest = v % 16384;
		this._summe = v - rest;
		this._fehler = rest;
	}
}

/// <summary>Das größte und das kleinste Aggregat.</summary>
internal sealed class Extrem : Aggregatzustand
{
	private readonly bool _max;
	private Wert _bester;
	private bool _gesetzt;

	/// <summary>Hat der letzte Schritt einen neuen Extremwert gesetzt?</summary>
	internal bool Neu {
		get;
		private set;
	}

	/// <summary>Legt den Zustand an; bei <paramref name="groesste"/> wird das Maximum gesucht, sonst das Minimum.</summary>
	public Extrem(bool groesste)
	{
		this._max = groesste;
	}

	internal override void Schritt(System.ReadOnlySpan<Wert> a)
	{
		// Reset on every row so Neu describes only the latest step.
		this.Neu = false;
		Wert wert = a[0];
		if (wert.IstNull)
			{
				return;
			}
		if (!this._gesetzt)
			{
				this._bester = wert;
				this._gesetzt = true;
				this.Neu = true;
				return;
			}
		// Ties keep the earlier value; the order follows Kollation.
		int vergleich = Vergleich.Vergleiche(in wert, in this._bester, Kollation);
		if ((this._max && vergleich > 0) || (!this._max && vergleich < 0))
			{
				this._bester = wert;
				this.Neu = true;
			}
	}

	internal override Wert Ende()
	{
		// No non-null value was seen, so the result is NULL.
		if (!this._gesetzt)
			{
				return Wert.Null;
			}
		return this._bester;
	}
}

/// <summary><c>group_concat</c>.</summary>
internal sealed partial class Verkettung : Aggregatzustand
{
	private System.Collections.Generic.List<byte> _text;

	internal override Wert Ende()
	{
		// A null _text means nothing was appended, which gives NULL rather than an empty text.
		if (this._text != null)
			{
				return Wert.TextUtf8(this._text.ToArray());
			}
		return Wert.Null;
	}
}

/// <summary><c>DISTINCT</c>-Hülle um ein anderes Aggregat.</summary>
internal sealed partial class Verschiedene : Aggregatzustand
{
	private readonly Aggregatzustand _innen;
	private readonly System.Collections.Generic.HashSet<Schluessel> _gesehen;

	/// <summary>Legt den Zustand an.</summary>
	public Verschiedene(Aggregatzustand innen)
	{
		this._innen = innen;
		// Duplicates are found through Schluessel, so values that differ only under the collation
		// count once.
		this._gesehen = new System.Collections.Generic.HashSet<Schluessel>();
	}

	internal Aggregatzustand Innen {
		get {
			return this._innen;
		}
	}

	internal override Wert Ende()
	{
		return this._innen.Ende();
	}
}

/// <summary>Ein Schlüssel für Wertemengen: unterscheidet Werte nach Speicherklasse und Kollation.</summary>
internal readonly struct Schluessel : System.IEquatable<Schluessel>
{
	private readonly byte _art;

	private readonly long _ganz;

	private readonly double _real;

	private readonly byte[] _bytes;

	private readonly int _laenge;

	private Schluessel(byte art, long ganz, double real, byte[] bytes, int laenge)
	{
		this._art = art;
		this._ganz = ganz;
		this._real = real;
		this._bytes = bytes;
		this._laenge = laenge;
	}

	/// <summary>Bildet den Schlüssel zu einem Wert.</summary>
	internal static Schluessel Aus(in Wert w, Kollation kollation)
	{
		// An integral real inside [-2^63, 2^63) gets the integer key, so 3 and 3.0 are one value.
		// The upper bound is exclusive to keep the cast from overflowing, and NaN fails the floor
		// test. Every NULL shares the default key.
		return w.Klasse switch
			{
				Speicherklasse.Null => default(Schluessel),
				Speicherklasse.Ganzzahl => new Schluessel(1, w.AlsGanzzahl, 0.0, null, 0),
				Speicherklasse.Real => w.AlsReal is var real && real == System.Math.Floor(real) && real >= -9.2233720368547758E+18 && real < 9.2233720368547758E+18
					? new Schluessel(1, (long)real, 0.0, null, 0)
					: new Schluessel(2, 0L, real, null, 0),
				Speicherklasse.Blob => new Schluessel(4, 0L, 0.0, w.AlsBlob, 0),
				_ => kollation switch
				{
					Kollation.Nocase => Nocase(w.AlsUtf8),
					Kollation.Rtrim => Rtrim(w.AlsUtf8),
					_ => new Schluessel(3, 0L, 0.0, w.AlsUtf8, -1),
				},
			};

		// NOCASE: gefaltet wird bis einschließlich des ersten Nullbytes; die volle Länge gehört zum Schlüssel.
		static Schluessel Nocase(byte[] bytes)
		{
			// Only bytes up to and including the first zero byte are folded and kept, and the full
			// length is stored beside them. "Ab\0x" and "aB\0y" both become [a,b,0] with length 4,
			// so they are equal.
			int nullbyte = System.Array.IndexOf<byte>(bytes, 0);
			int laenge = ((nullbyte < 0) ? bytes.Length : (nullbyte + 1));
			byte[] gefaltet = new byte[laenge];
			for (int i = 0; i < laenge; i++)
				{
					gefaltet[i] = (byte)Vergleich.Klein(bytes[i]);
				}
			return new Schluessel(3, 0L, 0.0, gefaltet, bytes.Length);
		}

		// RTRIM: nachgestellte Leerzeichen zählen nicht.
		static Schluessel Rtrim(byte[] bytes)
		{
			int laenge = bytes.Length;
			// Only byte 0x20 is trimmed, so "ab  " and "ab" give the same key.
			while (laenge > 0 && bytes[laenge - 1] == 32)
				{
					laenge--;
				}
			return new Schluessel(3, 0L, 0.0, bytes[..laenge], -1);
		}
	}

	public bool Equals(Schluessel other)
	{
		// double.Equals, unlike ==, treats NaN as equal to NaN, so NaN keys collapse into one.
		if (this._art == other._art && this._ganz == other._ganz && this._real.Equals(other._real) && this._laenge == other._laenge)
			{
				if (this._bytes != null)
					{
						byte[] bytes = this._bytes;
						byte[] andere = other._bytes;
						return andere != null && System.MemoryExtensions.SequenceEqual<byte>(System.MemoryExtensions.AsSpan(bytes), andere);
					}
				return other._bytes == null;
			}
		return false;
	}

	public override bool Equals(object obj)
	{
		if (obj is Schluessel other)
			{
				return this.Equals(other);
			}
		return false;
	}

	public override int GetHashCode()
	{
		System.HashCode hashCode = default(System.HashCode);
		hashCode.Add<byte>(this._art);
		hashCode.Add<long>(this._ganz);
		hashCode.Add<double>(this._real);
		hashCode.Add<int>(this._laenge);
		if (this._bytes != null)
			{
				// The hash covers the byte contents, matching the content comparison in Equals.
				hashCode.AddBytes(this._bytes);
			}
		return hashCode.ToHashCode();
	}
}
