/*
 * Immutable record of a Pfad string list, a Klasse string and an InGeloeschten flag; equality
 * compares Pfad by list reference.
 */
using System;
using System.Collections.Generic;

namespace AlnoTo.Office.Mail.Pst
{
    public sealed record PstArchivOrdner(IReadOnlyList<String> Pfad, String Klasse, bool InGeloeschten)
    {
    }
}
