/*
 * Gathers the Code 128 special code values and the width-pattern table shared by the encoder and
 * the reader. Patterns holds 107 strings from StringTable, one per code value from 0 to 106.
 * Code128.ExpandToModules reads each entry as run widths that alternate bar and space, starting
 * with a bar. Code128Reader builds its reverse lookup from the same strings, so the order of
 * entries fixes the mapping between values and patterns in both directions.
 */
using App.Text;

namespace CharsetSupport
{
    /// <summary>
    /// ISO/IEC 15417 Code 128 tables: the 107 symbol width patterns (index = value),
    /// start symbols, shift, FNC1, switch and stop code values.
    /// Reference: https://en.wikipedia.org/wiki/Code_128.
    /// </summary>
    internal static class Code128Tables
    {
        /// <summary>
        /// The reader treats 101 and 100 as switches in every subset, but treats 99 as a switch
        /// only outside subset C, where it is the digit pair 99.
        /// </summary>
        public const int CodeA = 101;
        public const int CodeB = 100;
        public const int CodeC = 99;
        /// <summary>
        /// Affects only the next value, which is read in the other of A and B. In subset C, 98 is
        /// read as the digit pair 98.
        /// </summary>
        public const int ShiftCode = 98;
        /// <summary>
        /// CodeValueA and CodeValueB both return this value for the FNC1 marker, and the subset C
        /// paths emit it directly.
        /// </summary>
        public const int Fnc1Code = 102;
        /// <summary>
        /// The three start codes open a symbol, and the start value takes weight 1 in the
        /// modulo-103 check sum.
        /// </summary>
        public const int StartA = 103;
        public const int StartB = 104;
        public const int StartC = 105;
        /// <summary>
        /// The reader expects this value from a group of seven widths, while every other value
        /// comes from a group of six.
        /// </summary>
        public const int StopCode = 106;
        public const int StartAAlias = 103;

        /// <summary>
        /// The index of each entry is its code value. The reader looks entries up by exact string,
        /// so the entries must be distinct for that reverse mapping to give one value per pattern.
        /// </summary>
        public static readonly string[] Patterns = new[]
        {
            StringTable.GetString190(), StringTable.GetString191(), StringTable.GetString192(), StringTable.GetString193(), StringTable.GetString194(), StringTable.GetString195(), StringTable.GetString196(), StringTable.GetString197(),
            StringTable.GetString198(), StringTable.GetString199(), StringTable.GetString200(), StringTable.GetString201(), StringTable.GetString202(), StringTable.GetString203(), StringTable.GetString204(), StringTable.GetString205(),
            StringTable.GetString206(), StringTable.GetString207(), StringTable.GetString208(), StringTable.GetString209(), StringTable.GetString210(), StringTable.GetString211(), StringTable.GetString212(), StringTable.GetString213(),
            StringTable.GetString214(), StringTable.GetString215(), StringTable.GetString216(), StringTable.GetString217(), StringTable.GetString218(), StringTable.GetString219(), StringTable.GetString220(), StringTable.GetString221(),
            StringTable.GetString222(), StringTable.GetString223(), StringTable.GetString224(), StringTable.GetString225(), StringTable.GetString226(), StringTable.GetString227(), StringTable.GetString228(), StringTable.GetString229(),
            StringTable.GetString230(), StringTable.GetString231(), StringTable.GetString232(), StringTable.GetString233(), StringTable.GetString234(), StringTable.GetString235(), StringTable.GetString236(), StringTable.GetString237(),
            StringTable.GetString238(), StringTable.GetString239(), StringTable.GetString240(), StringTable.GetString241(), StringTable.GetString242(), StringTable.GetString243(), StringTable.GetString244(), StringTable.GetString245(),
            StringTable.GetString246(), StringTable.GetString247(), StringTable.GetString248(), StringTable.GetString249(), StringTable.GetString250(), StringTable.GetString251(), StringTable.GetString252(), StringTable.GetString253(),
            StringTable.GetString254(), StringTable.GetString255(), StringTable.GetString256(), StringTable.GetString257(), StringTable.GetString258(), StringTable.GetString259(), StringTable.GetString260(), StringTable.GetString261(),
            StringTable.GetString262(), StringTable.GetString263(), StringTable.GetString264(), StringTable.GetString265(), StringTable.GetString266(), StringTable.GetString267(), StringTable.GetString268(), StringTable.GetString269(),
            StringTable.GetString270(), StringTable.GetString271(), StringTable.GetString272(), StringTable.GetString273(), StringTable.GetString274(), StringTable.GetString275(), StringTable.GetString276(), StringTable.GetString277(),
            StringTable.GetString278(), StringTable.GetString279(), StringTable.GetString280(), StringTable.GetString281(), StringTable.GetString282(), StringTable.GetString283(), StringTable.GetString284(), StringTable.GetString285(),
            StringTable.GetString286(), StringTable.GetString287(), StringTable.GetString288(), StringTable.GetString289(), StringTable.GetString290(), StringTable.GetString291(), StringTable.GetString292(), StringTable.GetString293(),
            StringTable.GetString294(), StringTable.GetString295(), StringTable.GetString296(),
        };
    }
}
