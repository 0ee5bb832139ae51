namespace Wellavik.PDFTools.Music;

/// <summary>
/// Abstraktes Basis aller Stimmelemente.
/// </summary>
public abstract class MusicElement
{
	/// <summary>Spieldauer.</summary>
	public NoteDuration Duration { get; init; } = new(DurationValue.Quarter, 0);

	/// <summary>Vortragszeichen/dynamischer Pegel.</summary>
	public DynamicLevel Dynamic { get; init; }

	/// <summary>Gabel (Crescendo/Decrescendo).</summary>
	public WedgeMode Wedge { get; init; }

	/// <summary>Spielanweisung.</summary>
	public OttavaMode Ottava { get; init; }

	/// <summary>Pedalmodus.</summary>
	public PedalMode Pedal { get; init; }

	/// <summary>Atemzeichen nach dem Element.</summary>
	public bool BreathAfter { get; init; }

	/// <summary>Tempo (BPM).</summary>
	public double TempoBpm { get; init; }

	/// <summary>Vortragsbezeichnung.</summary>
	public TempoRamp TempoRamp { get; init; }

	/// <summary>Element ausgeblendet.</summary>
	public bool Hidden { get; init; }

	/// <summary>Zeitmultiplikator — triplet multipliziert sich bei Schachtelung.</summary>
	public double TupletTimeFactor => Tuplets.Aggregate(1d, (acc, t) => acc * t.TimeFactor);

	/// <summary>Tuplets.</summary>
	public IReadOnlyList<TupletSpan> Tuplets { get; init; } = Array.Empty<TupletSpan>();

	/// <summary>Richtungen.</summary>
	public IReadOnlyList<MusicDirection> Directions { get; init; } = Array.Empty<MusicDirection>();
}
