using Wellavik.PDFTools.Music;
using Wellavik.PDFTools.Ocr;

namespace Wellavik.PDFTools.MusicOcr;

/// <summary>Liest Schlüssel, Vorzeichnung und Taktart am Anfang eines Systems.</summary>
internal static class StaffHeaderReader
{
	private const double ClefStartReach = 4.5;
	private const double ClefMaxWidth = 5.0;
	private const double FlatBoxOffset = 1.1;

	/// <summary>
	/// Candidates are limited to centres within 2.5 spaces of the outer lines and sorted left to
	/// right. The first candidate that classifies as a clef near the staff start decides the
	/// header.
	/// </summary>
	public static ReadStaffHeader Read(OcrImage withoutLines, DetectedStaff staff, MusicRecognitionOptions options)
	{
		double space = staff.StaffSpace;
		OcrImage headerImage = WithoutSystemStroke(withoutLines, staff, options.InkThreshold);
		IReadOnlyList<MusicSymbolCandidate> candidates = MusicSymbolFinder.Find(headerImage, staff, options)
			.Where(c => c.CentreY >= staff.TopLineY - space * 2.5 && c.CentreY <= staff.BottomLineY + space * 2.5)
			.OrderBy(c => c.Box.X)
			.ToList();

		for (int i = 0; i < candidates.Count; i++)
		{
			// Candidates are sorted by X, so once one starts more than 4.5 spaces right of the
			// staff start, no later one can be the clef.
			if (candidates[i].Box.X > staff.Left + ClefStartReach * space)
			{
				break;
			}
			// Barlinien und kompakte Taktziffern können die Form eines kurzen Schlüssels haben
			if (TimeSignatureReader.LiesBei(headerImage, staff, candidates, candidates[i].Box.X - 1,
				options.InkThreshold, auchUngelesen: false) != null)
			{
				break;
			}
			Clef? clef = Classify(candidates[i].Box, staff);
			if (clef == null)
			{
				// Marks that are not a clef are skipped and do not end the search.
				continue;
			}
			double clefEnd = HeaderEnd(candidates, i, staff);
			KeySignature? key = ReadKey(headerImage, candidates, staff, clef.Value, clefEnd,
				options.InkThreshold, out double keyEnd);
			double headerEnd = key == null ? clefEnd : keyEnd;
			// Ohne erkanntes Vorzeichenfeld folgt eine Taktart oft direkt auf den Schlüssel
			ReadTimeSignature? timeFromHeader = TimeSignatureReader.LiesBei(headerImage, staff, candidates,
				headerEnd, options.InkThreshold, auchUngelesen: true);
			// The header ends at the first column after the time signature, or at the clef or key
			// end if there is none.
			return new ReadStaffHeader(clef, key, timeFromHeader?.Time,
				timeFromHeader == null ? headerEnd : timeFromHeader.Right + 1, timeFromHeader);
		}
		// Ohne erkannten Schlüssel kann der Kopfbereich dennoch eine Taktart enthalten
		ReadTimeSignature? directTime = TimeSignatureReader.LiesBei(headerImage, staff, candidates,
			staff.Left, options.InkThreshold, auchUngelesen: false);
		// Without a clef or time signature the header is empty and ends at staff.Left.
		return new ReadStaffHeader(null, null, directTime?.Time,
			directTime == null ? staff.Left : directTime.Right + 1, directTime);
	}

	// Senkrechte Systemstriche am Systemanfang werden für die Kopfzeilen-Analyse herausgelöst
	private static OcrImage WithoutSystemStroke(OcrImage image, DetectedStaff staff, int threshold)
	{
		double space = staff.StaffSpace;
		// Only columns from half a space left to 0.8 spaces right of the staff start are searched,
		// and only runs of at least 8 spaces count. For example, space 10 gives columns Left-5 to
		// Left+8 and runs of 80 px or more.
		int from = Math.Max(0, (int)Math.Floor(staff.Left - space * 0.5));
		int to = Math.Min(image.Width - 1, (int)Math.Ceiling(staff.Left + space * 0.8));
		int minRun = (int)Math.Ceiling(space * 8);
		byte[]? result = null;
		for (int x = from; x <= to; x++)
		{
			int runStart = -1;
			// Running to y == Height treats the bottom edge as background, so a run that reaches
			// the last row is still closed and measured.
			for (int y = 0; y <= image.Height; y++)
			{
				bool ink = y < image.Height && image.At(x, y) >= threshold;
				if (ink && runStart < 0)
				{
					runStart = y;
				}
				else if (!ink && runStart >= 0)
				{
					if (y - runStart >= minRun)
					{
						// The image is copied only at the first stroke found; with none, the input
						// instance itself is returned.
						result ??= (byte[])image.Ink.Clone();
						for (int yy = runStart; yy < y; yy++)
						{
							result[yy * image.Width + x] = 0;
						}
					}
					runStart = -1;
				}
			}
		}
		return result == null ? image : new OcrImage(image.Width, image.Height, result);
	}

	/// <summary>
	/// Rechtes Ende des Schlüssels; unmittelbar anschließende kleine Zeichen (höchstens 0,8
	/// Notenabstände breit und hoch) werden mitgezählt.
	/// </summary>
	private static double HeaderEnd(IReadOnlyList<MusicSymbolCandidate> candidates, int clefIndex, DetectedStaff staff)
	{
		double space = staff.StaffSpace;
		double end = (double)candidates[clefIndex].Box.X + candidates[clefIndex].Box.Width;
		foreach (MusicSymbolCandidate candidate in candidates.Skip(clefIndex + 1))
		{
			// For example, with space 10 and the clef ending at 120, a small mark must start by
			// 126 to be counted.
			if (candidate.Box.X > end + space * 0.6)
			{
				break;
			}
			if (candidate.WidthInSpaces > 0.8)
			{
				break;
			}
			if (candidate.HeightInSpaces > 0.8)
			{
				break;
			}
			end = Math.Max(end, candidate.Box.X + candidate.Box.Width);
		}
		return end;
	}

	/// <summary>Liest Kreuze oder Bes in Folge ab dem Schlüssel als Vorzeichnung.</summary>
	private static KeySignature? ReadKey(OcrImage image, IReadOnlyList<MusicSymbolCandidate> candidates,
		DetectedStaff staff, Clef clef, double clefEnd, int threshold, out double end)
	{
		double space = staff.StaffSpace;
		// end keeps clefEnd unless a key is returned.
		end = clefEnd;
		List<MusicSymbolCandidate> accidentals = [];
		double expectedX = clefEnd;
		bool timeSignatureFound = false;
		foreach (MusicSymbolCandidate candidate in candidates.Where(c => c.Box.X >= clefEnd).OrderBy(c => c.Box.X))
		{
			// Die Vorzeichen folgen mit höchstens 1,2 Notenabständen Lücke aufeinander
			if (candidate.Box.X > expectedX + space * 1.2)
			{
				break;
			}
			if (candidate.WidthInSpaces < 0.5 && candidate.HeightInSpaces < 0.5)
			{
				// Specks under half a space in both directions do not advance expectedX, so they
				// neither break nor extend the sequence.
				continue;
			}
			// Ein Zeichen außerhalb der Maße eines Vorzeichens beendet die Folge; ist es weder
			// Taktangabe noch Beginn einer Taktart, gilt die Folge nicht als Vorzeichnung
			if (candidate.WidthInSpaces is < 0.55 or > 1.4 || candidate.HeightInSpaces is < 1.9 or > 3.2)
			{
				timeSignatureFound = !IstTaktangabe(candidate, staff) &&
									 TimeSignatureReader.LiesBei(image, staff, candidates,
										 candidate.Box.X - 1, threshold, auchUngelesen: false) == null;
				break;
			}
			accidentals.Add(candidate);
			expectedX = candidate.Box.X + candidate.Box.Width;
		}
		if (accidentals.Count == 0 || timeSignatureFound)
		{
			return null;
		}
		List<double> steps = accidentals.Select(c => staff.StepsAboveBottomLine(c.CentreY)).ToList();
		// The same count is tried as sharps and as flats. For flats, the measured steps are first
		// lowered by FlatBoxOffset, because a flat's stem lifts its box centre above the step it
		// marks.
		bool sharp = Passt(steps, new KeySignature(accidentals.Count), clef, 0);
		bool flat = Passt(steps, new KeySignature(-accidentals.Count), clef, FlatBoxOffset);
		// If both layouts fit, or neither does, no key is reported rather than a guessed one.
		if (sharp == flat)
		{
			return null;
		}
		// On success the header continues after the right edge of the last accidental.
		end = expectedX;
		return sharp ? new KeySignature(accidentals.Count) : new KeySignature(-accidentals.Count);
	}

	/// <summary>Eine Taktangabe ist etwa so hoch wie das System und liegt mittig darauf.</summary>
	private static bool IstTaktangabe(MusicSymbolCandidate candidate, DetectedStaff staff)
	{
		double height = candidate.HeightInSpaces;
		// The height must be close to the 4 spaces of the staff, and the centre must lie within
		// 0.6 steps of step 4.
		return height is >= 3.7 and <= 4.4 &&
			   Math.Abs(staff.StepsAboveBottomLine(candidate.CentreY) - 4.0) <= 0.6;
	}

	/// <summary>Passt die gemessenen Kopflagen zu einer Vorzeichenfolge auf diesem Schlüssel?</summary>
	private static bool Passt(IReadOnlyList<double> gemessen, KeySignature key, Clef clef, double versatz)
	{
		IReadOnlyList<int> expected = KeySignatureLayout.StaffSteps(key, clef);
		// Steps are compared pairwise in order with 0.8 steps tolerance; a different count fails
		// at once.
		if (expected.Count != gemessen.Count)
		{
			return false;
		}
		for (int i = 0; i < expected.Count; i++)
		{
			if (Math.Abs(gemessen[i] - versatz - expected[i]) > 0.8)
			{
				return false;
			}
		}
		return true;
	}

	private static Clef? Classify(OcrBox box, DetectedStaff staff)
	{
		double space = staff.StaffSpace;
		double heightInSpaces = box.Height / space;
		double widthInSpaces = box.Width / space;
		// Überstand über die oberste bzw. unter die unterste Systemlinie in Notenabständen
		double centreSteps = (staff.TopLineY - box.Y) / space;
		double bottomSteps = (box.Y + box.Height - 1 - staff.BottomLineY) / space;
		// Boxes narrower than 1.2 or wider than ClefMaxWidth spaces are never clefs.
		if (widthInSpaces is < 1.2 or > ClefMaxWidth)
		{
			return null;
		}
		// Der Violinschlüssel ragt oben und unten über das System hinaus
		if (heightInSpaces is >= 5.5 and <= 9.0 && centreSteps >= 0.6 && bottomSteps >= 0.6)
		{
			return Clef.Treble;
		}
		// A tenor clef starts at least 0.6 spaces above the top line and ends at least 0.5 spaces
		// above the bottom line.
		if (heightInSpaces is >= 3.4 and <= 5.0 && centreSteps >= 0.6 && bottomSteps <= -0.5)
		{
			return Clef.Tenor;
		}
		if (heightInSpaces is >= 3.4 and <= 5.0 && centreSteps is >= -0.4 and <= 0.5)
		{
			// Alto and bass both start near the top line. One that ends within 0.25 spaces of the
			// bottom line, or below it, is alto; a shorter one is bass.
			return bottomSteps >= -0.25 ? Clef.Alto : Clef.Bass;
		}
		return null;
	}
}
