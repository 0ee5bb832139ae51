using System.Runtime.CompilerServices;


namespace AlnoTo.Layout.Vorlagen;





/// <summary>Sicherheitsgrenzen für die Dokument-Auflösung: maximale Schachtelungstiefe und maximale Knotenzahl einer Datenquelle.</summary>
/// <param name="MaxTiefe">Maximale Schachtelungstiefe der Datenquelle (Standard 256).</param>
/// <param name="MaxKnoten">Maximale Gesamtzahl der Datenknoten einer Quelle (Standard <c>1.000.000</c>).</param>
public sealed record DatenGrenzen(int MaxTiefe = 256, int MaxKnoten = 1_000_000)
{
    /// <summary>Die Vorgabe-Sicherheitsgrenzen (Tiefe 256, eine Million Knoten).</summary>
    public static DatenGrenzen Vorgabe => vorgabe;

    /// <summary>
    /// These values match the parameter defaults, so Vorgabe equals new DatenGrenzen() by record
    /// equality. Change both together.
    /// </summary>
    private static readonly DatenGrenzen vorgabe = new(256, 1_000_000);
}
