/*
 * Holds one Code 128 input unit, either an ASCII char from 0 to 127 or the FNC1 marker. It answers
 * what Code128Encoder asks: which subsets carry it, its code values, whether it is a digit, and
 * its annotated text.
 */
using AlnoTo.Barcode;
using System;


namespace CharsetSupport
{
    /// <summary>
    /// One input character for Code128 encoding: an ASCII character (0-127)
    /// or the FNC1 function character.
    /// </summary>
    internal readonly struct Code128Char
    {
        private readonly char value;
        private readonly bool isFnc;

        private Code128Char(char ascii, bool fnc)
        {
            value = ascii;
            isFnc = fnc;
        }

        public char Value => value;

        public bool IsFnc => isFnc;
        public bool IsDigit => !IsFnc && Value is >= '0' and <= '9';

        /// <summary>
        /// FNC1 stores '\0' with the flag set, so IsDigit is false and both code values return
        /// Fnc1Code.
        /// </summary>
        public static Code128Char CreateFnc1 => new Code128Char(ascii: '\0', fnc: true);

        public static Code128Char FromChar(char ascii)
        {
            if (ascii > 127)
            {
                throw new BarcodeEncodingException(
                    $"Character '{ascii}' is not representable in Code128 character mode: its character value must be between 0 and 127 (ch = {(int)ascii}).");
            }

            return new Code128Char(ascii, false);
        }

        /// <summary>
        /// A covers 0 to 95 and B covers 32 to 127, so every input char fits at least one of them.
        /// </summary>
        public bool CanBeSubsetA => IsFnc || Value <= '_';
        public bool CanBeSubsetB => IsFnc || Value >= ' ';
        public int CodeValueA
        {
            get
            {
                if (!IsFnc)
                {
                    if (Value < ' ')
                    {
                        // Control chars 0 to 31 sit after the printable range in A. Example: a tab
                        // (9) becomes 73, while 'A' (65) becomes 33.
                        return Value + 64;
                    }
                    return Value - ' ';
                }
                return Code128Tables.Fnc1Code;
            }
        }

        public int CodeValueB
        {
            get
            {
                if (!IsFnc)
                {
                    return Value - ' ';
                }
                return Code128Tables.Fnc1Code;
            }
        }
        public string ToText()
        {
            if (IsFnc)
            {
                return "[FNC1]";
            }

            // Chars 32 to 126 appear as themselves and others as their number, such as "[9]" for a
            // tab.
            return Value is >= (char)32 and <= '~'
                ? Value.ToString()
                : FormattableString.Invariant($"[{(int)Value}]");
        }

    }
}
