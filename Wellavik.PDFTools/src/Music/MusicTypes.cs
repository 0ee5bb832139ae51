/*
 * Defines immutable records for a playback result (tones, tempo changes, pedal events, total
 * length in quarters, measure order and a report) and for a volta bracket, plus static helpers for
 * jump marks. The helpers map a mark to display text, tell segno and coda signs apart from text
 * marks, parse free text into a mark and detect repeat barlines. Parsing reduces the text to
 * lowercase letters, splits off an "al fine" or "al coda" suffix, then matches what remains.
 */
namespace Wellavik.PDFTools.Music;

#region Value Records

/// <summary>Ton der Wiedergabe.</summary>
public sealed record PlaybackTone(int PartIndex, int StaffIndex, double StartQuarters, double DurationQuarters, int MidiNumber, int Velocity);

/// <summary>Tempowechsel der Wiedergabe.</summary>
public sealed record PlaybackTempoChange(double AtQuarters, double Bpm);

/// <summary>Pedalereignis der Wiedergabe.</summary>
public sealed record PlaybackPedal(int PartIndex, double AtQuarters, bool Down);

/// <summary>Ergebnis der Wiedergabe.</summary>
public sealed record PlaybackResult(
 System.Collections.Generic.IReadOnlyList<PlaybackTone> Tones,
 System.Collections.Generic.IReadOnlyList<PlaybackTempoChange> Tempos,
 System.Collections.Generic.IReadOnlyList<PlaybackPedal> Pedals,
 double TotalQuarters,
 System.Collections.Generic.IReadOnlyList<int> MeasureOrder,
 PlaybackReport Report);

/// <summary>Volta — Wiederholungs-Klammer.</summary>
public sealed record Volta(string Numbers, VoltaPosition Position)
{
	/// <summary>Klammer ohne schließenden Haken.</summary>
	public bool OpenEnd { get; init; }
}

/// <summary>Jump-Mark: Coda, Fine, Da-Capo, Segno etc.</summary>
public static class MusicJumps
{
	/// <summary>Anzeigetext des Sprungzeichens.</summary>
	public static string TextFor(JumpMark mark) => mark switch
	{
		JumpMark.ToCoda => "To Coda",
		JumpMark.Fine => "Fine",
		JumpMark.DaCapo => "D.C.",
		JumpMark.DaCapoAlFine => "D.C. al Fine",
		JumpMark.DaCapoAlCoda => "D.C. al Coda",
		JumpMark.DalSegno => "D.S.",
		JumpMark.DalSegnoAlFine => "D.S. al Fine",
		JumpMark.DalSegnoAlCoda => "D.S. al Coda",
		_ => string.Empty
	};

	/// <summary>Sprungzeichen — entweder Segno-Symbol oder Coda-Glyph.</summary>
	public static bool IsSign(JumpMark mark) => mark == JumpMark.Segno || mark == JumpMark.Coda;

	/// <summary>Liest ein Sprungzeichen aus Freitext.</summary>
	public static bool TryParseText(string text, out JumpMark mark)
	{
		// The out value is set before any return, so every false result leaves it at None.
		mark = JumpMark.None;
		if (text is null) return false;
		var t = new System.Text.StringBuilder(text.Length);
		// Only letters survive, lowercased invariantly, so "D.C. al Fine" becomes "dcalfine" and
		// "Da Capo" becomes "dacapo"; dots, spaces and digits are dropped.
		foreach (var c in text) if (char.IsLetter(c)) t.Append(char.ToLowerInvariant(c));
		var s = t.ToString();
		bool fine = s.EndsWith("alfine", StringComparison.Ordinal);
		bool coda = s.EndsWith("alcoda", StringComparison.Ordinal);
		// Both suffixes are six letters, so one slice removes either: "dsalcoda" leaves core "ds"
		// with coda true; plain "fine" does not end in "alfine" and stays whole.
		var core = fine ? s[..^6] : coda ? s[..^6] : s;
		// The core picks the family and the suffix flags pick the variant; any unmatched core,
		// including an empty one, yields None.
		mark = core switch
		{
			"dacapo" or "dc" => !fine && !coda ? JumpMark.DaCapo
				: fine ? JumpMark.DaCapoAlFine : JumpMark.DaCapoAlCoda,
			"dalsegno" or "ds" => !fine && !coda ? JumpMark.DalSegno
				: fine ? JumpMark.DalSegnoAlFine : JumpMark.DalSegnoAlCoda,
			"fine" => JumpMark.Fine,
			"tocoda" => JumpMark.ToCoda,
			_ => JumpMark.None
		};
		// Segno and Coda are never produced here, since no core maps to them.
		return mark != JumpMark.None;
	}

	/// <summary>Taktstrich mit Wiederholungspunkten?</summary>
	public static bool HasRepeatDots(BarlineStyle style) =>
		style is BarlineStyle.RepeatStart or BarlineStyle.RepeatEnd;
}
#endregion
