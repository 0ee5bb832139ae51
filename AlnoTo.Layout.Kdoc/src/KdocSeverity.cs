namespace AlnoTo.Layout.Kdoc;

/// <summary>Wie schwer ein Befund ist: ein Fehler oder ein Hinweis.</summary>
public enum KdocSeverity
	{
	/// <summary>Ein Hinweis.</summary>
	Warning,

	/// <summary>Ein Fehler.</summary>
	Error
	}
