namespace AlnoTo.Formeln;

/// <summary>
/// Eine Funktionsart im Katalog -- Name, Signatur, Erklaerung und Gruppe.
/// </summary>
public sealed record FormelFunktion(string Name, string Signatur, string Beschreibung, string Kategorie);

/// <summary>
/// Der Funktionskatalog -- Gross- und Kleinschreibung sind beim Suchen gleich.
/// </summary>
public static class FormelFunktionen
{
    /// Kennt den Katalog die Funktion.
    public static FormelFunktion? Finde(string name)
        => name is null ? null : Alle.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Alle Funktionsarten in der Reihenfolge der Kategorien.</summary>
    public static IReadOnlyList<FormelFunktion> Alle { get; } =
    [
        // Zahlen
        new("SUM", "SUM(Wert1, [Wert2], …)", "Summe der Zahlen und Bereiche.", "Zahl"),
        new("AVERAGE", "AVERAGE(Wert1, [Wert2], …)", "Mittelwert der Zahlen und Bereiche.", "Zahl"),
        new("MIN", "MIN(Wert1, [Wert2], …)", "Kleinste Zahl.", "Zahl"),
        new("MAX", "MAX(Wert1, [Wert2], …)", "Grösste Zahl.", "Zahl"),
        new("COUNT", "COUNT(Wert1, [Wert2], …)", "Anzahl der Zahlen.", "Zahl"),
        new("ROUND", "ROUND(Zahl, Stellen)", "Rundet auf die Zahl der Nachkommastellen.", "Zahl"),
        new("ABS", "ABS(Zahl)", "Betrag einer Zahl.", "Zahl"),
        new("VLOOKUP", "VLOOKUP(Suchwert, Bereich, Spalte, [Bereich_Verweis])", "Sucht in der ersten Spalte und gibt den Wert der Spalte.", "Zahl"),
        // Logik
        new("IF", "IF(Bedingung, Dann, [Sonst])", "Wählt nach der Bedingung.", "Logik"),
        new("IFS", "IFS(Bedingung1, Wert1, [Bedingung2, Wert2], …)", "Der Wert zur ersten wahren Bedingung.", "Logik"),
        new("SWITCH", "SWITCH(Ausdruck, Wert1, Ergebnis1, …, [Sonst])", "Das Ergebnis zum passenden Wert.", "Logik"),
        new("AND", "AND(Wahrheitswert1, [Wahrheitswert2], …)", "Wahr, wenn alle wahr sind.", "Logik"),
        new("OR", "OR(Wahrheitswert1, [Wahrheitswert2], …)", "Wahr, wenn einer wahr ist.", "Logik"),
        new("NOT", "NOT(Wahrheitswert)", "Kehrt den Wahrheitswert um.", "Logik"),
        // Fehler
        new("IFERROR", "IFERROR(Wert, Ersatz)", "Der Ersatz, wenn der Wert ein Fehler ist.", "Fehler"),
        new("IFNA", "IFNA(Wert, Ersatz)", "Der Ersatz, wenn der Wert #N/A ist.", "Fehler"),
        new("NA", "NA()", "Der Fehlerwert #N/A.", "Fehler"),
        new("ISERROR", "ISERROR(Wert)", "Wahr bei einem Fehlerwert.", "Fehler"),
        new("ISNA", "ISNA(Wert)", "Wahr bei #N/A.", "Fehler"),
        new("ISBLANK", "ISBLANK(Wert)", "Wahr, wenn der Wert leer ist.", "Fehler"),
        new("ISNUMBER", "ISNUMBER(Wert)", "Wahr bei einer Zahl.", "Fehler"),
        new("ISTEXT", "ISTEXT(Wert)", "Wahr bei einem Text.", "Fehler"),
        new("ERROR.TYPE", "ERROR.TYPE(Fehlerwert)", "Die Nummer eines Fehlerwerts.", "Fehler"),
        // Text
        new("LEFT", "LEFT(Text, [Anzahl])", "Die ersten Zeichen.", "Text"),
        new("RIGHT", "RIGHT(Text, [Anzahl])", "Die letzten Zeichen.", "Text"),
        new("MID", "MID(Text, Start, Anzahl)", "Zeichen ab einer Stelle.", "Text"),
        new("LEN", "LEN(Text)", "Die Zahl der Zeichen.", "Text"),
        new("FIND", "FIND(Suchtext, Text, [Start])", "Die Stelle des Suchtexts (mit Gross- und Kleinschreibung).", "Text"),
        new("SEARCH", "SEARCH(Suchtext, Text, [Start])", "Die Stelle des Suchtexts (ohne Gross- und Kleinschreibung).", "Text"),
        new("SUBSTITUTE", "SUBSTITUTE(Text, Alt, Neu, [Vorkommen])", "Ersetzt Text.", "Text"),
        new("CONCATENATE", "CONCATENATE(Text1, [Text2], …)", "Verbindet Texte.", "Text"),
        new("CONCAT", "CONCAT(Text1, [Text2], …)", "Verbindet Texte und Bereiche.", "Text"),
        new("TEXTJOIN", "TEXTJOIN(Trenner, Leere_auslassen, Text1, …)", "Verbindet Texte mit einem Trenner.", "Text"),
        new("TRIM", "TRIM(Text)", "Entfernt überzählige Leerzeichen.", "Text"),
        new("UPPER", "UPPER(Text)", "In Grossbuchstaben.", "Text"),
        new("LOWER", "LOWER(Text)", "In Kleinbuchstaben.", "Text"),
        new("TEXT", "TEXT(Wert, Format)", "Ein Wert als Text nach einem Zahl- oder Datumsmuster.", "Text"),
        // Datum
        new("DATE", "DATE(Jahr, Monat, Tag)", "Ein Datum.", "Datum"),
        new("YEAR", "YEAR(Datum)", "Das Jahr.", "Datum"),
        new("MONTH", "MONTH(Datum)", "Der Monat.", "Datum"),
        new("DAY", "DAY(Datum)", "Der Tag.", "Datum"),
        new("EDATE", "EDATE(Datum, Monate)", "Das Datum um Monate verschoben.", "Datum"),
        new("DATEDIF", "DATEDIF(Beginn, Ende, Einheit)", "Abstand in Jahren (\"Y\"), Monaten (\"M\") oder Tagen (\"D\").", "Datum"),
        new("TODAY", "TODAY()", "Das heutige Datum.", "Datum"),
        new("NOW", "NOW()", "Datum und Uhrzeit jetzt.", "Datum"),
        new("WEEKDAY", "WEEKDAY(Datum, [Art])", "Der Wochentag als Zahl.", "Datum"),
        new("NETWORKDAYS", "NETWORKDAYS(Beginn, Ende, [Feiertage])", "Die Arbeitstage dazwischen.", "Datum")
    ];
}
