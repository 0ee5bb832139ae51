using System;
using System.Collections.Generic;
using System.Text.Json;

namespace AlnoTo.Layout.Vorlagen
{
	/// <summary>
	/// Ein oeffentlicher Datenknoten als neutraler, versionsstabiler Uebergabevertrag.
	/// </summary>
	public interface IDatenKnoten
	{
		/// <summary>
		/// Strukturname des Knotens.
		/// </summary>
		string Name { get; }

		/// <summary>
		/// Attribute als neutraler, reiner Lesezugriff.
		/// </summary>
		IReadOnlyDictionary<string, DatenWert> Attribute { get; }

		/// <summary>
		/// Knoteninhalt als neutrales Wertobjekt.
		/// </summary>
		DatenWert Inhalt { get; }

		/// <summary>
		/// Uebergeordneter Datenknoten; null auf der Wurzel.
		/// </summary>
		IDatenKnoten Eltern { get; }

		/// <summary>
		/// Kindknoten als neutraler, reiner Lesezugriff.
		/// </summary>
		IReadOnlyList<IDatenKnoten> Kinder { get; }
	}
}
