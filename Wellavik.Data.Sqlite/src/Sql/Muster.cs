/*
 * Matches UTF-8 byte spans against LIKE and GLOB patterns with one recursive matcher, Vergleiche.
 * Like and Glob set it up with a Regeln value that names the any-run wildcard, the
 * single-character wildcard, the set opener and whether case is ignored. Both entry points first
 * reject patterns longer than HoechstLaenge bytes. The LIKE escape character, or '[' for GLOB, is
 * passed as the extra character the matcher checks before plain comparison. A NUL byte ends
 * pattern or text just like their real end, and only Treffer.Ja counts as a match.
 */
using System;
using System.Runtime.CompilerServices;
using Wellavik.Data.Sqlite.Schema;

namespace Wellavik.Data.Sqlite.Sql;

/// <summary>Die Mustervergleiche LIKE und GLOB über UTF-8-Text. <c>LIKE</c> setzt ASCII-Buchstaben ohne
/// Groß- und Kleinschreibung gleich und kennt ein Fluchtzeichen; <c>GLOB</c> vergleicht genau und kennt
/// Zeichenmengen in <c>[…]</c>.</summary>
internal static class Muster
{
    // Die größte Länge eines Musters in Byte, wie SQLITE_MAX_LIKE_PATTERN_LENGTH.
    internal const int HoechstLaenge = 50_000;

    /// <summary>
    /// Matching rules: a wildcard field of 0 switches that wildcard off, and Menge 0 means LIKE
    /// mode, where the extra character is an escape and not a set opener.
    /// </summary>
    private struct Regeln( uint alle, uint eins, uint menge, bool ohneGross )
    {
        public uint Alle = alle;
        public uint Eins = eins;
        public uint Menge = menge;
        public bool OhneGross = ohneGross;
    }

    /// <summary>
    /// KeinPlatzhalterTreffer means no later text position can match either, so the callers that
    /// try successive positions after a wildcard stop at once instead of retrying.
    /// </summary>
    private enum Treffer
    {
        Ja,
        Nein,
        KeinPlatzhalterTreffer
    }

    // LIKE mit dem Fluchtzeichen flucht (0 für keines); gleicht es einem Platzhalter, gilt dieser
    // nicht mehr als Platzhalter.
    internal static bool Like( ReadOnlySpan<byte> muster, ReadOnlySpan<byte> text, uint flucht )
    {
        PruefeLaenge( muster );
        // Menge is 0 because LIKE has no character sets.
        var r = new Regeln( '%', '_', 0, true );
        // An escape equal to a wildcard disables that wildcard, so the character can only be
        // matched as a literal through the escape path.
        if( flucht is '%' )
            r.Alle = 0;
        if( flucht is '_' )
            r.Eins = 0;
        return Vergleiche( muster, 0, text, 0, r, flucht ) is Treffer.Ja;
    }

    // GLOB unterscheidet Groß- und Kleinschreibung und kennt Zeichenmengen in "[…]".
    internal static bool Glob( ReadOnlySpan<byte> muster, ReadOnlySpan<byte> text )
    {
        PruefeLaenge( muster );
        // '[' is passed as the extra character, so set handling runs through the same branch LIKE
        // uses for its escape.
        return Vergleiche( muster, 0, text, 0, new Regeln( '*', '?', '[', false ), '[' ) is Treffer.Ja;
    }

    private static void PruefeLaenge( ReadOnlySpan<byte> muster )
    {
        if( muster.Length > HoechstLaenge )
            throw new SqliteException( "Das LIKE- oder GLOB-Muster ist zu lang.", Sqlitecode.Error, null, -1 );
    }

    /// <summary>Liest das UTF-8-Zeichen an der Stelle <paramref name="i"/> und rückt dahinter; eine
    /// ungültige Folge ergibt das Ersatzzeichen U+FFFD.</summary>
    internal static uint LiesZeichen( ReadOnlySpan<byte> s, ref int i )
    {
        if( i >= s.Length )
            return 0;
        uint c = s[i++];
        // Bytes below 0xC0 come back unchanged, including stray continuation bytes.
        if( c < 0xC0 )
            return c;
        // Strips the length prefix from the lead byte; 0xFE and 0xFF leave no payload bits.
        c = c switch
        {
            < 0xE0 => c - 0xC0,
            < 0xF0 => c - 0xE0,
            < 0xF8 => c - 0xF0,
            < 0xFC => c - 0xF8,
            < 0xFE => c - 0xFC,
            _ => 0
        };
        // Each continuation byte adds six bits, for example C3 A4 gives (0x03 << 6) + 0x24 = 0xE4.
        while( i < s.Length && ( s[i] & 0xC0 ) == 0x80 )
            c = ( c << 6 ) + ( s[i++] & 0x3Fu );
        // Overlong forms, surrogates and U+FFFE or U+FFFF become U+FFFD.
        if( c < 0x80 || ( c & 0xFFFFF800 ) == 0xD800 || ( c & 0xFFFFFFFE ) == 0xFFFE )
            c = 0xFFFD;
        return c;
    }

    /// <summary>Überspringt ein UTF-8-Zeichen an der Stelle <paramref name="i"/>.</summary>
    internal static void UeberspringeZeichen( ReadOnlySpan<byte> s, ref int i )
    {
        if( i < s.Length && s[i++] >= 0xC0 )
            while( i < s.Length && ( s[i] & 0xC0 ) == 0x80 )
                i++;
    }

    /// <summary>Das nächste Zeichen aus Text oder Muster; 0 am Ende oder an einem NUL-Byte.</summary>
    private static uint Lies( ReadOnlySpan<byte> s, ref int i )
    {
        // A NUL byte stops reading here, so nothing after it in pattern or text is matched.
        if( i >= s.Length || s[i] == 0 )
            return 0;
        return s[i] >= 0x80 ? LiesZeichen( s, ref i ) : s[i++];
    }

    /// <summary>Das Ende des Textes oder ein NUL-Byte.</summary>
    private static bool Ende( ReadOnlySpan<byte> s, int i ) => i >= s.Length || s[i] == 0;

    private static uint Klein( uint c ) => c is >= 65 and <= 90 ? c + 32 : c;

    private static Treffer Vergleiche( ReadOnlySpan<byte> p, int pi, ReadOnlySpan<byte> s, int si, Regeln regeln, uint anderes )
    {
        // Zu tiefe Rekursion bricht mit einem Fehler ab statt mit einem Stapelüberlauf.
        if( !RuntimeHelpers.TryEnsureSufficientExecutionStack( ) )
            throw new SqliteException( "Das LIKE- oder GLOB-Muster ist zu komplex.", Sqlitecode.Error, null, -1 );
        // Holds the pattern position just after a LIKE-escaped character, so an escaped single
        // wildcard is compared literally.
        int posAlle = -1;
        for( uint p1; ( p1 = Lies( p, ref pi ) ) != 0; )
        {
            if( p1 == regeln.Alle && regeln.Alle != 0 )
            {
                // Consecutive wildcards collapse; each single wildcard consumes one text
                // character, and text running out means no position can succeed.
                while( p1 == regeln.Alle || p1 == regeln.Eins && regeln.Eins != 0 )
                {
                    if( p1 == regeln.Eins && Lies( s, ref si ) == 0 )
                        return Treffer.KeinPlatzhalterTreffer;
                    p1 = Lies( p, ref pi );
                }
                // A pattern ending in the any-run wildcard matches whatever text remains.
                if( p1 == 0 )
                    return Treffer.Ja;
                if( p1 == anderes && anderes != 0 )
                {
                    // Bei LIKE nimmt das Fluchtzeichen das nächste Zeichen wörtlich; bei GLOB wird die
                    // Zeichenmenge an jeder Stelle des Textes versucht.
                    if( regeln.Menge == 0 )
                    {
                        p1 = Lies( p, ref pi );
                        if( p1 == 0 )
                            return Treffer.KeinPlatzhalterTreffer;
                    }
                    else
                    {
                        // Steps back one byte to the '[' so each recursive attempt reparses the
                        // whole set at a new text position.
                        int zPlat = pi - 1;
                        for( ; !Ende( s, si ) ; UeberspringeZeichen( s, ref si ) )
                        {
                            Treffer t = Vergleiche( p, zPlat, s, si, regeln, anderes );
                            if( t != Treffer.Nein )
                                return t;
                        }
                        return Treffer.KeinPlatzhalterTreffer;
                    }
                }
                // Non-ASCII pattern characters are compared as decoded code points, without case
                // folding.
                if( p1 >= 0x80 )
                {
                    for( uint z; ( z = Lies( s, ref si ) ) != 0; )
                    {
                        if( z == p1 )
                        {
                            Treffer t = Vergleiche( p, pi, s, si, regeln, anderes );
                            if( t != Treffer.Nein )
                                return t;
                        }
                    }
                    return Treffer.KeinPlatzhalterTreffer;
                }
                // For LIKE both cases of an ASCII letter are searched; with GLOB, c and c2 are the
                // same byte.
                uint c = regeln.OhneGross && p1 is >= 'a' and <= 'z' ? p1 - 32 : p1;
                uint c2 = regeln.OhneGross ? Klein( p1 ) : p1;
                while( true )
                {
                    // Example: pattern "%b" on "abc" finds 'b' at index 1, the rest of the pattern
                    // fails at 'c', and the scan runs off the end, giving KeinPlatzhalterTreffer.
                    while( !Ende( s, si ) && s[si] != c && s[si] != c2 )
                        si++;
                    if( Ende( s, si ) )
                        return Treffer.KeinPlatzhalterTreffer;
                    si++;
                    Treffer t = Vergleiche( p, pi, s, si, regeln, anderes );
                    if( t != Treffer.Nein )
                        return t;
                }
            }
            if( p1 == anderes && anderes != 0 )
            {
                if( regeln.Menge == 0 )
                {
                    p1 = Lies( p, ref pi );
                    if( p1 == 0 )
                        return Treffer.Nein;
                    // Marks the escaped character so the single-wildcard test at the end of the
                    // loop skips it.
                    posAlle = pi;
                }
                else
                {
                    uint c1 = 0;
                    bool trifft = false;
                    bool invertiert = false;
                    // A set must consume one text character; at the end of the text it fails.
                    uint s1 = Lies( s, ref si );
                    if( s1 == 0 )
                        return Treffer.Nein;
                    if( ( p1 = Lies( p, ref pi ) ) == '^' )
                    {
                        invertiert = true;
                        p1 = Lies( p, ref pi );
                    }
                    if( p1 == ']' )
                    {
                        // Ein "]" gleich am Anfang gehört zur Menge.
                        if( s1 == ']' )
                            trifft = true;
                        p1 = Lies( p, ref pi );
                    }
                    while( p1 != 0 && p1 != ']' )
                    {
                        // A range needs a preceding character in c1 and a following character
                        // other than ']'. For example, in "[a-c]" the text 'b' lies between 'a'
                        // and 'c'.
                        if( p1 == '-' && !Ende( p, pi ) && p[pi] != ']' && c1 > 0 )
                        {
                            // Ein Bereich "a-z"; ein "-" am Ende der Menge steht für sich.
                            p1 = Lies( p, ref pi );
                            if( s1 >= c1 && s1 <= p1 )
                                trifft = true;
                            // Resetting c1 keeps "a-c-e" from chaining a second range off 'c'.
                            c1 = 0;
                        }
                        else
                        {
                            if( s1 == p1 )
                                trifft = true;
                            c1 = p1;
                        }
                        p1 = Lies( p, ref pi );
                    }
                    // The set matches only if its closing ']' was found and the hit result differs
                    // from the inversion flag; an unclosed set fails.
                    if( p1 != 0 && trifft != invertiert )
                        continue;
                    return Treffer.Nein;
                }
            }
            uint c2b = Lies( s, ref si );
            // Case folding applies only when both characters are ASCII.
            if( p1 == c2b || ( regeln.OhneGross && p1 < 0x80 && c2b < 0x80 && Klein( p1 ) == Klein( c2b ) ) )
                continue;
            // The single wildcard matches any character except the end of the text, unless it was
            // the escaped character.
            if( p1 == regeln.Eins && regeln.Eins != 0 && pi != posAlle && c2b != 0 )
                continue;
            return Treffer.Nein;
        }
        // The pattern is used up, so it is a match only if the text is also at its end or at a NUL
        // byte.
        return Ende( s, si ) ? Treffer.Ja : Treffer.Nein;
    }
}
