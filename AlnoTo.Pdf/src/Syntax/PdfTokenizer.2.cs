/*
 * Splits a byte buffer into PDF tokens on demand, using a single cursor that each read moves past
 * the token it returns. ReadToken skips whitespace and % comments, then looks at the first byte to
 * choose a structural token or the name, string, number or keyword reader. Each reader advances
 * the same cursor and leaves it just past its token. PeekToken reads and then restores the cursor,
 * and callers may set Position to start at any offset. Malformed input raises PdfSyntaxException
 * with the offset where the problem starts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace AlnoTo.Pdf.Syntax
{
    public sealed class PdfTokenizer
    {
        private readonly ReadOnlyMemory<byte> _data;
        private int _position;

        public PdfTokenizer(ReadOnlyMemory<byte> data) => _data = data;

        public int Position
        {
            get => _position;
            // Length itself is allowed; it puts the cursor at end of input, so the next read
            // returns EndOfInput.
            set => _position = value >= 0 && value <= _data.Length ? value : throw new ArgumentOutOfRangeException(nameof(value));
        }

        public int Length => _data.Length;

        public PdfToken PeekToken()
        {
            int p = _position;
            // finally restores the cursor even when the read throws, so a failed peek leaves the
            // tokenizer where it was.
            try { return ReadToken(); }
            finally { _position = p; }
        }

        public PdfToken ReadToken()
        {
            SkipWhitespaceAndComments();
            if (_position >= _data.Length)
            {
                // At end of input an EndOfInput token is returned instead of an exception and the
                // cursor stays put, so callers can test for it repeatedly.
                return PdfToken.Structural(PdfTokenType.EndOfInput, _position);
            }

            ReadOnlySpan<byte> span = _data.Span;
            int start = _position;
            byte c = span[_position];
            switch (c)
            {
                case (byte)'[':
                    _position++;
                    return PdfToken.Structural(PdfTokenType.ArrayStart, start);
                case (byte)']':
                    _position++;
                    return PdfToken.Structural(PdfTokenType.ArrayEnd, start);
                case (byte)'{':
                    _position++;
                    return PdfToken.Structural(PdfTokenType.BraceOpen, start);
                case (byte)'}':
                    _position++;
                    return PdfToken.Structural(PdfTokenType.BraceClose, start);
                case (byte)'/':
                    return ReadName();
                case (byte)'(':
                    return ReadLiteralString();
                case (byte)'<':
                    // Two angle brackets in a row open a dictionary; a single one starts a hex
                    // string.
                    if (_position + 1 < span.Length && span[_position + 1] == (byte)'<')
                    {
                        _position += 2;
                        return PdfToken.Structural(PdfTokenType.DictionaryStart, start);
                    }

                    return ReadHexString();
                case (byte)'>':
                    if (_position + 1 < span.Length && span[_position + 1] == (byte)'>')
                    {
                        _position += 2;
                        return PdfToken.Structural(PdfTokenType.DictionaryEnd, start);
                    }

                    // A lone '>' is an error here because a hex string consumes its own closing
                    // bracket.
                    throw new PdfSyntaxException("Einzelnes '>' ohne zweites '>'.", start);
                case (byte)')':
                    throw new PdfSyntaxException("Unerwartete schliessende Klammer.", start);
                default:
                    // A sign or a dot also starts a number, so '-.5' and '+3' go to ReadNumber.
                    if (c == (byte)'+' || c == (byte)'-' || c == (byte)'.' || (c >= (byte)'0' && c <= (byte)'9'))
                    {
                        return ReadNumber();
                    }

                    return ReadKeyword();
            }
        }

        private void SkipWhitespaceAndComments()
        {
            ReadOnlySpan<byte> span = _data.Span;
            while (_position < span.Length)
            {
                byte c = span[_position];
                if (PdfCharacters.IsWhitespace(c))
                {
                    _position++;
                }
                else if (c == (byte)'%')
                {
                    // A comment runs up to the next CR or LF, which is left for the whitespace
                    // test on the next pass.
                    while (_position < span.Length && span[_position] != (byte)'\r' && span[_position] != (byte)'\n')
                    {
                        _position++;
                    }
                }
                else
                {
                    return;
                }
            }
        }

        private PdfToken ReadNumber()
        {
            ReadOnlySpan<byte> span = _data.Span;
            int start = _position;
            // The whole run of regular bytes is taken, not just digits, so the token ends only at
            // whitespace or a delimiter.
            while (_position < span.Length && PdfCharacters.IsRegular(span[_position]))
            {
                _position++;
            }

            string text = Encoding.ASCII.GetString(span.Slice(start, _position - start));
            // Text without a dot that fits a long becomes an Integer, for example '-42'. '3.5', a
            // value too large for a long, and text that parses as neither fall through to Real,
            // which gives 0 in the last case.
            if (!text.Contains('.', StringComparison.Ordinal) && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long integer))
            {
                return PdfToken.FromInteger(integer, start);
            }

            _ = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double real);
            return PdfToken.FromReal(real, start);
        }

        private PdfToken ReadName()
        {
            ReadOnlySpan<byte> span = _data.Span;
            int start = _position;
            _position++;
            List<byte> raw = new List<byte>(16);
            while (_position < span.Length && PdfCharacters.IsRegular(span[_position]))
            {
                byte c = span[_position];
                // A '#' followed by two hex digits becomes one byte, so '/A#20B' gives 'A B';
                // otherwise the '#' is kept as it is.
                if (c == (byte)'#' && _position + 2 < span.Length)
                {
                    int hi = PdfCharacters.HexValue(span[_position + 1]);
                    int lo = PdfCharacters.HexValue(span[_position + 2]);
                    if (hi >= 0 && lo >= 0)
                    {
                        raw.Add((byte)((hi << 4) | lo));
                        _position += 3;
                        continue;
                    }
                }

                raw.Add(c);
                _position++;
            }

            // The collected bytes are decoded as UTF-8, and the leading slash is not part of the
            // name.
            string name = Encoding.UTF8.GetString(raw.ToArray());
            return PdfToken.FromName(name, start);
        }

        private PdfToken ReadKeyword()
        {
            ReadOnlySpan<byte> span = _data.Span;
            int start = _position;
            while (_position < span.Length && PdfCharacters.IsRegular(span[_position]))
            {
                _position++;
            }

            // A byte that is neither regular nor handled by the switch gives an empty run and
            // fails here, with its hex value in the message.
            if (_position == start)
            {
                throw new PdfSyntaxException($"Unerwartetes Zeichen 0x{span[start]:X2}.", start);
            }

            return PdfToken.FromKeyword(Encoding.ASCII.GetString(span.Slice(start, _position - start)), start);
        }

        private PdfToken ReadLiteralString()
        {
            ReadOnlySpan<byte> span = _data.Span;
            int start = _position;
            _position++;
            List<byte> value = new List<byte>(32);
            // Unescaped parentheses nest: '(a(b)c)' is one string 'a(b)c', and only the ')' that
            // brings depth to 0 ends it.
            int depth = 1;
            while (_position < span.Length)
            {
                byte c = span[_position++];
                if (c == (byte)'\\')
                {
                    // A backslash as the last byte leaves the loop, and the string is reported as
                    // unclosed.
                    if (_position >= span.Length)
                    {
                        break;
                    }

                    byte escaped = span[_position++];
                    switch (escaped)
                    {
                        // A backslash before a line end continues the line and adds nothing; the
                        // CR case below also swallows a following LF.
                        case (byte)'\n':
                            continue;
                        case (byte)'n':
                            value.Add((byte)'\n');
                            continue;
                        case (byte)'r':
                            value.Add((byte)'\r');
                            continue;
                        case (byte)'t':
                            value.Add((byte)'\t');
                            continue;
                        case (byte)'b':
                            value.Add(8);
                            continue;
                        case (byte)'f':
                            value.Add(12);
                            continue;
                        case (byte)'(':
                            value.Add((byte)'(');
                            continue;
                        case (byte)')':
                            value.Add((byte)')');
                            continue;
                        case (byte)'\\':
                            value.Add((byte)'\\');
                            continue;
                        case (byte)'\r':
                            if (_position < span.Length && span[_position] == (byte)'\n')
                            {
                                _position++;
                            }

                            continue;
                        default:
                            if (escaped >= (byte)'0' && escaped <= (byte)'7')
                            {
                                // Up to three octal digits form one byte: '\101' gives 65 and '\7'
                                // alone gives 7; '\777' is 511, and the cast keeps its low byte,
                                // 255.
                                int octal = escaped - '0';
                                for (int i = 0; i < 2 && _position < span.Length; i++)
                                {
                                    byte d = span[_position];
                                    if (d < (byte)'0' || d > (byte)'7')
                                    {
                                        break;
                                    }

                                    octal = (octal << 3) | (d - '0');
                                    _position++;
                                }

                                value.Add((byte)octal);
                                continue;
                            }

                            // An escape that is not recognized drops the backslash and keeps the
                            // byte, so '\q' gives 'q'.
                            value.Add(escaped);
                            continue;
                    }
                }
                else if (c == (byte)'(')
                {
                    depth++;
                    value.Add(c);
                }
                else if (c == (byte)')')
                {
                    depth--;
                    if (depth == 0)
                    {
                        return PdfToken.FromLiteralString(value.ToArray(), start);
                    }

                    value.Add(c);
                }
                else if (c == (byte)'\r')
                {
                    // An unescaped CR or CRLF is stored as a single LF.
                    if (_position < span.Length && span[_position] == (byte)'\n')
                    {
                        _position++;
                    }

                    value.Add((byte)'\n');
                }
                else
                {
                    value.Add(c);
                }
            }

            throw new PdfSyntaxException("Nicht geschlossener literaler String.", start);
        }

        private PdfToken ReadHexString()
        {
            ReadOnlySpan<byte> span = _data.Span;
            int start = _position;
            _position++;
            List<byte> value = new List<byte>(32);
            int high = -1;
            while (_position < span.Length)
            {
                byte c = span[_position++];
                // The closing bracket is checked before the hex test; a leftover high digit is
                // padded with 0, so '<414>' gives 0x41 and 0x40.
                if (c == (byte)'>')
                {
                    if (high >= 0)
                    {
                        value.Add((byte)(high << 4));
                    }

                    return PdfToken.FromHexString(value.ToArray(), start);
                }

                int digit = PdfCharacters.HexValue(c);
                if (digit < 0)
                {
                    // Bytes that are not hex digits, such as whitespace, are skipped instead of
                    // rejected.
                    continue;
                }

                if (high < 0)
                {
                    high = digit;
                }
                else
                {
                    value.Add((byte)((high << 4) | digit));
                    high = -1;
                }
            }

            throw new PdfSyntaxException("Nicht geschlossener Hex-String.", start);
        }
    }
}
