namespace AlnoTo.Licensing;

/// <summary>
/// Ergebnis einer Tarifprüfung: gültige <see cref="Editions"/> und <see cref="Limits"/>
/// sowie alle <see cref="Errors"/> auf einmal.
/// </summary>
public sealed record LicenseSpecResult(
    IReadOnlySet<string> Editions,
    IReadOnlyDictionary<string, long> Limits,
    IReadOnlyList<string> Errors)
{
    /// <summary>Ob keine Fehler aufgetreten sind.</summary>
    public bool Ok => Errors.Count == 0;
}
