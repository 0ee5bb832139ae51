/*
 * A note element that extends the shared element data with pitches and notation details such as
 * articulations, lyrics, tablature and beaming. It can be built empty for object initializers or
 * from a single pitch and a duration. Lowest and highest pitch are read by sorting on the diatonic
 * index, with a fixed fallback when there are no pitches.
 */
namespace Wellavik.PDFTools.Music;

/// <summary>
/// Notenkopf mit Tonhöhe/n, Akzidenzien, Artikulation, Ornamenten und Metadaten.
/// </summary>
public sealed class Note : MusicElement
{
	/// <summary>
	/// With this constructor, Pitches stays empty until set in an initializer.
	/// </summary>
	public Note() { }
	public Note(Pitch pitch, NoteDuration duration)
	{
		// A single-element list; chords need Pitches set through the initializer instead.
		Pitches = [pitch];
		// This replaces the quarter-note default from the base class; init setters are assignable
		// inside the constructor.
		Duration = duration;
	}

	/// <summary>Tonhöhen (Grundton plus Akkordintervalle).</summary>
	public IReadOnlyList<Pitch> Pitches { get; init; } = Array.Empty<Pitch>();

	/// <summary>Zusätzliche Akzidentien pro Akkordton.</summary>
	public IReadOnlyList<Accidental> ChordAccidentals { get; init; } = Array.Empty<Accidental>();

	/// <summary>Schlagzeug-Instrumentenkürzel.</summary>
	public string PercussionId { get; init; } = string.Empty;

	/// <summary>Akkord-Diagramm.</summary>
	public ChordDiagram? ChordDiagram { get; init; }

	/// <summary>Spieltechniken.</summary>
	public IReadOnlyList<PlayingTechnique> Techniques { get; init; } = Array.Empty<PlayingTechnique>();

	/// <summary>Artikulationen.</summary>
	public IReadOnlyList<Articulation> Articulations { get; init; } = Array.Empty<Articulation>();

	/// <summary>Ornamente.</summary>
	public IReadOnlyList<Ornament> Ornaments { get; init; } = Array.Empty<Ornament>();

	/// <summary>Silben.</summary>
	public IReadOnlyList<LyricSyllable> Lyrics { get; init; } = Array.Empty<LyricSyllable>();

	/// <summary>Akkordsymbol.</summary>
	public string ChordSymbol { get; init; } = string.Empty;

	/// <summary>Tabulatur-Positionen.</summary>
	public IReadOnlyList<TabPosition> TabPositions { get; init; } = Array.Empty<TabPosition>();

	/// <summary>Fingersatz.</summary>
	public string Fingering { get; init; } = string.Empty;

	/// <summary>Bezifferter Bass.</summary>
	public IReadOnlyList<string> FiguredBass { get; init; } = Array.Empty<string>();

	/// <summary>Akzidenzien.</summary>
	public Accidental Accidental { get; init; }

	/// <summary>Notenkopftyp.</summary>
	public NoteheadShape Notehead { get; init; }

	/// <summary>Cue-Note.</summary>
	public bool Cue { get; init; }

	/// <summary>Unpitched.</summary>
	public bool Unpitched { get; init; }

	/// <summary>Arpeggio-Zeichen.</summary>
	public ArpeggioMode Arpeggio { get; init; }

	/// <summary>Slide.</summary>
	public SlideMode Slide { get; init; }

	/// <summary>Tremolo-Marke.</summary>
	public TremoloMode Tremolo { get; init; }

	/// <summary>Tremolo-Anzahl Striche.</summary>
	public int TremoloStrokes { get; init; }

	/// <summary>Bindungsstatus.</summary>
	public TieMode Tie { get; init; }

	/// <summary>Balken.</summary>
	public BeamMode Beam { get; init; }

	/// <summary>Vorschlagsnote.</summary>
	public GraceKind Grace { get; init; }

	/// <summary>Halsrichtung nach oben.</summary>
	public bool? StemUp { get; init; }

	/// <summary>Bögen.</summary>
	public SlurMode Slur { get; init; }

	/// <summary>Tiefste Tonhöhe nach Diatonic-Index.</summary>
	public Pitch LowestPitch
	{
		get
		{
			// With no pitches, this returns Pitch(Step.C, 4, 0) rather than letting First() throw.
			if (Pitches.Count == 0) return new Pitch(Step.C, 4, 0);
			// Sorting uses only the diatonic index, so notes sharing a staff step tie; OrderBy is
			// stable, so with C and C-sharp on the same step the one listed first wins.
			return Pitches.OrderBy(p => p.DiatonicIndex).First();
		}
	}

	/// <summary>Höchste Tonhöhe.</summary>
	public Pitch HighestPitch
	{
		get
		{
			// Uses the same fallback as LowestPitch, so an empty note reports equal lowest and
			// highest pitches.
			if (Pitches.Count == 0) return new Pitch(Step.C, 4, 0);
			// On a tie, Last() returns the pitch listed last among those sharing the top diatonic
			// index.
			return Pitches.OrderBy(p => p.DiatonicIndex).Last();
		}
	}
}
