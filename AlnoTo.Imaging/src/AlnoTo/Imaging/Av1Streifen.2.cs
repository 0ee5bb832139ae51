using AlnoTo.Kompression;

namespace AlnoTo.Imaging;

/// <summary>Beginn und Ende eines Streifens sowie Ende der Ebene fuer die Schleifenrestaurierung (Kapitel 7.17).</summary>
public readonly record struct Av1Streifen(
    int StreifenAnfang,
    int StreifenEnde,
    int EbeneEndeX,
    int EbeneEndeY);
