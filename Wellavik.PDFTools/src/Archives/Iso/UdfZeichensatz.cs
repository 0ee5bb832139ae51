using System.Text;

namespace Wellavik.PDFTools.Archives.Iso
{
    public static partial class UdfReader
    {
        /// <summary>
        /// Dekodiert eine OSTA-CS0-Zeichenkette (ECMA-167 / UDF 2.1.1): das erste Byte ist die
        /// Kompressionskennung, 8 heisst ein Byte je Zeichen, 16 zwei Byte je Zeichen (big-endian);
        /// jede andere Kennung und ein leeres Feld geben eine leere Zeichenkette.
        /// </summary>
        private static string Dekodiere(ReadOnlySpan<byte> feld)
        {
            if (feld.Length < 2) return "";
            return feld[0] switch
            {
                8 => Encoding.Latin1.GetString(feld[1..]),
                16 => Encoding.BigEndianUnicode.GetString(feld.Slice(1, (feld.Length - 1) & ~1)),
                _ => "",
            };
        }
    }
}
