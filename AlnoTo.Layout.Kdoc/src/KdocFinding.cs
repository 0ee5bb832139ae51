namespace AlnoTo.Layout.Kdoc;

/// <summary>Ein Befund der Pruefung eines KDOC-Dokuments oder einer Szene.</summary>
/// <param name="Severity">Schwere des Befunds.</param>
/// <param name="Part">Teil des KDOC-Dokuments, zu dem der Befund gehoert (z.B. <c>document.json</c> oder <c>resources/object_7</c>).</param>
/// <param name="Path">Pfad innerhalb des Teils (leer bei Befunden auf Dokument- oder Teileebene).</param>
/// <param name="Message">Lesbare Beschreibung des Befunds.</param>
public sealed record KdocFinding(
    KdocSeverity Severity,
    string Part,
    string Path,
    string Message) {

    /// <summary>Liefert den Befund als lesbare Zeile.</summary>
    public override string ToString() {
        // Empty parts are left out of the line. For example, Part "resources/object_7" with an
        // empty Path gives "resources/object_7: message", and with both empty only the message
        // remains.
        string position = Part.Length == 0
            ? (Path.Length == 0 ? string.Empty : Path)
            : (Path.Length == 0 ? Part : Part + ", " + Path);
        return position.Length == 0 ? Message : position + ": " + Message;
    }
}
