using System.Collections.Concurrent;
using System.Buffers.Text;

namespace AlnoTo.Layout.Vorlagen
{
	/// <summary>
	/// Die Art des Wertinhalts im Datenstrom.
	/// </summary>
	public enum DatenArt
	{
		/// <summary>
		/// Wert existiert nicht.
		/// </summary>
		Leer,

		/// <summary>
		/// Textinhalt.
		/// </summary>
		Text,

		/// <summary>
		/// Numerischer Inhalt.
		/// </summary>
		Zahl,

		/// <summary>
		/// Datumsinhalt.
		/// </summary>
		Datum,

		/// <summary>
		/// Binaerinhalt.
		/// </summary>
		Bild,

		/// <summary>
		/// Text, der als Verweis interpretiert wird.
		/// </summary>
		Verweis
	}
}
