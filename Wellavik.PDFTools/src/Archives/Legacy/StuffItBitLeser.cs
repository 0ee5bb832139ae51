using System.IO;

namespace Wellavik.PDFTools.Archives.Legacy
{
    /// <summary>
    /// Bitleser der StuffIt-Entpacker: liest jedes Byte vom niedrigsten Bit an (Methode 13) oder vom
    /// hoechsten (Methode 3). Mehrbitige Werte setzen sich in derselben Richtung zusammen.
    /// </summary>
    internal sealed class StuffItBitLeser
    {
        private readonly byte[] _daten;
        private readonly bool _niedrigstwertigZuerst;
        private long _stelle;

        public StuffItBitLeser(byte[] daten, bool niedrigstwertigZuerst)
        {
            _daten = daten;
            _niedrigstwertigZuerst = niedrigstwertigZuerst;
        }

        /// <summary>Das naechste Bit.</summary>
        public int Bit()
        {
            long b = _stelle >> 3;
            if (b >= _daten.Length)
            {
                throw new InvalidDataException("Der StuffIt-Datenstrom endet vor seinem Inhalt.");
            }
            int versatz = (int)(_stelle & 7);
            _stelle++;
            return _niedrigstwertigZuerst ? (_daten[b] >> versatz) & 1 : (_daten[b] >> (7 - versatz)) & 1;
        }

        /// <summary>Die naechsten <paramref name="anzahl"/> Bits (hoechstens 31) als Zahl.</summary>
        public int Bits(int anzahl)
        {
            int wert = 0;
            for (int i = 0; i < anzahl; i++)
            {
                wert = _niedrigstwertigZuerst ? wert | Bit() << i : wert << 1 | Bit();
            }
            return wert;
        }
    }
}
