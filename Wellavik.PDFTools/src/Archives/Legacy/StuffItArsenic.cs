using System;

namespace Wellavik.PDFTools.Archives.Legacy
{
    /// <summary>
    /// Die StuffIt-Methode 15 ("Arsenic"). Das Verfahren ist nicht umgesetzt: ein solcher Eintrag wird
    /// mit einer Meldung abgelehnt.
    /// </summary>
    internal static class StuffItArsenic
    {
        public static byte[] Entpacke(byte[] gepackt, int n)
            => throw new NotSupportedException("Die StuffIt-Methode 15 (Arsenic) ist nicht umgesetzt.");
    }
}
