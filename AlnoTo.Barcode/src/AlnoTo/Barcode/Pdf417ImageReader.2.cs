using System.Linq;
using System.Numerics;

namespace AlnoTo.Barcode;

/// <summary>
/// Liest PDF417-Strichcodes aus Graustufenpixeln: Start-Muster in jeder Pixelzeile und in jeder gedrehten Fassung, Breite des Moduls, Zeilenindikatoren und Codewörter durch mehrheitliches Abstimmen über alle gelesenen Pixelzeilen.
/// </summary>
public static partial class Pdf417ImageReader {

	/// <summary>Versucht, aus Graustufenpixeln einen PDF417-Strichcode zu lesen; bei Erfolg liegt der Inhalt unter <paramref name="text"/>.</summary>
	public static bool TryRead(byte[] gray, int width, int height, out string? text) {
		var ok = Suchen(gray, width, height, out var ergebnis, out _);
		text = ergebnis?.Text;

		return ok;
	}

	/// <summary>Liest einen PDF417-Strichcode und liefert neben dem Text Fehlerkorrekturstufe, Größe der Matrix, ECI- und Makro-Angaben.</summary>
	public static bool TryReadDetails(byte[] gray, int width, int height, out Pdf417Ergebnis? ergebnis)
		=> Suchen(gray, width, height, out ergebnis, out _);

	/// <summary>
	/// Same as the public TryRead, but also returns the position in the unrotated image.
	/// </summary>
	internal static bool TryRead(byte[] gray, int width, int height, out string? text, out (int X, int Y, int Breite, int Hoehe) lage) {
		var ok = Suchen(gray, width, height, out var ergebnis, out lage);
		text = ergebnis?.Text;

		return ok;
	}

	/// <summary>Sucht den Strichcode in allen vier Drehungen; die Lage bezieht sich auf das ungedrehte Bild.</summary>
	internal static bool Suchen(byte[] gray, int width, int height, out Pdf417Ergebnis? ergebnis, out (int X, int Y, int Breite, int Hoehe) lage) {
		ergebnis = null;
		lage = default;

		if (gray is null || width <= 0 || height <= 0 || gray.Length < (long)width * height) {
			return false;
		}

		byte minimum = 255;
		byte maximum = 0;

		for (var i = 0; i < width * height; i++) {
			minimum = Math.Min(minimum, gray[i]);
			maximum = Math.Max(maximum, gray[i]);
		}

		// Fewer than 32 grey levels between the darkest and lightest pixel give no usable
		// threshold.
		if (maximum - minimum < 32) {
			return false;
		}

		// One threshold serves all four rotations, since rotating moves pixels without changing
		// their values.
		var schwelle = (byte)((minimum + maximum) / 2);

		for (var drehung = 0; drehung < 4; drehung++) {
			// Rotation 0 reads the caller's array directly; the others read a rotated copy.
			var (bild, w, h) = drehung == 0 ? (gray, width, height) : Drehen(gray, width, height, drehung);

			if (Lesen(bild, w, h, schwelle, out ergebnis, out var box)) {
				// The box is mapped back with the unrotated width and height.
				lage = Zurueck(box, width, height, drehung);

				return true;
			}
		}

		return false;
	}

	/// <summary>Kurzbeschreibung eines Leseergebnisses.</summary>
	internal static string Beschreibe(Pdf417Ergebnis e) {
		var teile = new List<string> { $"Stufe {e.Fehlerkorrekturstufe}", $"{e.Spalten} Spalten × {e.Zeilen} Zeilen" };

		if (e.Kompakt) {
			teile.Add("kompakt");
		}

		if (e.Eci is int eci) {
			teile.Add($"ECI {eci}");
		}

		if (e.Makro is { } makro) {
			var text = $"Makro Segment {makro.Segment}" + (makro.SegmentAnzahl is int anzahl ? $" von {anzahl}" : string.Empty) + ", Datei " + makro.DateiKennung;

			if (makro.Dateiname is { } dateiname) {
				text = text + " '" + dateiname + "'";
			}

			teile.Add(makro.LetztesSegment ? text + ", letztes" : text);
		}

		if (e.Korrigiert > 0) {
			teile.Add($"{e.Korrigiert} Codewort/-woerter berichtigt");
		}

		return string.Join(", ", teile);
	}

	/// <summary>Rechnet einen Bereich aus dem gedrehten Bild in das ungedrehte zurück.</summary>
	private static (int X, int Y, int Breite, int Hoehe) Zurueck((int X, int Y, int Breite, int Hoehe) b, int w, int h, int drehung) {
		switch (drehung) {
			case 1:
				// Undoes rotation 1, where pixel (x, y) moved to row x, column h − 1 − y, and
				// swaps width and height back.
				return (b.Y, h - b.X - b.Breite, b.Hoehe, b.Breite);
			case 2:
				return (w - b.X - b.Breite, h - b.Y - b.Hoehe, b.Breite, b.Hoehe);
			case 3:
				return (w - b.Y - b.Hoehe, b.X, b.Hoehe, b.Breite);
			default:
				return b;
		}
	}

	/// <summary>Dreht das Bild um ein Vielfaches von 90 Grad.</summary>
	private static (byte[] Bild, int Breite, int Hoehe) Drehen(byte[] g, int w, int h, int drehung) {
		if (drehung == 2) {
			var umgekehrt = new byte[w * h];

			for (var i = 0; i < umgekehrt.Length; i++) {
				// Reversing the whole array turns the image by 180 degrees.
				umgekehrt[i] = g[umgekehrt.Length - 1 - i];
			}

			return (umgekehrt, w, h);
		}

		var bild = new byte[w * h];

		for (var y = 0; y < h; y++) {
			for (var x = 0; x < w; x++) {
				if (drehung == 1) {
					// Pixel (x, y) goes to row x, column h − 1 − y of an image h pixels wide.
					bild[x * h + (h - 1 - y)] = g[y * w + x];
				} else {
					bild[(w - 1 - x) * h + y] = g[y * w + x];
				}
			}
		}

		// Rotations 1 and 3 swap width and height.
		return (bild, h, w);
	}

	/// <summary>Modulbreiten-Verhältnisse des Start-Musters.</summary>
	private static readonly double[] StartVerhaeltnis = { 8, 1, 1, 1, 1, 1, 1, 3 };

	/// <summary>Modulbreiten-Verhältnisse des Stopp-Musters.</summary>
	private static readonly double[] StoppVerhaeltnis = { 7, 1, 1, 3, 1, 1, 1, 2, 1 };

	/// <summary>Stimmensammlung: zählt die Lesarten eines Feldes einzeln und gewinnt mit der häufigsten.</summary>
	private sealed class Stimmen {

		internal void Add(int wert) => _zaehler[wert] = _zaehler.GetValueOrDefault(wert) + 1;

		/// <summary>Lesart mit den meisten Stimmen, -1 bei keiner Stimme.</summary>
		internal int Sieger => _zaehler.Count == 0 ? -1 : _zaehler.MaxBy(p => p.Value).Key;

		private readonly Dictionary<int, int> _zaehler = new();
	}

	/// <summary>
	/// Stimmen über alle Pixelzeilen desselben Strichcodes: je eine für jedes Codewort nach Zeile und Spalte, je eine für die Angaben der Zeilenindikatoren (Zeilen durch drei, Zeilenrest, Spalten) und eine für das kompakte Zeilenende.
	/// </summary>
	private sealed class Sammlung {
		internal Dictionary<(int Zeile, int Nummer), Stimmen> Codewoerter { get; } = new();
		internal Stimmen Drittel { get; } = new();
		internal Stimmen Rest { get; } = new();
		internal Stimmen Spalten { get; } = new();
		internal Stimmen Kompakt { get; } = new();
	}

	private static bool Lesen(byte[] g, int w, int h, byte schwelle, out Pdf417Ergebnis? ergebnis, out (int X, int Y, int Breite, int Hoehe) box) {
		ergebnis = null;
		box = default;

		var minX = w;
		var maxX = 0;
		var minY = h;
		var maxY = 0;
		var sammlung = new Sammlung();
		var laeufe = new List<(int Anfang, int Laenge)>();
		var zeilen = 0;

		for (var y = 0; y < h; y++) {
			Laeufe(g, w, y, schwelle, laeufe);

			// Runs alternate starting with a bar, so stepping by two tries only bars as the start
			// of the start pattern.
			for (var i = 0; i + 7 < laeufe.Count; i += 2) {
				if (!Passt(laeufe, i, StartVerhaeltnis, out var modul)) {
					continue;
				}

				var letzter = ZeileLesen(laeufe, i, modul, sammlung);

				if (letzter != null) {
					zeilen++;
					minX = Math.Min(minX, laeufe[i].Anfang);
					maxX = Math.Max(maxX, letzter.Value);
					minY = Math.Min(minY, y);
					maxY = Math.Max(maxY, y + 1);

					// Only the first start pattern in a pixel row that yields a read counts.
					break;
				}
			}
		}

		// At least three read pixel rows and a voted column count are required.
		if (zeilen < 3 || sammlung.Spalten.Sieger < 0) {
			return false;
		}

		// The indicators carry columns minus one.
		var spalten = sammlung.Spalten.Sieger + 1;
		// Rows minus one is stored as thirds and remainder: Drittel 4 and Rest 2 give 3 · 4 + 2 +
		// 1 = 15 rows.
		var zeilenAnzahl = sammlung.Drittel.Sieger >= 0 && sammlung.Rest.Sieger >= 0
			? 3 * sammlung.Drittel.Sieger + sammlung.Rest.Sieger + 1
			// Ohne Zeilenindikatoren ergibt sich die Zeilenzahl aus der höchsten gelesenen Zeilennummer.
			: (sammlung.Codewoerter.Keys.Count == 0 ? 0 : sammlung.Codewoerter.Keys.Max(k => k.Zeile) + 1);

		// ISO/IEC 15438 tabelle 1 und artikel 5.9.2.1: mindestens drei und höchstens 90 Zeilen sowie eine bis 30 Spalten.
		if (zeilenAnzahl < 3 || zeilenAnzahl > 90 || spalten < 1 || spalten > 30) {
			return false;
		}

		var codewords = new int[zeilenAnzahl * spalten];

		for (var z = 0; z < zeilenAnzahl; z++) {
			for (var s = 0; s < spalten; s++) {
				// A place without any vote enters as codeword 0.
				codewords[z * spalten + s] = sammlung.Codewoerter.TryGetValue((z, s), out var stimmen) && stimmen.Sieger >= 0 ? stimmen.Sieger : 0;
			}
		}

		if (!Pdf417Reader.TryDecodeDetails(codewords, out var dekodiert) || dekodiert.Text is null) {
			return false;
		}

		ergebnis = new Pdf417Ergebnis(dekodiert.Text, dekodiert.Stufe, zeilenAnzahl, spalten, sammlung.Kompakt.Sieger == 1, dekodiert.Eci, dekodiert.Makro, dekodiert.Korrigiert);
		// maxX and maxY are exclusive, so the differences are the width and height.
		box = (minX, minY, maxX - minX, maxY - minY);

		return true;
	}

	/// <summary>Liest eine Pixelzeile ab dem Start-Muster beim Lauf <paramref name="i"/>; Zeilenindikatoren und Codewörter gehen als Stimmen in die Sammlung ein. Liefert das rechte Ende der Zeile oder `null`, wenn weder ein Stopp-Muster noch ein kompaktes Zeilenende gefunden wird.</summary>
	private static int? ZeileLesen(List<(int Anfang, int Laenge)> laeufe, int i, double modul, Sammlung sammlung) {
		var kandidaten = new List<(int Cluster, int Wert)>();
		var start = laeufe[i].Anfang;
		var bezug = -1;

		var k = i + 8;
		var stopp = false;
		var kompakt = false;

		// Entries are the left indicator, the data codewords and the right indicator; 30 columns
		// plus two indicators is the most a valid row holds.
		while (k < laeufe.Count && kandidaten.Count <= 32) {
			if (Stoppt(k)) {
				stopp = true;

				break;
			}

			if (Lesbar(k, out var cw)) {
				// The first readable codeword fixes the cluster, and later ones must match it,
				// since a row uses one cluster throughout.
				bezug = cw.Cluster;
				kandidaten.Add(cw);
				// A codeword spans eight runs, four bars and four spaces.
				k += 8;
			} else {
				var laenge = laeufe[k].Laenge / modul;
				// Run widths in modules; past the last run the gap counts as infinitely wide.
				var folgend = k + 1 < laeufe.Count ? laeufe[k + 1].Laenge / modul : double.MaxValue;

				// Ein schmaler Strich mit breitem Abstand danach schließt eine kompakte Zeile ohne Stopp-Muster ab.
				if (kandidaten.Count >= 2 && laenge > 0.4 && laenge < 1.8 && folgend >= 1.5) {
					kompakt = true;

					break;
				}

				// Unlesbares Codewort: Modulbreite aus der bisherigen Zeile schätzen und den nächsten lesbaren Platz suchen.
				var schritt = kandidaten.Count == 0 ? modul : (laeufe[k].Anfang - start) / (17d * (kandidaten.Count + 1));
				// The start pattern counts as one 17-module place: a run at 340 px after three
				// entries gives 340 / (17 · 4) = 5 px per module.
				var gefunden = -1;
				var luecke = 0;

				for (var platz = 1; platz <= 31 - kandidaten.Count && gefunden < 0; platz++) {
					// Start of the place that lies platz places after the unreadable one.
					var erwartet = start + 17d * (kandidaten.Count + 1 + platz) * schritt;

					// Steps by two to stay on bars and stops once runs lie more than two modules
					// past the expected place.
					for (var m = k + 2; m < laeufe.Count && laeufe[m].Anfang <= erwartet + 2d * schritt; m += 2) {
						if (Math.Abs(laeufe[m].Anfang - erwartet) <= 1.5 * schritt && (Stoppt(m) || Lesbar(m, out _))) {
							gefunden = m;
							luecke = platz;

							break;
						}
					}
				}

				if (gefunden < 0) {
					break;
				}

				// Jeder übersprungene Platz geht als unbekanntes Codewort ein.
				for (var unbekannt = 0; unbekannt < luecke; unbekannt++) {
					// luecke counts the unreadable place and every place up to the found one, so
					// platz 1 adds one entry.
					kandidaten.Add((-1, -1));
				}

				k = gefunden;
			}
		}

		if (!stopp && !kompakt) {
			return null;
		}

		// A stopped row ends with a right indicator; a compact row has none, so only the left
		// indicator is subtracted.
		var anzahlCodewoerter = stopp ? kandidaten.Count - 2 : kandidaten.Count - 1;

		if (anzahlCodewoerter < 1 || anzahlCodewoerter > 30) {
			return null;
		}

		var (linksCluster, linksWert) = kandidaten[0];
		int rechtsCluster;
		int rechtsWert;

		if (!stopp) {
			rechtsCluster = -1;
			rechtsWert = -1;
		} else {
			(rechtsCluster, rechtsWert) = kandidaten[^1];
		}

		// Zeilennummer aus dem linken, ersatzweise dem rechten Zeilenindikator.
		int zeile;

		if (linksCluster >= 0) {
			// The indicator value is 30 · (row / 3) plus its stored quantity: cluster 1 with value
			// 125 gives row 3 · 4 + 1 = 13.
			zeile = 3 * (linksWert / 30) + linksCluster;
		} else if (rechtsCluster >= 0) {
			zeile = 3 * (rechtsWert / 30) + rechtsCluster;
		} else {
			return null;
		}

		if (linksCluster >= 0) {
			Merke(sammlung, linksCluster, linksWert % 30, false);
		}

		// The right indicator is kept only when its cluster agrees with the row taken from the
		// left.
		if (rechtsCluster >= 0 && rechtsCluster == zeile % 3) {
			Merke(sammlung, rechtsCluster, rechtsWert % 30, true);
		}

		sammlung.Kompakt.Add(kompakt ? 1 : 0);

		for (var n = 0; n < anzahlCodewoerter; n++) {
			var (cluster, wert) = kandidaten[n + 1];

			// Unknown entries (cluster -1) and codewords from another cluster get no vote.
			if (cluster != zeile % 3) {
				continue;
			}

			if (!sammlung.Codewoerter.TryGetValue((zeile, n), out var stimmen)) {
				stimmen = new Stimmen();
				sammlung.Codewoerter[(zeile, n)] = stimmen;
			}

			stimmen.Add(wert);
		}

		// Das Stopp-Muster endet mit seinem neunten Element.
		var ende = stopp ? k + 8 : k;

		// In a compact row k is the terminating bar, so the row ends at its right edge.
		return laeufe[ende].Anfang + laeufe[ende].Laenge;

		// The stop pattern's module must lie within 40 % of the start pattern's module.
		bool Stoppt(int index) => Passt(laeufe, index, StoppVerhaeltnis, out var stoppModul) && Math.Abs(stoppModul - modul) <= modul * 0.4;

		bool Lesbar(int index, out (int Cluster, int Wert) codewort) {
			// Eight runs are needed to read a codeword.
			codewort = index + 7 < laeufe.Count ? Codewort(laeufe, index) : (-1, -1);

			return codewort.Cluster >= 0 && (bezug < 0 || codewort.Cluster == bezug);
		}
	}

	/// <summary>Ordnet den Wert eines linken oder rechten Zeilenindikators nach seinem Cluster der Angabe für Zeilen durch drei, den Zeilenrest oder die Spalten zu.</summary>
	private static void Merke(Sammlung s, int feld, int wert, bool rechtsSeite) {
		// The right indicator carries its quantities shifted by one cluster: right cluster 0 holds
		// the columns, 1 the thirds and 2 the remainder.
		var einteilung = rechtsSeite ? (feld + 2) % 3 : feld;

		switch (einteilung) {
			case 0:
				s.Drittel.Add(wert);

				break;
			case 1:
				// Only the remainder modulo 3 is kept from this value.
				s.Rest.Add(wert % 3);

				break;
			default:
				s.Spalten.Add(wert);

				break;
		}
	}

	/// <summary>Schwarzweiß-Läufe der Pixelzeile.</summary>
	private static void Laeufe(byte[] g, int w, int y, byte schwelle, List<(int Anfang, int Laenge)> laeufe) {
		laeufe.Clear();

		var zeile = y * w;
		var x = 0;

		// Leading white is skipped, so the first run, if any, is a bar and bars sit at even
		// indices.
		while (x < w && g[zeile + x] >= schwelle) {
			x++;
		}

		while (x < w) {
			var schwarz = g[zeile + x] < schwelle;
			var anfang = x;

			while (x < w && (g[zeile + x] < schwelle) == schwarz) {
				x++;
			}

			laeufe.Add((anfang, x - anfang));
		}
	}

	/// <summary>Gleicht eine Gruppe von Läufen mit den Modulbreiten-Verhältnissen des Musters ab; liefert die Breite des Moduls in Pixeln.</summary>
	private static bool Passt(List<(int Anfang, int Laenge)> laeufe, int i, double[] verhaeltnis, out double modul) {
		modul = 0;

		if (i + verhaeltnis.Length > laeufe.Count) {
			return false;
		}

		var gesamt = 0;

		for (var j = 0; j < verhaeltnis.Length; j++) {
			gesamt += laeufe[i + j].Laenge;
		}

		// The module is the average over the pattern: a start pattern 34 px wide gives 2 px.
		modul = gesamt / verhaeltnis.Sum();

		// Patterns narrower than one pixel per module are rejected.
		if (modul < 1) {
			return false;
		}

		for (var j = 0; j < verhaeltnis.Length; j++) {
			// Each run may differ by 0.6 modules or 20 % of its ratio, whichever is larger; the
			// 8-module bar allows 1.6.
			if (Math.Abs(laeufe[i + j].Laenge / modul - verhaeltnis[j]) > Math.Max(0.6, verhaeltnis[j] * 0.2)) {
				return false;
			}
		}

		return true;
	}
}

/// <summary>
/// Steuerkopf-Angaben eines Segments des zusammengesetzten Symbols (ISO/IEC 15438 Anhang H.2).
/// </summary>
public sealed record Pdf417Makro(int Segment, string DateiKennung = "000", bool LetztesSegment = false) {

	public int? SegmentAnzahl { get; init; }

	public string? Dateiname { get; init; }

	public long? Zeitstempel { get; init; }

	public string? Absender { get; init; }

	public string? Empfaenger { get; init; }

	public long? Dateigroesse { get; init; }

	public int? Pruefsumme { get; init; }
}
