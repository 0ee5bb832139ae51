namespace Wellavik.Data.Zugaenge;

/// <summary>Was ein Zugang auf eine Anfrage liefert: die Ergebnismengen, die Meldungen und die Laufzeit.</summary>
public readonly record struct Zugangsergebnis(
    IReadOnlyList<Ergebnismenge> Ergebnismengen,
    IReadOnlyList<Zugangsmeldung> Meldungen,
    TimeSpan Laufzeit);

/// <summary>Eine Ergebnismenge: die Spaltennamen und die Zeilen als Text; <see langword="null"/> ist ein fehlender Wert.</summary>
public sealed record Ergebnismenge(
    IReadOnlyList<string> Spalten,
    IReadOnlyList<IReadOnlyList<string?>> Zeilen);

/// <summary>Eine Meldung des Dienstes: die optionale Nummer, der Text und ob sie einen Fehler meldet.</summary>
public sealed record Zugangsmeldung(
    int? Nummer,
    string Text,
    bool IstFehler);

/// <summary>Der Dienst antwortet, aber nicht in der erwarteten Form.</summary>
public sealed class ZugangProtokollException : Exception
{
    public ZugangProtokollException(string message) : base(message) { }

    public ZugangProtokollException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>Der Dienst ist nicht erreichbar oder hat die Anmeldung abgelehnt.</summary>
public sealed class ZugangNichtErreichbarException : Exception
{
    public ZugangNichtErreichbarException(string message) : base(message) { }

    public ZugangNichtErreichbarException(string message, Exception innerException) : base(message, innerException) { }
}
