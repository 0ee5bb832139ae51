namespace AlnoTo.Barcode;

public static partial class Pdf417ImageReader {

	/// <summary>Liest das Codewort aus den acht Läufen ab <paramref name="i"/> (vier Striche, vier Lücken, zusammen 17 Module); liefert Cluster (0 bis 2) und Wert, sonst (-1, -1).</summary>
	private static (int Cluster, int Wert) Codewort(List<(int Anfang, int Laenge)> laeufe, int i) {
		var gesamt = laeufe[i + 7].Anfang + laeufe[i + 7].Laenge - laeufe[i].Anfang;

		if (gesamt <= 0) {
			return (-1, -1);
		}

		var muster = 0;
		var bisher = 0;

		for (var j = 0; j < 8; j++) {
			// Die Kanten werden auf das 17er-Raster gerundet, so ergeben die Läufe zusammen genau 17 Module.
			var ende = laeufe[i + j].Anfang + laeufe[i + j].Laenge - laeufe[i].Anfang;
			var bis = (int)Math.Round(ende * 17.0 / gesamt);
			var module = bis - bisher;

			if (module < 1 || module > 6) {
				return (-1, -1);
			}

			for (var m = 0; m < module; m++) {
				muster = (muster << 1) | (j % 2 == 0 ? 1 : 0);
			}

			bisher = bis;
		}

		return Pdf417Reader.TryPattern(muster, out var cluster, out var wert) ? (cluster, wert) : (-1, -1);
	}
}
