using Wellavik.PDFTools.Ocr;

namespace Wellavik.PDFTools.MusicOcr;

/// <summary>
/// Entfernt die Notensystemlinien aus einem Vordergrundbild.
/// Die Linien werden nicht als feste Linie angenommen, sondern ihr an jeder Stelle versetzter
/// Verlauf wird gemessen - so bleiben Noten und Symbole, die eine schräge Linie kreuzen, erhalten.
/// </summary>
public static class StaffLineRemover
{
	/// <summary>Entfernt alle Systemlinien aus <paramref name="image"/>.</summary>
	/// <param name="image">Vordergrundbild mit sichtbarer Tinte.</param>
	/// <param name="staves">Gefundene Systeme.</param>
	/// <param name="options">Optionale Erkennungsparameter.</param>
	public static OcrImage Remove(OcrImage image, IReadOnlyList<DetectedStaff> staves,
		MusicRecognitionOptions? options = null)
	{
		ArgumentNullException.ThrowIfNull(image);
		ArgumentNullException.ThrowIfNull(staves);
		// Empty input returns the same instance. Otherwise a new image is always returned and the
		// input is left unchanged.
		if (staves.Count == 0 || image.Width == 0 || image.Height == 0)
		{
			return image;
		}
		int threshold = (options ?? new MusicRecognitionOptions()).InkThreshold;
		// All measuring reads the unmodified image and only this copy is erased. An erased line
		// therefore never shortens the runs measured for the next line or staff.
		byte[] ink = (byte[])image.Ink.Clone();
		foreach (DetectedStaff staff in staves)
		{
			// Lücken bis zur halben Linienstärke werden überbrückt
			int bridge = Math.Max(1, (int)Math.Round(staff.LineThickness / 2.0));
			int left = Math.Max(0, staff.Left);
			int right = Math.Min(image.Width - 1, staff.Right);
			LinienVerlauf trajectory = LinienVerlauf.Messen(image, staff, left, right, threshold, bridge);
			foreach ((double y, int index) in LineCentres(staff))
			{
				for (int x = left; x <= right; x++)
				{
					(double offset, double thickness) = trajectory.An(index, x);
					double centre = y + offset;
					// Nur dünne, auf der Linie zentrierte Tintenläufe werden entfernt;
					// dickere gehören zu einem Zeichen und bleiben stehen
					int scanTop = Math.Max(0, (int)Math.Floor(centre - thickness / 2) - 2);
					int scanBottom = Math.Min(image.Height - 1, (int)Math.Ceiling(centre + thickness / 2) + 2);
					for (int t = scanTop; t <= scanBottom; t++)
					{
						if (!IsInk(image, x, t, threshold)) continue;
						(int upper, int lower) = VerticalRun(image, x, t, threshold, bridge);
						// For example, with thickness 3, runs of up to 4 px centred within 1 px of
						// the line are erased, while a 5 px run stays. Bridged gap rows and parts
						// of the run outside the band are erased too.
						if (lower - upper + 1 <= thickness + 1 && Math.Abs((upper + lower) / 2.0 - centre) <= 1)
						{
							for (int yy = upper; yy <= lower; yy++)
							{
								ink[yy * image.Width + x] = 0;
							}
						}
						// Jumping to the run's lower end keeps one run from being examined twice.
						t = lower;
					}
				}
			}
		}
		return new OcrImage(image.Width, image.Height, ink);
	}

	private static IEnumerable<(double Y, int Index)> LineCentres(DetectedStaff staff)
	{
		for (int i = 0; i < staff.LineY.Count; i++)
		{
			yield return (staff.LineY[i], i);
		}
		// Bis zu drei Hilfslinien über und unter dem System, je einen Notenabstand voneinander entfernt
		for (int i = 1; i <= 3; i++)
		{
			yield return (staff.TopLineY - i * staff.StaffSpace, 0);
			yield return (staff.BottomLineY + i * staff.StaffSpace, staff.LineY.Count - 1);
		}
	}

	private static bool IsInk(OcrImage image, int x, int y, int threshold) =>
		image.At(x, y) >= threshold;

	/// <summary>
	/// This lets LinienVerlauf measure with exactly the same bridging.
	/// </summary>
	internal static (int Upper, int Lower) VerticalRunFor(OcrImage image, int x, int start, int threshold, int bridge) =>
		VerticalRun(image, x, start, threshold, bridge);

	// Tintenlauf entlang der Spalte nach oben und unten; Lücken bis zur Überbrückungsweite
	// werden übersprungen.
	private static (int Upper, int Lower) VerticalRun(OcrImage image, int x, int start, int threshold, int bridge)
	{
		// start is not checked for ink; callers pass an ink pixel. Each step accepts ink up to
		// bridge+1 rows away, so with bridge 2, rows 10 and 13 join and rows 11 and 12 fall inside
		// the run.
		int upper = start;
		while (true)
		{
			int next = -1;
			for (int step = 1; step <= bridge + 1 && upper - step >= 0; step++)
			{
				if (IsInk(image, x, upper - step, threshold))
				{
					next = upper - step;
					break;
				}
			}
			if (next < 0) break;
			upper = next;
		}
		int lower = start;
		while (true)
		{
			int next = -1;
			for (int step = 1; step <= bridge + 1 && lower + step < image.Height; step++)
			{
				if (IsInk(image, x, lower + step, threshold))
				{
					next = lower + step;
					break;
				}
			}
			if (next < 0) break;
			lower = next;
		}
		return (upper, lower);
	}
}

/// <summary>
/// Messung des Verlaufs der einzelnen Systemlinien: der vertikale Versatz der Linienmitten
/// und die lokale Linienstärke in jeder Spalte.
/// </summary>
internal sealed class LinienVerlauf
{
	private readonly double[][] _mitte;
	private readonly double[][] _dicke;
	private readonly int _left;

	private LinienVerlauf(double[][] mitte, double[][] dicke, int left)
	{
		_mitte = mitte;
		_dicke = dicke;
		_left = left;
	}

	/// <summary>
	/// x must lie within the left..right range given to Messen and linie below LineY.Count;
	/// otherwise the array access throws.
	/// </summary>
	public (double Offset, double Thickness) An(int linie, int x) => (_mitte[linie][x - _left], _dicke[linie][x - _left]);

	public static LinienVerlauf Messen(OcrImage image, DetectedStaff staff, int left, int right, int threshold, int bridge)
	{
		int width = Math.Max(1, right - left + 1);
		double space = staff.StaffSpace;
		// Gleitendes Fenster von etwa zwei Notenabständen je Seite
		int halfWindow = Math.Max(4, (int)Math.Round(space * 2.0));
		// Nur Läufe bis zu einem Drittel Notenabstand (mindestens zwei Pixel) gelten als Linienstück
		double maxWidth = Math.Max(2.0, space / 3.0);
		int gap = Math.Max(2, (int)Math.Round(space * 0.3));
		double[][] mitte = new double[staff.LineY.Count][];
		double[][] dicke = new double[staff.LineY.Count][];
		for (int index = 0; index < staff.LineY.Count; index++)
		{
			double staffY = staff.LineY[index];
			// Je Spalte Versatz und Stärke des nächstgelegenen Linienstücks
			// (null, wo keines gefunden wurde)
			double?[] mitteCol = new double?[width];
			int[] dickeCol = new int[width];
			for (int x = left; x <= right; x++)
			{
				double bestDistance = double.MaxValue;
				int top = Math.Max(0, (int)Math.Round(staffY) - gap);
				int bottom = Math.Min(image.Height - 1, (int)Math.Round(staffY) + gap);
				for (int y = top; y <= bottom; y++)
				{
					if (image.At(x, y) < threshold)
					{
						continue;
					}
					(int upper, int lower) = StaffLineRemover.VerticalRunFor(image, x, y, threshold, bridge);
					double centre = (upper + lower) / 2.0;
					double distance = Math.Abs(centre - staffY);
					// Among the thin runs in the band, the one centred closest to the nominal line
					// wins. Thicker runs leave the column without a measurement.
					if (lower - upper + 1 <= maxWidth && distance < bestDistance)
					{
						bestDistance = distance;
						mitteCol[x - left] = centre - staffY;
						dickeCol[x - left] = lower - upper + 1;
					}
					y = lower;
				}
			}
			// Gesamtmedian als Rückfall für Spalten mit zu wenigen Messwerten im Fenster
			List<double> overall = [];
			List<double> thicknesses = [];
			for (int i = 0; i < width; i++)
			{
				if (mitteCol[i] == null) continue;
				overall.Add(mitteCol[i]!.Value);
				thicknesses.Add(dickeCol[i]);
			}
			overall.Sort();
			thicknesses.Sort();
			// For even counts the upper middle element is used. A line with no measurements gets
			// offset 0 and the staff's line thickness, at least 1.
			double overallMedian = overall.Count == 0 ? 0.0 : overall[overall.Count / 2];
			double overallThickness = thicknesses.Count == 0
				? Math.Max(1.0, staff.LineThickness)
				: thicknesses[thicknesses.Count / 2];
			mitte[index] = new double[width];
			dicke[index] = new double[width];
			List<double> window = [];
			List<double> windowThicknesses = [];
			for (int i = 0; i < width; i++)
			{
				window.Clear();
				windowThicknesses.Clear();
				for (int j = Math.Max(0, i - halfWindow); j <= Math.Min(width - 1, i + halfWindow); j++)
				{
					if (mitteCol[j] == null) continue;
					window.Add(mitteCol[j]!.Value);
					windowThicknesses.Add(dickeCol[j]);
				}
				// Columns with fewer than halfWindow/2 measured neighbours use the line-wide
				// medians; for example, halfWindow 20 needs 10.
				if (window.Count < halfWindow / 2)
				{
					mitte[index][i] = overallMedian;
					dicke[index][i] = overallThickness;
					continue;
				}
				window.Sort();
				windowThicknesses.Sort();
				// Offset and thickness medians are taken separately and may come from different
				// columns.
				mitte[index][i] = window[window.Count / 2];
				dicke[index][i] = windowThicknesses[windowThicknesses.Count / 2];
			}
		}
		return new LinienVerlauf(mitte, dicke, left);
	}
}
