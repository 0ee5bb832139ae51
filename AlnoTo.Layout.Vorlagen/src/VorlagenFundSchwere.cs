using System.Text.Json;

namespace AlnoTo.Layout.Vorlagen
{
	/// <summary>
	/// Der Schweregrad eines Befunds.
	/// </summary>
	public enum VorlagenFundSchwere
	{
		/// <summary>
		/// Fehler.
		/// </summary>
		Fehler,

		/// <summary>
		/// Warnung.
		/// </summary>
		Warnung
	}
}
