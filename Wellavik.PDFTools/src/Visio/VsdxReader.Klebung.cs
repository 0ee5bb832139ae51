using System.Text;
using System.Xml;

namespace Wellavik.PDFTools.Visio;

public static partial class VsdxReader
{
	/// <summary>Der Zusammenhang der Klebungspruefung einer Seite: die Formen mit ihrer Gruppe und die Befunde.</summary>
	private ref struct KlebungsPruefung
	{
		public Dictionary<string, (XmlElement Shape, string MasterName)> formen;
		public string seitenName;
		public List<VsdxInspectionFinding> ziel;
	}

	/// <summary>Der Zusammenhang beim Zerlegen eines Textes: der laufende Absatz, die Zeichenzeile und der Puffer.</summary>
	private ref struct TextSammlung
	{
		public RohAbsatz aktuell;
		public int cp;
		public StringBuilder puffer;
	}

	/// <summary>
	/// Traegt jede Form der Seite mit der Kennung ihrer Gruppe ein (<c>null</c> auf oberster Ebene),
	/// bis <see cref="GruppenTiefe"/> Ebenen tief; die erste Form je Kennung gilt.
	/// </summary>
	private static void SammleFormkupplungsformen(
		XmlElement? shapes, string? eltern, int tiefe, Dictionary<string, (XmlElement Shape, string MasterName)> formen)
	{
		if (tiefe > GruppenTiefe)
			return;
		foreach (XmlElement shape in KinderMitNamen(shapes, "Shape"))
		{
			string id = shape.GetAttribute("ID");
			if (id.Length > 0)
				formen.TryAdd(id, (shape, eltern!));
			SammleFormkupplungsformen(KinderMitNamen(shape, "Shapes").FirstOrDefault(), id, tiefe + 1, formen);
		}
	}

	/// <summary>Meldet eine Klebung oder einen Ausloeser, der auf ein Mitglied einer Gruppe zeigt.</summary>
	private static void PruefeFremdFoermige(
		string vonId, string zielId, string wie, Dictionary<string, (XmlElement Shape, string MasterName)> formen,
		string seitenName, List<VsdxInspectionFinding> ziel)
	{
		var kontext = new KlebungsPruefung { formen = formen, seitenName = seitenName, ziel = ziel };
		PruefeKlebungAnGruppenmitglied(vonId, zielId, wie, ref kontext);
	}

	/// <summary>Der Name einer Form (NameU, sonst Name); leer, wenn die Kennung unbekannt ist.</summary>
	private static string FormName(string id, Dictionary<string, (XmlElement Shape, string MasterName)> formen)
		=> formen.TryGetValue(id, out var eintrag)
			? eintrag.Shape.GetAttribute("NameU") is { Length: > 0 } name ? name : eintrag.Shape.GetAttribute("Name")
			: string.Empty;

	private static string FormName(string id, ref KlebungsPruefung kontext) => FormName(id, kontext.formen);
}
