namespace AlnoTo.Kompression;

/// <summary>
/// Kodiert die Ressourcen-Grenzen für die Archiv-Entpackung.
/// Expliziter Aufruf an der Grenze – nicht implizit im
/// Archiv-Handler.
/// Der Handler kennt seine Grenzen nicht – er wird hineingegeben.
/// </summary>
public sealed record class ArchivGrenzen(
    long MaxBytes,
    int MaxEintraege,
    long MaxBytesJeEintrag,
    int MaxPfadlaenge = 260);
