using System.Xml;
using System.Xml.Linq;
using AlnoTo.Layout.Office.DrawingMl;

namespace Wellavik.PDFTools.Visio;

public static partial class VsdxReader
{
	/// <summary>
	/// Das Thema der Datei: seine Teile und die Wahl der Seite (Farbschema, Formatschema, Variation).
	/// </summary>
	private sealed partial class Thema
	{
		/// <summary>Die gelesenen Thementeile in der Reihenfolge ihres Pfads.</summary>
		public List<Thementeil> Teile { get; } = new List<Thementeil>();

		private Thementeil Format => Teile[_formatTeil];

		/// <summary>
		/// Waehlt die Teile und Variationen nach den Zellen des Seitenblatts; eine Schema-Nummer, die
		/// kein Teil fuehrt, laesst den ersten Teil gelten.
		/// </summary>
		public void WaehleSeite(XmlElement seitenBlatt)
		{
			_farbTeil = TeilMitNummer(ZelleAlsZahl(seitenBlatt, "ColorSchemeIndex"));
			_formatTeil = TeilMitNummer(ZelleAlsZahl(seitenBlatt, "EffectSchemeIndex"));
			_variation = (int)(ZelleAlsZahl(seitenBlatt, "VariationColorIndex") ?? 0);
			_stil = (int)(ZelleAlsZahl(seitenBlatt, "VariationStyleIndex") ?? 0);
		}

		private int TeilMitNummer(double? nummer)
		{
			int ix = nummer is { } n ? Teile.FindIndex(t => t.Farben.Nummer == (int)n) : -1;
			return ix < 0 ? 0 : ix;
		}

		/// <summary>
		/// Die Schemafarbe zu einem QuickStyle-Farbindex: 0 bis 7 die Farben des Schemas, 100 bis 106
		/// die der gewaehlten Farbvariation; sonst null.
		/// </summary>
		public double[]? Farbe(int index)
		{
			if (index >= 0 && index < Schema.Length)
				return Schema[index];
			var variationen = AktuelleFarben.Variationen;
			if (index is >= 100 and < 107 && _variation >= 0 && _variation < variationen.Count)
				return variationen[_variation][index - 100];
			return null;
		}

		/// <summary>Der Linienstil zu einem Matrixindex (1-basiert, 100 bis 103 ueber den Variationsstil).</summary>
		public XElement? Linie(int index, bool verbinder)
			=> Waehle(verbinder && Format.VerbinderLinien.Count > 0 ? Format.VerbinderLinien : Format.Linien,
				Variationsindex(index, s => s.Item2));

		/// <summary>Der Fuellstil zu einem Matrixindex (1-basiert, 100 bis 103 ueber den Variationsstil).</summary>
		public XElement? Fuellung(int index, bool verbinder)
			=> Waehle(verbinder && Format.VerbinderFuellungen.Count > 0 ? Format.VerbinderFuellungen : Format.Fuellungen,
				Variationsindex(index, s => s.Item1));

		/// <summary>Der Effektstil zu einem Matrixindex (1-basiert, 100 bis 103 ueber den Variationsstil).</summary>
		public XElement? Effekt(int index)
			=> Waehle(Format.Effekte, Variationsindex(index, s => s.Item3));

		private int Variationsindex(int index, Func<(int, int, int), int> teil)
		{
			if (index is < 100 or > 103)
				return index;
			var stile = Format.VariationsStile;
			return _stil >= 0 && _stil < stile.Count ? teil(stile[_stil][index - 100]) : 0;
		}

		private static XElement? Waehle(List<XElement> liste, int index)
			=> index >= 1 && index <= liste.Count ? liste[index - 1] : null;

		/// <summary>
		/// Die Farbe eines Stils: der Platzhalter <c>phClr</c> steht fuer die gegebene Farbe, auf die
		/// die Abwandlungen des Stils angewandt werden.
		/// </summary>
		public double[]? StilFarbe(XElement fuellung, double[] farbe)
			=> AusRgb(DrawingMlColors.ToRgb(DrawingMlColors.ReadColor(fuellung, DrawingMlSchema(farbe))));

		/// <summary>Das Farbschema der gewaehlten Farben, mit der Platzhalterfarbe <c>phClr</c>, wenn sie gegeben ist.</summary>
		public DrawingMlColorScheme DrawingMlSchema(double[]? platzhalter)
		{
			var farben = new Dictionary<string, string>(AktuelleFarben.Rollen, StringComparer.OrdinalIgnoreCase);
			if (platzhalter is { Length: >= 3 })
				farben["phClr"] = Hex(platzhalter);
			return new DrawingMlColorScheme(farben);
		}
	}
}
