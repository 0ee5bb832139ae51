/*
 * Defines the immutable token that the tokenizer returns: a type, the byte position where the
 * token starts, and one payload set by the factory methods. Integers carry a long, reals a double,
 * names and keywords text, and literal and hex strings their decoded bytes; payload slots left
 * unused stay 0 or null.
 */
namespace AlnoTo.Pdf.Syntax
{
    public readonly struct PdfToken
    {
        private PdfToken(PdfTokenType type, int position, long integer, double real, string? text, byte[]? bytes)
        {
            Type = type;
            Position = position;
            Integer = integer;
            Real = real;
            Text = text;
            Bytes = bytes;
        }

        public PdfTokenType Type
        {
            get;
        }

        public int Position
        {
            get;
        }

        public long Integer
        {
            get;
        }

        public double Real
        {
            get;
        }

        public string? Text
        {
            get;
        }

        public byte[]? Bytes
        {
            get;
        }

        public static PdfToken Structural(PdfTokenType type, int position) => new PdfToken(type, position, 0L, 0.0, null, null);

        /// <summary>
        /// Integer tokens also carry their value in Real, so code that wants any number can read
        /// Real for both Integer and Real tokens.
        /// </summary>
        public static PdfToken FromInteger(long value, int position) => new PdfToken(PdfTokenType.Integer, position, value, value, null, null);

        public static PdfToken FromReal(double value, int position) => new PdfToken(PdfTokenType.Real, position, 0L, value, null, null);

        public static PdfToken FromName(string value, int position) => new PdfToken(PdfTokenType.Name, position, 0L, 0.0, value, null);

        public static PdfToken FromKeyword(string value, int position) => new PdfToken(PdfTokenType.Keyword, position, 0L, 0.0, value, null);

        public static PdfToken FromLiteralString(byte[] value, int position) => new PdfToken(PdfTokenType.LiteralString, position, 0L, 0.0, null, value);

        public static PdfToken FromHexString(byte[] value, int position) => new PdfToken(PdfTokenType.HexString, position, 0L, 0.0, null, value);

        /// <summary>
        /// Gives the type and start offset, for example 'Keyword@120', without the payload.
        /// </summary>
        public override string ToString() => Type + "@" + Position;
    }
}
