namespace AlnoTo.Layout.Vorlagen
{
	/// <summary>
	/// Summenaggregation.
	/// </summary>
	public enum SummenArt
	{
		/// <summary>
		/// Summe der numerischen Werte.
		/// </summary>
		Summe,

		/// <summary>
		/// Anzahl der numerischen Eintraege.
		/// </summary>
		Anzahl,

		/// <summary>
		/// Mittelwert der numerischen Werte.
		/// </summary>
		Mittel,

		/// <summary>
		/// Kleinster numerischer Wert.
		/// </summary>
		Min,

		/// <summary>
		/// Groesster numerischer Wert.
		/// </summary>
		Max
	}
}
