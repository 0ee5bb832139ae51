/*
 * Evaluates Visio shape data for the reader: it resolves theme line and fill colours from
 * quick-style indices, looks up section rows along shape, master and style chain, and parses
 * simple cell formulas into a linear form. FormelLeser is a recursive-descent parser (Summe →
 * Produkt → Faktor) that advances one shared position `_stelle` and nesting counter `_tiefe`.
 * Formatzeilen gathers rows once in its constructor, and its Text, Formel and Zahl lookups then
 * read those maps in a fixed precedence order. The remaining types are small holders for page,
 * group, text-run and theme state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Wellavik.PDFTools.Visio;

public static partial class VsdxReader
{
	private sealed partial class Stilvorrat
	{
		/// <summary>
		/// Falls back to `farbe` when there is no theme or no numeric style index. Otherwise the
		/// line or fill entry for that index is chosen, with connector and shape styles kept apart.
		/// </summary>
		private double[] DurchStil(Zellenvorrat zellen, XmlElement shape, string matrixZelle, string stilAttribut, double[] farbe)
		{
			if (_thema == null || Zahl(zellen, shape, matrixZelle, stilAttribut) is not double index)
				return farbe;

			bool verbinder = IstVerbinder(zellen, shape);
			XElement stil = matrixZelle == "QuickStyleLineMatrix"
				? _thema.Linie((int)index, verbinder)
				: _thema.Fuellung((int)index, verbinder);
			// Only solid fills yield a colour: a line entry contributes its first solidFill child,
			// and a bare solidFill is used directly. Gradient, pattern or missing entries leave
			// the fallback colour.
			XElement fuellung = stil == null ? null
				: stil.Name.LocalName == "ln" ? stil.Elements().FirstOrDefault(e => e.Name.LocalName == "solidFill")
				: stil.Name.LocalName == "solidFill" ? stil
				: null;

			if (fuellung == null)
				return farbe;
			return _thema.StilFarbe(fuellung, farbe) ?? farbe;
		}

		/// <summary>
		/// An explicit QuickStyleType of 2 or 1 decides the question. Any other or missing value
		/// counts as a connector only when the shape has both BeginX and EndX cells.
		/// </summary>
		private bool IstVerbinder(Zellenvorrat zellen, XmlElement shape)
		{
			return Zahl(zellen, shape, "QuickStyleType", "LineStyle") switch
			{
				2d => true,
				1d => false,
				_ => ZelleMitNamen(shape, "BeginX") != null && ZelleMitNamen(shape, "EndX") != null
			};
		}

		private bool ErsterWertIstThemed(Zellenvorrat zellen, XmlElement shape, string zelle, string stilAttribut)
		{
			// Blank or whitespace-only values are skipped, so the first meaningful value decides.
			// With no such value the result is false.
			string wert = Werte(zellen, shape, zelle, stilAttribut).FirstOrDefault(w => !string.IsNullOrWhiteSpace(w));
			return wert != null && IstThemed(wert);
		}

		/// <summary>
		/// Accepts only invariant-culture numbers such as "1.5" or "2E-3". Null, unparsable, NaN
		/// and infinite input all give null.
		/// </summary>
		internal static double? ZahlAus(string roh)
		{
			if (roh == null
				|| !double.TryParse(roh, NumberStyles.Float, CultureInfo.InvariantCulture, out double wert)
				|| !double.IsFinite(wert))
				return null;
			return wert;
		}
	}

	private sealed class SeitenKontext
	{
		public Bildvorrat Bilder { get; set; }
		public List<VsdxGroup> Gruppen { get; } = new List<VsdxGroup>();
		public Dictionary<int, VsdxLayer> Ebenen { get; } = new Dictionary<int, VsdxLayer>();
	}

	/// <summary>
	/// Bezuege holds the sheet ids whose cells a formula may reference; the parser checks the part
	/// after "Sheet." against it.
	/// </summary>
	private sealed record GruppenKontext(string Id, IReadOnlySet<string> Bezuege);

	/// <summary>
	/// A linear value P·r + S·a + C, where r is a referenced sheet's cell on the same axis, a is
	/// the shape's own axis cell, and C is a constant in inches.
	/// </summary>
	private readonly record struct Form(double P, double S, double C)
	{
		/// <summary>
		/// Multiplication and division require one side to be constant, so products stay linear.
		/// </summary>
		public bool IstKonstant => P == 0d && S == 0d;
	}

	private sealed class FormelLeser
	{
		private const int Laengengrenze = 512;

		private readonly string _text;
		private readonly string _achse;
		private readonly IReadOnlySet<string> _bezuege;
		private int _stelle;
		private int _tiefe;

		private FormelLeser(string text, string achse, IReadOnlySet<string> bezuege)
		{
			_text = text;
			_achse = achse;
			_bezuege = bezuege;
		}

		/// <summary>
		/// Succeeds only if the whole text is consumed and every coefficient is finite. A trailing
		/// unparsed token such as ")" or "foo" makes the result null.
		/// </summary>
		public static Form? Lies(string formel, string achse, IReadOnlySet<string> bezuege)
		{
			if (formel.Length > Laengengrenze)
				return null;

			var leser = new FormelLeser(formel, achse, bezuege);
			Form? ergebnis = leser.Summe();
			// Skips trailing whitespace so that "2 mm " still reaches the end-of-text check.
			leser.Leer();
			if (ergebnis is Form form
				&& leser._stelle == formel.Length
				&& double.IsFinite(form.P) && double.IsFinite(form.S) && double.IsFinite(form.C))
				return form;
			return null;
		}

		private void Leer()
		{
			while (_stelle < _text.Length && char.IsWhiteSpace(_text[_stelle]))
				_stelle++;
		}

		/// <summary>
		/// Skips leading whitespace, then consumes the character only on a match. On a mismatch the
		/// position stays put, which lets callers try several operators in turn.
		/// </summary>
		private bool Nimm(char zeichen)
		{
			Leer();
			if (_stelle < _text.Length && _text[_stelle] == zeichen)
			{
				_stelle++;
				return true;
			}
			return false;
		}

		private Form? Summe()
		{
			// `_tiefe` counts nested parentheses and GUARD calls. Beyond StilTiefe the parse fails
			// instead of recursing further, and `finally` restores the counter on every exit.
			if (++_tiefe > StilTiefe)
				return null;
			try
			{
				Form? summe = Produkt();
				// Left-associative: "5-2-1" evaluates as (5-2)-1 = 2. A failed operand sets the
				// sum to null and ends the loop.
				while (summe is Form links)
				{
					if (Nimm('+'))
					{
						summe = Produkt() is Form plus
							? new Form(links.P + plus.P, links.S + plus.S, links.C + plus.C)
							: null;
					}
					else if (Nimm('-'))
					{
						summe = Produkt() is Form minus
							? new Form(links.P - minus.P, links.S - minus.S, links.C - minus.C)
							: null;
					}
					else
					{
						break;
					}
				}
				return summe;
			}
			finally
			{
				_tiefe--;
			}
		}

		private Form? Produkt()
		{
			Form? produkt = Faktor();
			while (produkt is Form links)
			{
				if (Nimm('*'))
				{
					if (Faktor() is not Form rechts)
						return null;
					// The constant side scales every coefficient of the other. Example:
					// "Sheet.5!Width*0.5" gives (0.5, 0, 0). Two non-constant factors would be
					// quadratic and are rejected.
					if (rechts.IstKonstant)
						produkt = new Form(links.P * rechts.C, links.S * rechts.C, links.C * rechts.C);
					else if (links.IstKonstant)
						produkt = new Form(rechts.P * links.C, rechts.S * links.C, rechts.C * links.C);
					else
						return null;
				}
				else if (Nimm('/'))
				{
					// Division is allowed only by a non-zero constant, which also rules out a
					// division by zero.
					if (Faktor() is not Form teiler || !teiler.IstKonstant || teiler.C == 0d)
						return null;
					produkt = new Form(links.P / teiler.C, links.S / teiler.C, links.C / teiler.C);
				}
				else
				{
					break;
				}
			}
			return produkt;
		}

		private Form? Faktor()
		{
			Leer();
			if (_stelle >= _text.Length)
				return null;
			// Unary signs recurse, so "--3" gives 3 and "-(a)" negates all three coefficients.
			if (Nimm('-'))
				return Faktor() is Form wert ? new Form(-wert.P, -wert.S, -wert.C) : null;
			if (Nimm('+'))
				return Faktor();
			if (Nimm('('))
			{
				Form? innen = Summe();
				return Nimm(')') ? innen : null;
			}

			char zeichen = _text[_stelle];
			// Numbers may start with a digit or a dot, as in ".5in"; identifiers start with a
			// letter.
			if (char.IsDigit(zeichen) || zeichen == '.')
				return Zahl();
			if (char.IsLetter(zeichen))
				return Bezug();
			return null;
		}

		private Form? Zahl()
		{
			int anfang = _stelle;
			// Digits and dots are scanned greedily. "1.2.3" is therefore scanned whole and then
			// fails to parse.
			while (_stelle < _text.Length && (char.IsDigit(_text[_stelle]) || _text[_stelle] == '.'))
				_stelle++;

			// An exponent is taken only when E/e is followed by a digit or sign. "2e5" is read as
			// 200000, while "2em" leaves "em" to the unit check, which rejects it.
			if (_stelle + 1 < _text.Length
				&& (_text[_stelle] == 'E' || _text[_stelle] == 'e')
				&& (char.IsDigit(_text[_stelle + 1]) || _text[_stelle + 1] == '+' || _text[_stelle + 1] == '-'))
			{
				_stelle += 2;
				while (_stelle < _text.Length && char.IsDigit(_text[_stelle]))
					_stelle++;
			}

			if (!double.TryParse(_text.AsSpan(anfang, _stelle - anfang), NumberStyles.Float, CultureInfo.InvariantCulture, out double wert))
				return null;

			Leer();
			int einheitAnfang = _stelle;
			while (_stelle < _text.Length && char.IsLetter(_text[_stelle]))
				_stelle++;
			string einheit = _text.Substring(einheitAnfang, _stelle - einheitAnfang);

			double faktor;
			// Every length is normalised to inches. Example: "25.4 mm" gives 25.4 × (1/25.4) = 1.
			// A bare number is taken as inches, and any other unit makes the factor fail.
			switch (einheit.ToLowerInvariant())
			{
				case "":
				case "in":
					faktor = 1d;
					break;
				case "mm":
					faktor = 1d / 25.4;
					break;
				case "cm":
					faktor = 1d / 2.54;
					break;
				case "pt":
					faktor = 1d / 72;
					break;
				default:
					return null;
			}

			// Also consumes a dot directly after "in", so "2in." parses fully.
			if (einheit == "in" && _stelle < _text.Length && _text[_stelle] == '.')
				_stelle++;

			return new Form(0d, 0d, wert * faktor);
		}

		private Form? Bezug()
		{
			int anfang = _stelle;
			// Identifiers may contain '!', '.' and '_', so "Sheet.5!Width" is read as a single
			// name.
			while (_stelle < _text.Length
				&& (char.IsLetterOrDigit(_text[_stelle]) || _text[_stelle] is '!' or '.' or '_'))
				_stelle++;
			string name = _text.Substring(anfang, _stelle - anfang);
			Leer();

			// GUARD(...) is transparent: its inner expression is returned unchanged.
			if (name.Equals("GUARD", StringComparison.OrdinalIgnoreCase) && Nimm('('))
			{
				Form? innen = Summe();
				return Nimm(')') ? innen : null;
			}

			if (name == _achse)
				return new Form(0d, 1d, 0d);

			int ausruf = name.IndexOf('!', StringComparison.Ordinal);
			// "Sheet.5!Width" with axis "Width" yields P = 1 only if "5" is in `_bezuege`. Any
			// other reference makes the whole formula unparsable.
			if (ausruf > 0
				&& name.StartsWith("Sheet.", StringComparison.Ordinal)
				&& name.Substring(ausruf + 1) == _achse
				&& _bezuege.Contains(name.Substring("Sheet.".Length, ausruf - "Sheet.".Length)))
				return new Form(1d, 0d, 0d);

			return null;
		}
	}

	private sealed record RohStueck(int Zeile, string Text)
	{
		public int? Feldzeile { get; init; }
	}

	private sealed class RohAbsatz
	{
		public List<RohStueck> Stuecke { get; } = new List<RohStueck>();

		public RohAbsatz(int absatzzeile, int zeichenzeile)
		{
			Absatzzeile = absatzzeile;
			LetzteZeichenZeile = zeichenzeile;
		}

		public int Absatzzeile { get; set; }
		public int LetzteZeichenZeile { get; set; }
		public bool HatZeichen { get; set; }
	}

	/// <summary>
	/// Holds the rows of one named section from three sources. Rows are keyed by index, and the
	/// shape's deleted rows are tracked separately.
	/// </summary>
	private sealed class Formatzeilen
	{
		private readonly Dictionary<int, XmlElement> _eigen = new Dictionary<int, XmlElement>();
		private readonly Dictionary<int, XmlElement> _master = new Dictionary<int, XmlElement>();
		private readonly HashSet<int> _geloescht = new HashSet<int>();
		private readonly List<Dictionary<int, XmlElement>> _stile = new List<Dictionary<int, XmlElement>>();

		public Formatzeilen(XmlElement shape, XmlElement master, List<XmlElement> stilKette, string abschnitt)
		{
			Sammle(shape, abschnitt, _eigen, _geloescht);
			if (master != null)
				Sammle(master, abschnitt, _master, null);
			foreach (XmlElement stil in stilKette)
			{
				var zeilen = new Dictionary<int, XmlElement>();
				Sammle(stil, abschnitt, zeilen, null);
				_stile.Add(zeilen);
			}
		}

		/// <summary>
		/// Precedence runs: the shape's own row, then the master's row unless the shape deleted
		/// that index, then each style in chain order. Within each style, row ix is tried first and
		/// row 0 after it.
		/// </summary>
		public string Text(int ix, string zelle)
		{
			if (_eigen.TryGetValue(ix, out XmlElement eigen) && ZelleAlsText(eigen, zelle) is string eigenerText)
				return eigenerText;
			if (!_geloescht.Contains(ix) && _master.TryGetValue(ix, out XmlElement master) && ZelleAlsText(master, zelle) is string masterText)
				return masterText;
			foreach (Dictionary<int, XmlElement> stil in _stile)
			{
				if (stil.TryGetValue(ix, out XmlElement zeile) && ZelleAlsText(zeile, zelle) is string stilText)
					return stilText;
				if (ix != 0 && stil.TryGetValue(0, out XmlElement ersteZeile) && ZelleAlsText(ersteZeile, zelle) is string ersterText)
					return ersterText;
			}
			return null;
		}

		/// <summary>
		/// Same precedence as Text, but without the row-0 fallback in styles, and only non-empty F
		/// attributes count.
		/// </summary>
		public string Formel(int ix, string zelle)
		{
			if (_eigen.TryGetValue(ix, out XmlElement eigen) && FormelVon(eigen, zelle) is string eigeneFormel)
				return eigeneFormel;
			if (!_geloescht.Contains(ix) && _master.TryGetValue(ix, out XmlElement master) && FormelVon(master, zelle) is string masterFormel)
				return masterFormel;
			foreach (Dictionary<int, XmlElement> stil in _stile)
			{
				if (stil.TryGetValue(ix, out XmlElement zeile) && FormelVon(zeile, zelle) is string stilFormel)
					return stilFormel;
			}
			return null;
		}

		public double? Zahl(int ix, string zelle)
		{
			// Parses the resolved cell text with the same invariant, finite-only rule as ZahlAus.
			string text = Text(ix, zelle);
			if (text == null
				|| !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double wert)
				|| !double.IsFinite(wert))
				return null;
			return wert;
		}

		private static string FormelVon(XmlElement zeile, string name)
		{
			XmlElement zelle = ZelleMitNamen(zeile, name);
			if (zelle == null)
				return null;
			string formel = zelle.GetAttribute("F");
			return formel.Length > 0 ? formel : null;
		}

		private static void Sammle(XmlElement eltern, string abschnitt, Dictionary<int, XmlElement> ziel, HashSet<int> geloescht)
		{
			foreach (XmlElement section in KinderMitNamen(eltern, "Section"))
			{
				if (section.GetAttribute("N") != abschnitt)
					continue;
				foreach (XmlElement zeile in KinderMitNamen(section, "Row"))
				{
					int ix = IndexVon(zeile);
					// Rows marked Del="1" are never stored. Only the shape's own pass records
					// them, which hides the master row with that index. TryAdd keeps the first row
					// seen for a duplicate index.
					if (zeile.GetAttribute("Del") == "1")
						geloescht?.Add(ix);
					else
						ziel.TryAdd(ix, zeile);
				}
			}
		}
	}

	private sealed class Farbschema
	{
		public int? Nummer { get; init; }
		/// <summary>
		/// Role names match without regard to case.
		/// </summary>
		public Dictionary<string, string> Rollen { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Fixed at eight colour slots; each slot starts out null until it is filled.
		/// </summary>
		public double[][] Schema { get; } = new double[8][];
		public List<double[][]> Variationen { get; } = new List<double[][]>();
	}

	private sealed class Thementeil
	{
		public required Farbschema Farben { get; init; }
		public List<XElement> Linien { get; } = new List<XElement>();
		public List<XElement> VerbinderLinien { get; } = new List<XElement>();
		public List<XElement> VerbinderFuellungen { get; } = new List<XElement>();
		public List<XElement> Fuellungen { get; } = new List<XElement>();
		public List<XElement> Effekte { get; } = new List<XElement>();
		public List<(int, int, int)[]> VariationsStile { get; } = new List<(int, int, int)[]>();
	}

	private sealed partial class Thema
	{
		private int _farbTeil;
		private int _formatTeil;
		private int _variation;
		private int _stil;

		/// <summary>
		/// The current colours come from the part selected by `_farbTeil`, and Schema reads through
		/// that same selection.
		/// </summary>
		public Farbschema AktuelleFarben => Teile[_farbTeil].Farben;

		public double[][] Schema => AktuelleFarben.Schema;
	}
}
