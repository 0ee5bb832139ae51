using System;

namespace Wellavik.Data.Sqlite.Schema;

/// <summary>
/// Die Spaltenaffinität nach dem deklarierten Typnamen: Schlüsselteilwortregeln.
/// </summary>
internal static class Affinitaet
{
    /// <summary>Die Spaltenaffinität des deklarierten Typnamens.</summary>
    internal static Affinitaetsart Aus(string deklarierterTyp)
    {
        var text = deklarierterTyp.AsSpan();
        // The rules are tried in this order, so "FLOATING POINT" and "CHARINT" are Integer through
        // "INT". A null name gives an empty span and thus Blob.
        if (Enthaelt(text, "INT"))
            return Affinitaetsart.Integer;
        if (Enthaelt(text, "CHAR") || Enthaelt(text, "CLOB") || Enthaelt(text, "TEXT"))
            return Affinitaetsart.Text;
        if (text.Length == 0 || Enthaelt(text, "BLOB"))
            return Affinitaetsart.Blob;
        if (Enthaelt(text, "REAL") || Enthaelt(text, "FLOA") || Enthaelt(text, "DOUB"))
            return Affinitaetsart.Real;
        // Anything else, such as "DECIMAL" or "STRING", is NUMERIC.
        return Affinitaetsart.Numeric;
    }

    /// <summary>
    /// Die strikte Tabellenaffinität des deklarierten Typnamens: ANY wird Blob,
    /// alles andere die Schlüsselteilwortregel.
    /// </summary>
    internal static Affinitaetsart AusStrikt(string deklarierterTyp)
        => Sql.Namen.Gleich(deklarierterTyp, "ANY") ? Affinitaetsart.Blob : Aus(deklarierterTyp);

    /// <summary>
    /// Ob der Namensteil in der Folge enthalten ist, ohne Beachtung der ASCII-Groß- und
    /// -Kleinschreibung.
    /// </summary>
    private static bool Enthaelt(System.ReadOnlySpan<char> text, string teil)
    {
        for (var i = 0; i + teil.Length <= text.Length; i++)
        {
            var passt = true;
            for (var j = 0; j < teil.Length && passt; j++)
            {
                var z = text[i + j];
                // Only a to z are upper-cased, so teil must be in capitals, and non-ASCII letters
                // never match.
                if (z is >= 'a' and <= 'z')
                    z = (char)(z - 32);
                passt = z == teil[j];
            }
            if (passt)
                return true;
        }
        return false;
    }
}
