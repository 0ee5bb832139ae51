/*
 * Splits a byte buffer of PDF object syntax into tokens, one per ReadToken call, by advancing a
 * single position cursor that callers may also read or set. ReadToken skips whitespace and
 * comments, then dispatches on the first byte: delimiters become structural tokens directly, while
 * names, literal strings, hex strings, numbers and keywords go to helpers. Each of these starts at
 * the cursor and leaves it just past the token. End of data yields an EndOfInput token instead of
 * an error, and malformed input throws PdfSyntaxException carrying the token's start position.
 */
using System.Globalization;
using System.Text;
using AlnoTo.Pdf;
using Resources;

namespace AlnoTo.Pdf.Syntax;

/// <summary>Lexer für PDF Objektsyntax (nicht content-streams).</summary>
public sealed class PdfTokenizer
    {
private readonly ReadOnlyMemory<byte> data;
/// <summary>
/// Advanced directly by the helpers; the Position setter is the only external way to move it and
/// limits it to 0..Length.
/// </summary>
private int position;

public PdfTokenizer( ReadOnlyMemory<byte> data )
    {
    this.data = data;
    }

/// <summary>Aktuelle Leseposition.</summary>
public int Position
    { get => position; set => position = value >= 0 && value <= data.Length ? value : throw new ArgumentOutOfRangeException( nameof( value ) ); }

/// <summary>Gesamtlänge.</summary>
public int Length => data.Length;

/// <summary>Liest das nächste Token ohne Position zu ändern.</summary>
public PdfToken PeekToken()
    {
    int saved = position;
    // The finally block restores the cursor even when ReadToken throws, so a failed peek leaves
    // the position untouched.
    try { return ReadToken(); }
    finally { position = saved; }
    }

/// <summary>Liest das nächste Token.</summary>
public PdfToken ReadToken()
    {
    SkipWhitespaceAndComments();
    // Repeated calls at the end keep returning EndOfInput at the same position.
    if ( position >= data.Length )
        {
        return PdfToken.Structural( PdfTokenType.EndOfInput, position );
        }

    var span = data.Span;
    int start = position;
    byte c = span[ position ];

    switch ( c )
        {
        case (byte)'[':
            position++;
            return PdfToken.Structural( PdfTokenType.ArrayStart, start );
        case (byte)']':
            position++;
            return PdfToken.Structural( PdfTokenType.ArrayEnd, start );
        case (byte)'{':
            position++;
            return PdfToken.Structural( PdfTokenType.BraceOpen, start );
        case (byte)'}':
            position++;
            return PdfToken.Structural( PdfTokenType.BraceClose, start );
        case (byte)'/':
            return ReadName();
        case (byte)'(':
            return ReadLiteralString();
        case (byte)'<':
            // One byte of lookahead separates a dictionary start "<<" from a hex string that
            // begins with a single '<'.
            if ( position + 1 < span.Length && span[ position + 1 ] == (byte)'<' )
                {
                position += 2;
                return PdfToken.Structural( PdfTokenType.DictionaryStart, start );
                }
            return ReadHexString();
        case (byte)'>':
            if ( position + 1 < span.Length && span[ position + 1 ] == (byte)'>' )
                {
                position += 2;
                return PdfToken.Structural( PdfTokenType.DictionaryEnd, start );
                }
            // A lone '>' is an error here, because ReadHexString consumes the '>' that closes its
            // own string.
            throw new PdfSyntaxException( StringTable.PdfTok_UnexpGt(), start );
        case (byte)')':
            // Literal strings consume their own closing parenthesis, so a ')' reaching this point
            // has no matching '('.
            throw new PdfSyntaxException( StringTable.PdfTok_UnexpCloseParen(), start );
        default:
            // A sign or dot alone also goes to ReadNumber, which then produces a real.
            if ( c == (byte)'+' || c == (byte)'-' || c == (byte)'.' || ( c >= (byte)'0' && c <= (byte)'9' ) )
                {
                return ReadNumber();
                }
            return ReadKeywordOrUnknown();
        }
    }

private void SkipWhitespaceAndComments()
    {
    var span = data.Span;
    while ( position < span.Length )
        {
        byte c = span[ position ];
        if ( PdfCharacters.IsWhitespace( c ) )
            {
            position++;
            continue;
            }
        if ( c == (byte)'%' )
            {
            // A comment runs up to the CR or LF without consuming it; the outer loop then handles
            // that byte.
            while ( position < span.Length && span[ position ] != (byte)'\n' && span[ position ] != (byte)'\r' )
                {
                position++;
                }
            continue;
            }
        break;
        }
    }

private PdfToken ReadNumber()
    {
    var span = data.Span;
    int start = position;
    while ( position < span.Length && PdfCharacters.IsRegular( span[ position ] ) )
        {
        position++;
        }
    string text = Encoding.ASCII.GetString( span.Slice( start, position - start ) );
    // "-42" becomes Integer -42, while "3.5", ".5" or a value too large for long becomes a real;
    // text that double.TryParse rejects, such as "+" or "--1", leaves d at 0 and yields Real 0.
    if ( !text.Contains( '.', StringComparison.Ordinal ) && long.TryParse( text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long i ) )
        {
        return PdfToken.FromInteger( i, start );
        }
    _ = double.TryParse( text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d );
    return PdfToken.FromReal( d, start );
    }

private PdfToken ReadName()
    {
    var span = data.Span;
    int start = position;
    position++; // '/'
    var bytes = new List<byte>( 16 );
    while ( position < span.Length && PdfCharacters.IsRegular( span[ position ] ) )
        {
        byte c = span[ position ];
        // A #xx escape needs two more bytes, e.g. "/A#20B" gives A, space, B; with invalid hex
        // digits or too few bytes the '#' is kept as a literal byte.
        if ( c == (byte)'#' && position + 2 < span.Length )
            {
            int hi = PdfCharacters.HexValue( span[ position + 1 ] );
            int lo = PdfCharacters.HexValue( span[ position + 2 ] );
            if ( hi >= 0 && lo >= 0 )
                {
                bytes.Add( (byte)( ( hi << 4 ) | lo ) );
                position += 3;
                continue;
                }
            }
        bytes.Add( c );
        position++;
        }
    // The collected bytes are decoded as UTF-8, so invalid sequences become replacement characters
    // in the name.
    string value = Encoding.UTF8.GetString( bytes.ToArray() );
    return PdfToken.FromName( value, start );
    }

private PdfToken ReadKeywordOrUnknown()
    {
    var span = data.Span;
    int start = position;
    while ( position < span.Length && PdfCharacters.IsRegular( span[ position ] ) )
        {
        position++;
        }
    // No regular byte at the start means an unexpected delimiter or byte, which is reported as a
    // formatted byte value.
    if ( position == start )
        {
        throw new PdfSyntaxException( StringTable.PdfTok_UnexpToken() + span[ start ].ToString( StringTable.PdfTok_ByteFormat() ) + StringTable.PdfTok_AtPosSuffix(), start );
        }
    string text = Encoding.ASCII.GetString( span.Slice( start, position - start ) );
    return PdfToken.FromKeyword( text, start );
    }

private PdfToken ReadLiteralString()
    {
    var span = data.Span;
    int start = position;
    position++; // '('
    var bytes = new List<byte>( 32 );
    // depth counts unescaped parentheses, so balanced inner pairs stay in the value: "(a(b)c)"
    // yields a(b)c.
    int depth = 1;
    while ( position < span.Length )
        {
        byte c = span[ position++ ];
        if ( c == (byte)'\\' )
            {
            if ( position >= span.Length )
                {
                // A backslash as the last byte leaves the loop and ends in the unterminated-string
                // exception.
                break;
                }
            byte e = span[ position++ ];
            switch ( e )
                {
                // A backslash before LF, CR or CRLF is a line continuation and adds nothing to the
                // value.
                case (byte)'\n': continue;
                case (byte)'r': bytes.Add( (byte)'\r' ); continue;
                case (byte)'n': bytes.Add( (byte)'\n' ); continue;
                case (byte)'t': bytes.Add( (byte)'\t' ); continue;
                case (byte)'b': bytes.Add( (byte)'\b' ); continue;
                case (byte)'f': bytes.Add( (byte)'\f' ); continue;
                case (byte)'(':
                    bytes.Add( (byte)'(' ); continue;
                case (byte)')':
                    bytes.Add( (byte)')' ); continue;
                case (byte)'\\':
                    bytes.Add( (byte)'\\' ); continue;
                case (byte)'\r':
                    if ( position < span.Length && span[ position ] == (byte)'\n' )
                        {
                        position++;
                        }
                    continue;
                default:
                    // Up to three octal digits form one byte: "\101" gives 65 and "\7" gives 7;
                    // larger values such as "\777" (511) are cut to their low byte by the cast.
                    if ( e >= (byte)'0' && e <= (byte)'7' )
                        {
                        int value = e - (byte)'0';
                        for ( int i = 0; i < 2 && position < span.Length; i++ )
                            {
                            byte d = span[ position ];
                            if ( d < (byte)'0' || d > (byte)'7' )
                                {
                                break;
                                }
                            value = ( value << 3 ) | ( d - (byte)'0' );
                            position++;
                            }
                        bytes.Add( (byte)value );
                        continue;
                        }
                    // Any other escaped byte is kept and the backslash is dropped.
                    bytes.Add( e );
                    continue;
                }
            }
        else if ( c == (byte)'(' )
            {
            depth++;
            bytes.Add( c );
            }
        else if ( c == (byte)')' )
            {
            depth--;
            if ( depth == 0 )
                {
                return PdfToken.FromLiteralString( bytes.ToArray(), start );
                }
            bytes.Add( c );
            }
        else if ( c == (byte)'\r' )
            {
            // An unescaped CR or CRLF inside the string is stored as a single LF.
            if ( position < span.Length && span[ position ] == (byte)'\n' )
                {
                position++;
                }
            bytes.Add( (byte)'\n' );
            }
        else
            {
            bytes.Add( c );
            }
        }
    // Reached when the data ends before depth falls back to zero.
    throw new PdfSyntaxException( StringTable.PdfTok_UnterminatedLitString(), start );
    }

private PdfToken ReadHexString()
    {
    var span = data.Span;
    int start = position;
    position++; // '<'
    var bytes = new List<byte>( 32 );
    // Holds the high nibble until its partner digit arrives; -1 means no digit is pending.
    int pending = -1;
    while ( position < span.Length )
        {
        byte c = span[ position++ ];
        if ( c == (byte)'>' )
            {
            // With an odd digit count the last digit is padded with 0: "<ABC>" gives bytes AB and
            // C0.
            if ( pending >= 0 )
                {
                bytes.Add( (byte)( pending << 4 ) );
                }
            return PdfToken.FromHexString( bytes.ToArray(), start );
            }
        int value = PdfCharacters.HexValue( c );
        // Non-hex bytes, including whitespace, are skipped silently rather than rejected.
        if ( value < 0 )
            {
            continue;
            }
        if ( pending < 0 )
            {
            pending = value;
            }
        else
            {
            bytes.Add( (byte)( ( pending << 4 ) | value ) );
            pending = -1;
            }
        }
    // Reached when no '>' follows before the end of the data.
    throw new PdfSyntaxException( StringTable.PdfTok_UnterminatedHexString(), start );
    }
}
