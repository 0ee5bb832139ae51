namespace AlnoTo.Layout.Web;

/// <summary>
/// Optionen des blätterbaren E-Books am Bildschirm.
/// </summary>
public sealed record BlaetterOptionen
{
	/// <summary>
	/// Titel des E-Books.
	/// </summary>
	public string? Titel { get; init; } = "📖";

	/// <summary>
	/// Sprache des E-Books.
	/// </summary>
	public string? Sprache { get; init; } = "de";

	/// <summary>
	/// Boolescher Schalter Doppelseiten: zwei Seiten nebeneinander.
	/// </summary>
	public bool Doppelseiten { get; init; } = false;

	/// <summary>
	/// Boolescher Schalter TitelseiteEinzeln: die erste Seite steht allein (Default).
	/// </summary>
	public bool TitelseiteEinzeln { get; init; } = true;

	/// <summary>
	/// Boolescher Schalter Vorschaubilder.
	/// </summary>
	public bool Vorschaubilder { get; init; } = true;

	/// <summary>
	/// Boolescher Schalter ExterneVerweiseInNeuemFenster.
	/// </summary>
	public bool ExterneVerweiseInNeuemFenster { get; init; } = true;
}
