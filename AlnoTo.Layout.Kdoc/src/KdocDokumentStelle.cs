namespace AlnoTo.Layout.Kdoc;

/// <summary>Die Stelle im Dokumentenkatalog, an der eine Eigenschaft wirkt.</summary>
public enum KdocDokumentStelle
	{
	/// <summary>Die Anzeigemodus-Stelle des Dokumentenkatalogs (PageMode).</summary>
	Anzeigemodus,
	/// <summary>Die Betrachter-Stelle des Dokumentenkatalogs (ViewerPreferences).</summary>
	Betrachter,
	/// <summary>Die Normkennung-Stelle des Dokumentenkatalogs.</summary>
	Normkennung,
	/// <summary>Die Seitenanordnungs-Stelle des Dokumentenkatalogs (PageLayout).</summary>
	Seitenanordnung,
	/// <summary>Die Notenstelle des Dokumentenkatalogs.</summary>
	Noten
	}
