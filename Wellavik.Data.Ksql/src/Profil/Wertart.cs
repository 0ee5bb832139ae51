/*
 * Byte-sized kinds assigned by Typangabe: ArtVon picks scalar kinds, Zeile and Sammlung the last
 * three.
 */
namespace Wellavik.Data.Ksql.Profil;

internal enum Wertart : byte
{
    Text,
    Wahr,
    Byte,
    Kurz,
    Ganz,
    Lang,
    Einfach,
    Doppelt,
    Dezimal,
    Zeitpunkt,
    MitVersatz,
    Uhrzeit,
    Kennung,
    Bytes,
    Intervall,
    Dezimalgleitkomma,
    Zeile,
    Feld,
    Multimenge,
}
