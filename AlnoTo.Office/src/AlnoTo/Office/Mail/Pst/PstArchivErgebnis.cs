/*
 * Immutable value record of three counts (Archiviert, Uebrig, ZuGross) plus a Datei string;
 * equality compares all four.
 */
using System;

namespace AlnoTo.Office.Mail.Pst
{
    public sealed record PstArchivErgebnis(int Archiviert, int Uebrig, int ZuGross, String Datei)
    {
    }
}
