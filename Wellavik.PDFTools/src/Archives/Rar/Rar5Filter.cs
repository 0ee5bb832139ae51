using System;
using System.Collections.Generic;

namespace Wellavik.PDFTools.Archives.Rar
{
    /// <summary>
    /// Wendet die RAR5-Filter auf entpackte Daten an: Delta bei Tabellen, E8/E8E9 bei x86-Code,
    /// ARM bei ARM-Code.
    /// </summary>
    internal static class Rar5Filter
    {
        /// <summary>
        /// Codes matched in WendeAn. Any other Art leaves its range untouched, because the switch
        /// has no default case.
        /// </summary>
        internal const int Delta = 0, E8 = 1, E8E9 = 2, Arm = 3;
        internal const int HoechstBereich = 4 * 1024 * 1024;

        internal readonly record struct Eintrag(long Anfang, int Laenge, int Art, int Kanaele);

        /// <summary>Wendet jeden Filter auf seinen Bereich <c>[Anfang, Anfang + Laenge)</c> an; Filter außerhalb des Ziels werden übergangen.</summary>
        internal static void WendeAn(byte[] ziel, List<Eintrag> filter)
        {
            foreach (var f in filter)
            {
                // The sum is formed in long, so a huge Anfang cannot wrap past this check. After
                // the check Anfang fits the int cast below.
                if (f.Laenge <= 0 || f.Anfang < 0 || f.Anfang + f.Laenge > ziel.Length)
                {
                    continue;
                }
                int a = (int)f.Anfang;
                switch (f.Art)
                {
                    case E8:
                        // Anfang serves both as the index into ziel and as the file offset the
                        // address arithmetic starts from.
                        WendeE8An(ziel, a, f.Laenge, f.Anfang, 0xE8);
                        break;
                    case E8E9:
                        WendeE8An(ziel, a, f.Laenge, f.Anfang, 0xE9);
                        break;
                    case Arm:
                        WendeArmAn(ziel, a, f.Laenge, f.Anfang);
                        break;
                    case Delta:
                        WendeDeltaAn(ziel, a, f.Laenge, f.Kanaele);
                        break;
                }
            }
        }

        /// <summary>
        /// E8/E8E9: x86-Sprungziele werden von relativ auf absolut abgeändert — denn zwei <c>E8</c>
        /// mit demselben Ziel dürfen sich komprimieren, die Ziele selbst liegen aber nicht nahe
        /// beieinander. Die Abänderung rechnet rückwärts (Dekodieren).
        /// </summary>
        private static void WendeE8An(byte[] ziel, int anfang, int laenge, long dateiVersatz, byte zweitesByte)
        {
            // At least one opcode byte plus a four-byte operand is needed.
            if (laenge <= 4)
            {
                return;
            }
            // Opcodes are sought only below laenge - 4, so the operand read after i++ always ends
            // inside the range.
            int ende = laenge - 4;
            int i = 0;
            while (i < ende)
            {
                byte b = ziel[anfang + i++];
                if (b != 0xE8 && b != zweitesByte)
                {
                    continue;
                }
                // i has already moved past the opcode, so ziffer is the operand's own position,
                // taken modulo 16 MiB (4 << 22). Example: dateiVersatz 0x1000 and an opcode at
                // index 9 give ziffer 0x100A.
                uint ziffer = (uint)((i + dateiVersatz) % (4L << 22));
                uint wert = Lies32(ziel, anfang + i);
                // Operands in [-ziffer, 0) get 16 MiB added, operands in [0, 16 MiB) get ziffer
                // subtracted, and all others stay as they are. Example: 0x2000 with ziffer 0x100A
                // becomes 0x0FF6.
                if ((wert & 0x80000000u) != 0)
                {
                    if (((wert + ziffer) & 0x80000000u) == 0)
                    {
                        Schreibe32(ziel, anfang + i, wert + (4u << 22));
                    }
                }
                else if (((wert - (4u << 22)) & 0x80000000u) != 0)
                {
                    Schreibe32(ziel, anfang + i, wert - ziffer);
                }
                // The operand is skipped whether or not it was rewritten, so its bytes are never
                // taken for opcodes.
                i += 4;
            }
        }

        private static void WendeArmAn(byte[] ziel, int anfang, int laenge, long dateiVersatz)
        {
            // Only whole 4-aligned words inside the range are looked at. A tail of 1 to 3 bytes is
            // left as it is.
            for (int i = 0; i + 3 < laenge; i += 4)
            {
                int p = anfang + i;
                if (ziel[p + 3] != 0xEB)
                {
                    continue;
                }
                uint ziel24 = (uint)(ziel[p] | ziel[p + 1] << 8 | ziel[p + 2] << 16);
                // The 24-bit field counts 4-byte words, hence the division. It wraps at 24 bits,
                // and the top byte 0xEB is never touched.
                ziel24 -= (uint)((dateiVersatz + i) / 4);
                ziel[p] = (byte)ziel24;
                ziel[p + 1] = (byte)(ziel24 >> 8);
                ziel[p + 2] = (byte)(ziel24 >> 16);
            }
        }

        /// <summary>
        /// Delta sortiert die Daten erst um (für Tabellen sind die Werte einer Spalte benachbart):
        /// der Kehrwert holt sie wieder zurück.
        /// </summary>
        private static void WendeDeltaAn(byte[] ziel, int anfang, int laenge, int kanaele)
        {
            // A kanaele of 0 would keep j from advancing. More channels than bytes leaves the
            // range unchanged.
            if (kanaele <= 0 || kanaele > laenge)
            {
                return;
            }
            // The source is read in order while writes jump by kanaele, so it must be copied
            // before being overwritten.
            var kopie = new byte[laenge];
            Array.Copy(ziel, anfang, kopie, 0, laenge);
            int q = 0;
            for (int c = 0; c < kanaele; c++)
            {
                byte letzter = 0;
                for (int j = c; j < laenge; j += kanaele)
                {
                    // Byte arithmetic wraps mod 256. Example: kanaele 2 and source a b c d give
                    // ziel[0] = -a, ziel[2] = -a-b, ziel[1] = -c, ziel[3] = -c-d.
                    letzter -= kopie[q++];
                    ziel[anfang + j] = letzter;
                }
            }
        }

        /// <summary>
        /// Little-endian. Callers keep p + 3 inside the array.
        /// </summary>
        private static uint Lies32(byte[] d, int p)
            => (uint)(d[p] | d[p + 1] << 8 | d[p + 2] << 16 | d[p + 3] << 24);

        private static void Schreibe32(byte[] d, int p, uint wert)
        {
            d[p] = (byte)wert;
            d[p + 1] = (byte)(wert >> 8);
            d[p + 2] = (byte)(wert >> 16);
            d[p + 3] = (byte)(wert >> 24);
        }
    }
}
