using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Wellavik.Data.Sqlite.Sql;

/// <summary>Ein lexikalisches Zeichen. <see cref="Start"/> und <see cref="Laenge"/> sind Zeichenstellen
/// im Text. Der <see cref="Wert"/> einer Anführung oder eines Blobliterals steht ohne die Anführung.</summary>
internal readonly record struct Token( Tokenart Art, int Start, int Laenge, string Wert )
{
    internal int Ende => Start + Laenge;

    /// <summary>Das Token ist ein <see cref="Tokenart.Wort"/> ohne Anführung mit diesem Wort, ohne Groß- und
    /// Kleinschreibung.</summary>
    internal bool Ist( string wort ) => Art == Tokenart.Wort && Namen.Gleich( Wert, wort );

    /// <summary>Das Token ist ein Zeichen mit diesem Wortsinn.</summary>
    internal bool IstZeichen( string zeichen ) => Art == Tokenart.Zeichen && string.Equals( Wert, zeichen, StringComparison.Ordinal );

    /// <summary>Ein Name einer beliebigen Art: <see cref="Tokenart.Wort"/>, <see cref="Tokenart.Bezeichner"/>
    /// oder <see cref="Tokenart.Zeichenkette"/>.</summary>
    internal bool IstName => Art <= Tokenart.Zeichenkette;
}

/// <summary>Vergleicher für Namen und Schlüsselwörter ohne Groß- und Kleinschreibung. Wie bei SQLite werden
/// nur die 26 ASCII-Buchstaben gleichgesetzt; alle anderen Zeichen vergleichen genau.</summary>
internal sealed class Namen : IEqualityComparer<string>
{
    internal static readonly Namen Vergleicher = new();

    internal static bool Gleich( string a, string b )
    {
        // Comparing lengths first is sound because folding maps one ASCII letter to exactly one
        // char. "Ä" and "ä" stay different.
        if( a.Length != b.Length )
            return false;
        for( int i = 0 ; i < a.Length ; i++ )
            if( Klein( a[i] ) != Klein( b[i] ) )
                return false;
        return true;
    }

    public bool Equals( string? x, string? y ) => x is null ? y is null : y is not null && Gleich( x, y );

    public int GetHashCode( string obj )
    {
        // Passend zu Gleich: ASCII-Buchstaben klein, alle anderen Zeichen unverändert.
        HashCode h = default;
        foreach( char c in obj )
            h.Add( Klein( c ) );
        return h.ToHashCode();
    }

    private static char Klein( char c ) => c is >= 'A' and <= 'Z' ? (char)( c + 32 ) : c;
}

/// <summary>Zerlegt einen SQL-Text in Token. Schlüsselwörter unterscheiden sich nicht von
/// Namen; der Parser entscheidet.</summary>
internal static class Lexer
{
    /// <summary>Die größte Anzahl Token eines Textes; mehr gilt als zu langer Text.</summary>
    internal const int HoechstToken = 1_000_000;

    /// <summary>Die vollständige Zerlegung des Textes ohne den Leerraum und die Anmerkungen. Ein Zeichen,
    /// das kein Token beginnt, kommt als <see cref="Tokenart.Fehler"/> dazu und wird beim Parsen gemeldet.</summary>
    internal static List<Token> Zerlege( string sql )
    {
        var tokens = new List<Token>( );
        int i = 0, anzahl = sql.Length;
        while( i < anzahl )
        {
            // This is checked before each token, so the list never holds more than HoechstToken
            // entries.
            if( tokens.Count >= HoechstToken )
                throw new SqliteException( "Der SQL-Text hat zu viele Zeichen.", Sqlitecode.Toobig, null, -1 );
            char c = sql[i];
            if( IstLeerraum( c ) )
            {
                // Tab, Zeilenvorschub, Seitenvorschub, Wagenrücklauf und Leerzeichen trennen; innerhalb
                // des Leerraums wird auch ein vertikaler Tab übersprungen. Unicode-Leerraum gilt als
                // Namenszeichen.
                i++;
                // A '\v' counts as whitespace only after another whitespace char. A leading '\v'
                // falls to the default case and becomes a Fehler token.
                while( i < anzahl && ( IstLeerraum( sql[i] ) || sql[i] == '\v' ) )
                    i++;
            }
            else if( c == '-' && i + 1 < anzahl && sql[i + 1] == '-' )
            {
                // Die Anmerkung reicht bis zum Zeilenvorschub oder zum Ende des Textes.
                int nl = sql.IndexOf( '\n', i );
                i = nl < 0 ? anzahl : nl + 1;
            }
            else if( c == '/' && i + 1 < anzahl && sql[i + 1] == '*' )
            {
                // Die Blockanmerkung reicht bis zum "*/" oder zum Ende des Textes.
                int end = sql.IndexOf( "*/", i + 2, StringComparison.Ordinal );
                // An unclosed block comment silently swallows the rest of the text, and no Fehler
                // token is added.
                i = end < 0 ? anzahl : end + 2;
            }
            else
            {
                int start = i;
                switch( c )
                {
                case '\'':
                    tokens.Add( Angefuehrt( sql, ref i, '\'', Tokenart.Zeichenkette ) );
                    break;
                case '"':
                    tokens.Add( Angefuehrt( sql, ref i, '"', Tokenart.Bezeichner ) );
                    break;
                case '`':
                    tokens.Add( Angefuehrt( sql, ref i, '`', Tokenart.Bezeichner ) );
                    break;
                case '[':
                {
                    // Ein Name in eckiger Anführung geht bis zum nächsten "]"; fehlt es, ist der Rest
                    // des Textes ein Fehler. Der Name darf leer sein.
                    int zu = sql.IndexOf( ']', i + 1 );
                    if( zu < 0 )
                    {
                        tokens.Add( new( Tokenart.Fehler, start, anzahl - start, sql[start..] ) );
                        i = anzahl;
                    }
                    else
                    {
                        // Brackets have no doubling escape: "[a]]" gives Bezeichner "a" and then a
                        // Fehler token for "]". Wert drops the brackets, so "[a b]" has Laenge 5
                        // and Wert "a b".
                        tokens.Add( new( Tokenart.Bezeichner, start, zu + 1 - start, sql[( start + 1 )..zu] ) );
                        i = zu + 1;
                    }
                    break;
                }
                // This case must stay above the letter case. An x or X that is not followed by a
                // quote starts a name there.
                case 'X' or 'x' when i + 1 < anzahl && sql[i + 1] == '\'':
                {
                    // Blobliteral x'…'; fehlt das schließende Hochkomma, ist der Rest ein Fehler.
                    int end = sql.IndexOf( '\'', i + 2 );
                    if( end < 0 )
                    {
                        tokens.Add( new( Tokenart.Fehler, start, anzahl - start, sql[start..] ) );
                        i = anzahl;
                    }
                    else
                    {
                        // The hex digits run to the first quote. "x'0A1b'" gives Wert "0A1b" with
                        // Laenge 7, and "x''" is a valid empty blob.
                        string hex = sql[( i + 2 )..end];
                        // Eine ungerade Anzahl oder ein Zeichen, das keine Hex-Ziffer ist, macht das Token fehlerhaft.
                        bool gueltig = hex.Length % 2 == 0;
                        foreach( char h in hex )
                            gueltig &= char.IsAsciiHexDigit( h );
                        i = end + 1;
                        // Ein direkt folgendes Namenszeichen macht das Literal ebenfalls fehlerhaft.
                        if( i < anzahl && IstNamenszeichen( sql[i] ) )
                            gueltig = false;
                        tokens.Add( new( gueltig ? Tokenart.Blob : Tokenart.Fehler, start, i - start, hex ) );
                    }
                    break;
                }
                // A dot starts a number only before a digit, so ".5" is a Realzahl while "t.c"
                // yields a Zeichen ".".
                case >= '0' and <= '9' or '.' when c != '.' || ( i + 1 < anzahl && char.IsAsciiDigit( sql[i + 1] ) ):
                    tokens.Add( Zahl( sql, ref i ) );
                    break;
                case >= 'A' and <= 'Z' or >= 'a' and <= 'z' or '_' or >= '\u0080':
                {
                    // Ein Name beginnt nie mit einer Ziffer und nie mit $; Zeichen über ASCII und '_'
                    // beginnen ihn aber.
                    while( i < anzahl && IstNamenszeichen( sql[i] ) )
                        i++;
                    tokens.Add( new( Tokenart.Wort, start, i - start, sql[start..i] ) );
                    break;
                }
                case '#' or '$' or '?' or ':' or '@':
                {
                    i++;
                    if( c == '?' )
                    {
                        // After "?" only digits are read, so "?a" becomes Variable "?" followed by
                        // Name "a".
                        while( i < anzahl && char.IsAsciiDigit( sql[i] ) )
                            i++;
                    }
                    else
                    {
                        while( i < anzahl && IstNamenszeichen( sql[i] ) )
                            i++;
                    }
                    // Nur ein bloßes "?" ist ohne Namen eine gültige Bindungsstelle.
                    Tokenart art = c != '?' && i == start + 1 ? Tokenart.Fehler : Tokenart.Variable;
                    tokens.Add( new( art, start, i - start, sql[start..i] ) );
                    break;
                }
                default:
                {
                    // Ein Zeichenpaar oder ein einzelnes Zeichen; "->>" hat drei Zeichen.
                    string paar = i + 1 < anzahl ? sql[i..( i + 2 )] : "";
                    if( paar is "||" or "<=" or "<>" or "<<" or ">=" or ">>" or "==" or "!=" or "->" )
                    {
                        // The longest match wins: "a->>b" yields "a", "->>" and "b", not "->"
                        // followed by ">".
                        if( paar is "->" && i + 2 < anzahl && sql[i + 2] == '>' )
                        {
                            tokens.Add( new( Tokenart.Zeichen, start, 3, "->>" ) );
                            i += 3;
                        }
                        else
                        {
                            tokens.Add( new( Tokenart.Zeichen, start, 2, paar ) );
                            i += 2;
                        }
                    }
                    else if( "(),;.+-*/%<>=&|~".Contains( c, StringComparison.Ordinal ) )
                    {
                        // A lone "!" is not in the list and becomes a Fehler. Only "!=" is an
                        // operator.
                        tokens.Add( new( Tokenart.Zeichen, start, 1, c.ToString( ) ) );
                        i++;
                    }
                    else
                    {
                        // Ein unbekanntes Zeichen kommt als Fehler in die Reihe; der Parser meldet es
                        // an der Stelle.
                        tokens.Add( new( Tokenart.Fehler, start, 1, c.ToString( ) ) );
                        i++;
                    }
                    break;
                }
                }
            }
        }
        return tokens;
    }

    /// <summary>Tab, Zeilenvorschub, Seitenvorschub, Wagenrücklauf oder Leerzeichen.</summary>
    internal static bool IstLeerraum( char c ) => c is '\t' or '\n' or '\f' or '\r' or ' ';

    /// <summary>Ein Zeichen, das in einem Namen stehen darf: ASCII-Buchstabe, Ziffer, <c>$</c>, <c>_</c>
    /// oder ein Zeichen über ASCII.</summary>
    internal static bool IstNamenszeichen( char c ) => char.IsAsciiLetterOrDigit( c ) || c is '$' or '_' || c > 127;

    /// <summary>Die Zahl ohne die Trenner <c>_</c>.</summary>
    internal static string OhneTrenner( string zahl ) =>
        zahl.Contains( '_', StringComparison.Ordinal ) ? zahl.Replace( "_", "", StringComparison.Ordinal ) : zahl;

    /// <summary>Ein Text in Anführung ab der Stelle <paramref name="i"/>; ein verdoppeltes Anführungszeichen
    /// steht für eines. Fehlt das schließende, ist das Token fehlerhaft.</summary>
    private static Token Angefuehrt( string sql, ref int i, char zu, Tokenart art )
    {
        // Laenge covers both quotes and each doubled quote: "'it''s'" gives Wert "it's" with
        // Laenge 7.
        int start = i;
        var wert = new StringBuilder( );
        i++;
        while( i < sql.Length )
        {
            if( sql[i] != zu )
            {
                wert.Append( sql[i] );
                i++;
            }
            else if( i + 1 < sql.Length && sql[i + 1] == zu )
            {
                wert.Append( zu );
                i += 2;
            }
            else
            {
                i++;
                return new( art, start, i - start, wert.ToString( ) );
            }
        }
        // Without a closing quote, the token reaches the end of the text and keeps the value read
        // so far.
        return new( Tokenart.Fehler, start, i - start, wert.ToString( ) );
    }

    /// <summary>Eine Zahl: dezimal mit Bruchteil und Exponent oder hexadezimal nach <c>0x</c>; Ziffern dürfen
    /// durch einzelne <c>_</c> getrennt sein. Folgt direkt ein Namenszeichen, ist das Token fehlerhaft.</summary>
    private static Token Zahl( string sql, ref int i )
    {
        int start = i, anzahl = sql.Length;
        bool real = false;
        // "0x" without a following hex digit is read as decimal "0", and the 'x' then makes the
        // token a Fehler, as with "0xg".
        if( sql[i] == '0' && i + 2 < anzahl && ( sql[i + 1] is 'x' or 'X' ) && char.IsAsciiHexDigit( sql[i + 2] ) )
        {
            // Hexadezimal nur, wenn nach "0x" eine Hex-Ziffer folgt.
            i += 2;
            // A '_' is taken only before another hex digit. The underscores stay in Wert and
            // OhneTrenner removes them, so "0xFF_FF" becomes "0xFFFF".
            while( i < anzahl && ( char.IsAsciiHexDigit( sql[i] ) || sql[i] == '_' && i + 1 < anzahl && char.IsAsciiHexDigit( sql[i + 1] ) ) )
                i++;
        }
        else
        {
            Ziffern( sql, ref i );
            // "1." is a Realzahl with no fraction digits, and so is "1.e5".
            if( i < anzahl && sql[i] == '.' )
            {
                real = true;
                i++;
                Ziffern( sql, ref i );
            }
            if( i < anzahl && sql[i] is 'E' or 'e' )
            {
                int j = i + 1;
                if( j < anzahl && sql[j] is '+' or '-' )
                    j++;
                if( j < anzahl && char.IsAsciiDigit( sql[j] ) )
                {
                    real = true;
                    i = j;
                    Ziffern( sql, ref i );
                }
                else
                {
                    // Keine Ziffer nach dem Exponenten: das Token ist fehlerhaft.
                    i = j;
                    // The token ends after the "e" and an optional sign, and whatever follows is
                    // read anew: "1ex" gives Fehler "1e" and then Name "x".
                    return new( Tokenart.Fehler, start, i - start, sql[start..i] );
                }
            }
        }
        // Ein direkt folgendes Namenszeichen macht die Zahl fehlerhaft; es gehört mit zum Token.
        if( i < anzahl && IstNamenszeichen( sql[i] ) )
        {
            // "12abc" becomes one Fehler token "12abc", and "1_" becomes one Fehler "1_", since a
            // trailing '_' is no separator.
            while( i < anzahl && IstNamenszeichen( sql[i] ) )
                i++;
            return new( Tokenart.Fehler, start, i - start, sql[start..i] );
        }
        return new( real ? Tokenart.Realzahl : Tokenart.Ganzzahl, start, i - start, sql[start..i] );
    }

    /// <summary>
    /// Each '_' needs a digit on both sides, so "1__2" stops after "1" and "1._5" stops after the
    /// dot. The i &gt; 0 test keeps sql[i - 1] in range.
    /// </summary>
    private static void Ziffern( string sql, ref int i )
    {
        // Ziffern, auch mit einem einzelnen "_" zwischen zwei Ziffern.
        while( i < sql.Length && ( char.IsAsciiDigit( sql[i] )
            || ( sql[i] == '_' && i + 1 < sql.Length && char.IsAsciiDigit( sql[i + 1] ) && i > 0 && char.IsAsciiDigit( sql[i - 1] ) ) ) )
            i++;
    }

    // Der Wert eines Tokens für eine Meldung, in Anführung und auf 40 Zeichen gekürzt.
    internal static string Zeige( Token t ) =>
        string.Create( CultureInfo.InvariantCulture, $"„{( t.Wert.Length > 40 ? t.Wert[..Math.Min( 40, t.Wert.Length )] + "…" : t.Wert )}“" );
}
