using System;

namespace Wellavik.PDFTools.Archives.Legacy
{
    /// <summary>
    /// Die festen Codetabellen der StuffIt-Methode 13 (Metacode und die fuenf festen Code-Saetze).
    /// Die Werte liegen aus keiner bereitgestellten Quelle vor und sind hier nicht eingetragen; jeder
    /// Zugriff meldet das, so dass Methode-13-Eintraege nicht entpackt werden.
    /// </summary>
    internal static class StuffIt13Tabellen
    {
        public static int[] MetaCodes => throw Fehlt();

        public static int[] MetaCodeLengths => throw Fehlt();

        public static int[][] FirstCodeLengths => throw Fehlt();

        public static int[][] SecondCodeLengths => throw Fehlt();

        public static int[][] OffsetCodeLengths => throw Fehlt();

        /// <summary>Die Codelaengen eines festen Satzes.</summary>
        public static int[] Laengen(int[] satz) => throw Fehlt();

        private static NotSupportedException Fehlt()
            => new("Die festen Codetabellen der StuffIt-Methode 13 liegen nicht vor; Methode 13 wird nicht entpackt.");
    }
}
