/*
 * Lists byte-backed filter kinds numbered from zero in declaration order, so reordering members
 * changes their numeric values.
 */
namespace AlnoTo.Formeln;

/// <summary>Filterart.</summary>
public enum FilterArt : byte {
    Enthaelt,
    BeginntMit,
    EndetMit,
    Gleich,
    Ungleich,
    Kleiner,
    KleinerGleich,
    Groesser,
    GroesserGleich,
    Zwischen,
    InListe,
    Leer,
    NichtLeer
}
