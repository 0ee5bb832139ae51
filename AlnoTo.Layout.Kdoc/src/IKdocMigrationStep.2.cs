namespace AlnoTo.Layout.Kdoc;

/// <summary>Ein Schritt der Fortschreibung eines veralteten Behälters in eine neuere Gestalt.</summary>
public interface IKdocMigrationStep
	{
	/// <summary>Die Gestalt, die der Schritt überführt.</summary>
	/// <value>Die Ziffer der Ausgangsgestalt.</value>
	int FromVersion { get; }

	/// <summary>Die Gestalt, in die der Schritt überführt.</summary>
	/// <value>Die Ziffer der gewonnenen Gestalt.</value>
	int ToVersion { get; }

	/// <summary>Schreibt die Teile der veralteten Gestalt bis zur nächsten Stufe fort.</summary>
	/// <param name="parts">Die Teile der veralteten Gestalt, die der Schritt fortschreibt.</param>
	void Upgrade(IDictionary<string, string> parts);
	}
