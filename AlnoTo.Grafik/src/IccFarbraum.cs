namespace AlnoTo.Grafik;

/// <summary>
/// Ein durch ein ICC-Profil beschriebener Farbraum.
/// </summary>
/// <param name="Profil">Die Bytes des ICC-Profils.</param>
/// <param name="AnzahlKomponenten">Anzahl der Farbkanaele des Profils.</param>
/// <param name="Ersatz">Der Farbraum, auf den ohne Profil zurueckgegriffen wird, oder <see langword="null"/>.</param>
public sealed record IccFarbraum(byte[] Profil, int AnzahlKomponenten, Farbraum? Ersatz) : Farbraum
{
    public override int Komponenten => AnzahlKomponenten;
}
