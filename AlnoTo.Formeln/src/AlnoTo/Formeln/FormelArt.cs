/*
 * Byte-backed formula value kinds; Leer is zero, the enum default.
 */
namespace AlnoTo.Formeln;

/// <summary>Wertetyp einer Formel.</summary>
public enum FormelArt : byte {
    Leer,
    Zahl,
    Text,
    Wahrheitswert,
    Datum,
    Fehler
}
