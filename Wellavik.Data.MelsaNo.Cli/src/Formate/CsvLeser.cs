/*
 * Splits CSV text from a TextReader into records and yields each record lazily as a string array
 * while the reader is consumed. It reads one character at a time and tracks three things: the
 * fields finished so far, the field being built, and whether a quoted section is open. Inside
 * quotes, separators and line breaks are ordinary text. CR, LF or CRLF ends a record outside
 * quotes.
 */
namespace Wellavik.Data.MelsaNo.Cli.Formate;

/// <summary>
/// Der RFC-4180-Leser für die Antwort der Influx-HTTP-API (§ 9.7).
/// </summary>
internal static class CsvLeser
{
    /// <summary>Liest CSV Datensatz für Datensatz. Eine ganz leere Zeile ohne Anführungszeichen zählt nicht.</summary>
    public static IEnumerable<string[]> Lies(TextReader leser, char trenner = ',')
    {
        ArgumentNullException.ThrowIfNull(leser);
        var felder = new List<string>();
        var feld = new System.Text.StringBuilder();
        // While this is set, every character except a quote goes into the field unchanged, so a
        // quoted field can hold commas and line breaks.
        var imZitat = false;   // innerhalb eines gequoteten Felds
        var hatInhalt = false; // das aktuelle Feld gehört zum Datensatz (≥ 1 Zeichen gesehen oder Zitat geöffnet)

        int zeichen;
        while ((zeichen = leser.Read()) >= 0)
        {
            var c = (char)zeichen;
            if (imZitat)
            {
                if (c == '"')
                {
                    // Peek decides between an escaped quote and the end of the quoted section; for
                    // example "a""b" yields a"b.
                    if (leser.Peek() == '"')
                    {
                        leser.Read();
                        feld.Append('"'); // verdoppeltes Anführungszeichen = literales Anführungszeichen
                    }
                    else
                    {
                        // Later characters up to the next separator are added to the same field,
                        // so "ab"c yields abc.
                        imZitat = false;
                    }
                }
                else
                {
                    feld.Append(c);
                }

                continue;
            }

            // A quote opens quoting only at the start of a field; in a"b the quote stays a literal
            // character.
            if (c == '"' && feld.Length == 0)
            {
                imZitat = true;
                hatInhalt = true;
            }
            else if (c == trenner)
            {
                felder.Add(feld.ToString());
                feld.Clear();
                // This is set so that a line holding only "," still counts as a record, and yields
                // two empty fields.
                hatInhalt = true;
            }
            else if (c == '\r')
            {
                // CRLF is consumed as a single line end, so the LF is not seen again as a second
                // break.
                if (leser.Peek() == '\n')
                {
                    leser.Read();
                }

                // A blank line produces nothing, while a line holding only "" produces one empty
                // field, because opening the quote set hatInhalt.
                if (hatInhalt || feld.Length > 0 || felder.Count > 0)
                {
                    felder.Add(feld.ToString());
                    yield return felder.ToArray();
                    felder.Clear();
                    feld.Clear();
                }

                hatInhalt = false;
            }
            else if (c == '\n')
            {
                if (hatInhalt || feld.Length > 0 || felder.Count > 0)
                {
                    felder.Add(feld.ToString());
                    yield return felder.ToArray();
                    felder.Clear();
                    feld.Clear();
                }

                hatInhalt = false;
            }
            else
            {
                feld.Append(c);
                hatInhalt = true;
            }
        }

        // This emits a last record that has no line break after it; input that ends with a line
        // break adds nothing here.
        if (hatInhalt || feld.Length > 0 || felder.Count > 0)
        {
            felder.Add(feld.ToString());
            yield return felder.ToArray();
        }
    }
}
