using System.Collections.Generic;

namespace Wellavik.Data.Sqlite.Sql;

/// <summary>Eine Anweisung: entweder eine Abfrage oder ein Schreibvorgang.</summary>
internal abstract class Anweisung
{
	#region Eigenschaften

	/// <summary>Stelle im SQL-Text, an der die Anweisung beginnt.</summary>
	internal int Start
	{
		get;
		set;
	}

	/// <summary>Stelle im SQL-Text, an der die Anweisung endet.</summary>
	internal int Ende
	{
		get;
		set;
	}

	#endregion
}

/// <summary>Eine Ergebnisspalte.</summary>
internal sealed class Ergebnisspalte
{
	#region Eigenschaften

	/// <summary>Der Ausdruck dazu.</summary>
	internal Ausdruck Ausdruck {
		// Settable because binding may return a different node, which must be stored back.
		get; set;
	}

	/// <summary>Der Alias: hinter einem AS oder hinter dem Ausdruck.</summary>
	internal string Alias {
		get;
		init;
	}

	/// <summary>Der Name der Spalte.</summary>
	internal string Name { get; init; } = string.Empty;

	/// <summary>Das ist ein Sternchen.</summary>
	internal bool Stern {
		get;
		init;
	}

	/// <summary>Der Tabellenname vor .* ist optional.</summary>
	internal string SternTabelle {
		get;
		init;
	}

	/// <summary>Anfang des Ausdrucks im SQL-Text.</summary>
	internal int Start {
		get;
		init;
	}
	#endregion
}

/// <summary>Ein Sortierschlüssel.</summary>
internal sealed class Sortierung
{
	#region Eigenschaften

	/// <summary>Der Ausdruck dazu.</summary>
	internal Ausdruck Ausdruck {
		// Settable so the bound node can replace the parsed one.
		get; set;
	}

	/// <summary>Wird absteigend sortiert?</summary>
	internal bool Absteigend {
		get;
		init;
	}
	#endregion

	#region Eigenschaften

	/// <summary>Kommt Null vor allen anderen Werten?</summary>
	internal bool? NullZuerst
	{
		// Three states: true, false, or null when the statement leaves it open.
		get;
		init;
	}

	#endregion
}

/// <summary>Ein Quell-Name im FROM.</summary>
internal sealed class Quellelement
{
	#region Eigenschaften

	/// <summary>Die Schema-Bezeichnung.</summary>
	internal string Schema {
		get;
		init;
	}

	/// <summary>Der Name.</summary>
	internal string Name { get; init; } = string.Empty;

	/// <summary>Der Alias.</summary>
	internal string Alias {
		get;
		init;
	}

	/// <summary>Die Argumente einer Tabellenfunktion.</summary>
	internal List<Ausdruck>? Argumente {
		get;
		init;
	}

	/// <summary>Welche Verknüpfung kommt davor?</summary>
	internal Verknuepfungsart Art {
		get;
		init;
	}

	/// <summary>Welche Bedingung ist da?</summary>
	internal Ausdruck Bedingung {
		// Settable so the bound condition can replace the parsed one.
		get;
		set;
	}

	/// <summary>Die zu vergleichenden Spalten.</summary>
	internal List<string> Using {
		get;
		init;
	}

	/// <summary>Der zu benutzende Index.</summary>
	internal string? Indiziert {
		get;
		init;
	}
	#endregion
	#region Eigenschaften

	/// <summary>Stelle in der SQL-Anweisung.</summary>
	internal int Start
	{
		get;
		init;
	}

	#endregion
}

/// <summary>Eine Abfrage mit SELECT.</summary>
internal sealed class Auswahl : Anweisung
{
	#region Eigenschaften

	/// <summary>Wurde hinter dem SELECT DISTINCT gefunden?</summary>
	internal bool Distinct {
		get;
		init;
	}

	/// <summary>Liste der Ergebnisspalten.</summary>
	internal List<Ergebnisspalte> Spalten {
		// Never null; the list is filled in place.
		get;
	} = new List<Ergebnisspalte>();

	/// <summary>Das WHERE.</summary>
	internal Ausdruck Wo {
		// Settable, like the other clause expressions, so binding can store its replacement.
		get;
		set;
	}

	/// <summary>Das GROUP BY.</summary>
	internal List<Ausdruck> Gruppe {
		get;
	} = new List<Ausdruck>();

	/// <summary>Das HAVING: geprüft nach der Gruppierung.</summary>
	internal Ausdruck Habend {
		get;
		set;
	}

	/// <summary>Das ORDER BY.</summary>
	internal List<Sortierung> Ordnung {
		get;
	} = new List<Sortierung>();

	/// <summary>Das LIMIT.</summary>
	internal Ausdruck Limit {
		// Settable so the bound expression can replace the parsed one.
		get;
		set;
	}

	/// <summary>Das OFFSET.</summary>
	internal Ausdruck Versatz {
		get;
		set;
	}

	/// <summary>Die Liste der Quellen im FROM.</summary>
	internal List<Quellelement> Quellen {
		get;
	} = new List<Quellelement>();
	#endregion
}

/// <summary>Eine PRAGMA-Anweisung.</summary>
internal sealed class Pragmaanweisung : Anweisung
{
	#region Eigenschaften

	/// <summary>Der Schemaname.</summary>
	internal string? Schema {
		get;
		init;
	}

	/// <summary>Das Argument.</summary>
	internal string? Argument {
		get;
		init;
	}

	/// <summary>Das Argument wurde mit einem Gleichheitszeichen zugewiesen.</summary>
	internal bool Zuweisung {
		get;
		init;
	}

	/// <summary>Der Name des Pragmas – so geschrieben wie in der Anweisung.</summary>
	internal string Name
	{
		// Kept with its original spelling, so any comparison has to handle case itself.
		get;
		init;
	} = string.Empty;

	#endregion
}

/// <summary>Eine Schreibanweisung.</summary>
internal sealed class Schreibanweisung : Anweisung
{
	/// <summary>Das Schlüsselwort.</summary>
	internal string Verb {
		get;
		init;
	}
		= string.Empty;
}

/// <summary>Transaktionssteuerung.</summary>
internal sealed class Transaktionsanweisung : Anweisung
{
	#region Eigenschaften

	/// <summary>BEGIN, COMMIT oder ROLLBACK.</summary>
	internal Transaktionsart Art {
		get;
		init;
	}

	/// <summary>Der Name des Sicherungspunkts.</summary>
	internal string? Name {
		get;
		init;
	}

	#endregion
}

/// <summary>`Explain`.</summary>
internal sealed class Planerklaerung : Anweisung
{
	#region Eigenschaften

	/// <summary>Die erklärte Abfrage.</summary>
	internal Auswahl Auswahl {
		get;
		init;
	}
	#endregion
}

/// <summary>Eine ATTACH-Anweisung.</summary>
internal sealed class Anhaengen : Anweisung
{
	#region Eigenschaften

	/// <summary>Der Schemaname nach AS.</summary>
	internal string? Name {
		// Declared nullable but starts as empty text, so it is null only when set so.
		get;
		init;
	} = string.Empty;

	/// <summary>Der Pfad-Ausdruck.</summary>
	internal Ausdruck Pfad {
		// Settable so the bound path expression can replace the parsed one.
		get;
		set;
	}
	#endregion
}

/// <summary>Eine DETACH-Anweisung.</summary>
internal sealed class Loesen : Anweisung
{
	#region Eigenschaften

	/// <summary>Der Schemaname.</summary>
	internal string Name {
		get;
		init;
	} = string.Empty;
	#endregion
}

/// <summary>
/// Ein `VACUUM [schema] INTO "Datei"`.
/// </summary>
internal sealed class VacuumInto : Anweisung
{
	#region Eigenschaften

	/// <summary>Der Schemaname nach VACUUM.</summary>
	internal string? Schema {
		get;
		init;
	}

	/// <summary>Der Ausdruck für die Zieldatei.</summary>
	internal Ausdruck Ziel {
		// Settable so the bound target expression can replace the parsed one.
		get;
		set;
	}
	#endregion
}
