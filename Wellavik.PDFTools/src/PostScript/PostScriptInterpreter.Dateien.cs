/*
 * Provides the interpreter's file reading: single bytes come either from the innermost open source
 * in `_quellen` or from a filter file, whose data is loaded once on first use and then read
 * through a per-filter position. `eexec` collects the rest of a file as ciphertext, decrypts it
 * and runs the plaintext as a new source with `systemdict` pushed on the dictionary stack. When
 * the ciphertext comes from the current file, each decrypted byte keeps the index in the outer
 * text just past its input. Closing the decrypted source uses that table to move the outer source
 * back to where reading should resume. The outer source's position is otherwise left at its end.
 */
using System.Text;

namespace Wellavik.PDFTools.PostScript;

/// <summary>
/// Der Dateiteil des Auswerters: <c>currentfile</c> und die Filterdateien, das Lesen daraus und
/// <c>eexec</c>.
/// </summary>
internal sealed partial class PostScriptInterpreter
{
    // ------------------------------------------------------------------
    //  Dateien und Quellen
    // ------------------------------------------------------------------

    private Quelle AktuelleQuelle()
    {
        // Searches from the top of the list down, skipping sources that are marked closed but
        // still listed, so the innermost open one wins; an empty list or all-closed list raises
        // ioerror.
        for (int i = _quellen.Count - 1; i >= 0; i--)
        {
            if (!_quellen[i].Geschlossen) return _quellen[i];
        }
        throw new PsFehler("ioerror", "currentfile");
    }

    private void SchliesseAktuelleQuelle()
    {
        Quelle quelle = AktuelleQuelle();
        quelle.Geschlossen = true;
        // Only an eexec source read from the current file has both an outer source and a position
        // table. Example: after 10 decrypted characters were read, the outer source resumes at
        // `map[9]`. With nothing read, the outer source keeps its current position.
        if (quelle.Aussen is { } aussen && quelle.AussenPos is { } map)
        {
            // Der aeussere Text geht hinter dem zuletzt entschluesselten Byte weiter.
            aussen.Pos = quelle.Pos == 0 ? aussen.Pos : map[Math.Min(quelle.Pos, map.Length) - 1];
        }
    }

    /// <summary>
    /// Lese-Zustand einer Filterdatei. Liest der Filter aus <c>currentfile</c> (oder aus einem solchen
    /// Filter), werden seine Daten erst beim ersten Lesen geholt, denn erst dann steht die Datei
    /// hinter dem Operator, der sie liest (etwa <c>image</c>).
    /// </summary>
    private sealed class Filterzustand
    {
        /// <summary>
        /// Index of the next byte to hand out from `Daten`.
        /// </summary>
        public int Pos;
        /// <summary>
        /// Stays null until the first read, when it is filled from `Lader` or from the file's eager
        /// bytes.
        /// </summary>
        public byte[]? Daten;
        public Func<byte[]>? Lader;
    }

    /// <summary>
    /// The table creates a state on the first lookup for each filter object and keeps it only as
    /// long as that object lives.
    /// </summary>
    private Filterzustand Zustand(PsFilterFile datei) => _filter.GetValue(datei, _ => new Filterzustand());

    private byte[] Daten(PsFilterFile datei)
    {
        Filterzustand zustand = Zustand(datei);
        if (zustand.Daten is null)
        {
            // The loader is cleared before it is called, so it runs at most once even if it
            // throws.
            Func<byte[]>? lader = zustand.Lader;
            zustand.Lader = null;
            zustand.Daten = lader is null ? datei.EagerBytes : lader();
        }
        return zustand.Daten;
    }

    /// <summary>
    /// Hands out everything from the read position on and moves the position to the end, so later
    /// reads of this filter see end of data; `Math.Min` covers a position already past the end.
    /// </summary>
    private byte[] RestVon(PsFilterFile datei)
    {
        byte[] daten = Daten(datei);
        Filterzustand zustand = Zustand(datei);
        byte[] rest = daten[Math.Min(zustand.Pos, daten.Length)..];
        zustand.Pos = daten.Length;
        return rest;
    }

    /// <summary>
    /// Returns a byte value 0–255 or -1 at end of data; any plain file object reads from the
    /// current source, whichever object was passed.
    /// </summary>
    private int LiesByte(PostScriptValue datei)
    {
        switch (datei)
        {
            case PsFile:
            {
                Quelle quelle = AktuelleQuelle();
                if (quelle.Pos >= quelle.Text.Length) return -1;
                // Source text holds one byte per character, so the low eight bits of the character
                // are the byte.
                return quelle.Text[quelle.Pos++] & 0xFF;
            }
            case PsFilterFile f:
            {
                byte[] daten = Daten(f);
                Filterzustand zustand = Zustand(f);
                return zustand.Pos < daten.Length ? daten[zustand.Pos++] : -1;
            }
            default:
                throw new PsFehler("typecheck", "read");
        }
    }

    /// <summary>
    /// Like `LiesByte` but does not advance, and answers -1 instead of raising typecheck for
    /// operands that are not files.
    /// </summary>
    private int SpaeheByte(PostScriptValue datei)
    {
        switch (datei)
        {
            case PsFile:
            {
                Quelle quelle = AktuelleQuelle();
                return quelle.Pos < quelle.Text.Length ? quelle.Text[quelle.Pos] & 0xFF : -1;
            }
            case PsFilterFile f:
            {
                byte[] daten = Daten(f);
                Filterzustand zustand = Zustand(f);
                return zustand.Pos < daten.Length ? daten[zustand.Pos] : -1;
            }
            default:
                return -1;
        }
    }

    /// <summary>
    /// Returns the value of one hexadecimal digit in either case, or -1 for any other character.
    /// </summary>
    private static int HexWert(int b) =>
        b is >= '0' and <= '9' ? b - '0' :
        b is >= 'a' and <= 'f' ? b - 'a' + 10 :
        b is >= 'A' and <= 'F' ? b - 'A' + 10 : -1;

    /// <summary>
    /// <c>eexec</c>: entschluesselt den Rest der Datei (binaer oder hexadezimal) mit dem
    /// eexec-Schluessel und fuehrt den Klartext aus, mit <c>systemdict</c> oben auf dem Stapel.
    /// </summary>
    private void Eexec(PostScriptValue datei)
    {
        if (datei is PsFilterFile filter)
        {
            // Filter input is always taken as binary ciphertext, without a position table, because
            // there is no outer text to move back into.
            FuehreEexecAus(RestVon(filter), null, null);
            return;
        }
        Quelle quelle = AktuelleQuelle();
        string text = quelle.Text;
        int pos = quelle.Pos;
        while (pos < text.Length && text[pos] is ' ' or '\t' or '\r' or '\n') pos++;
        // Hex is assumed only if at least four characters remain and all four are hex digits;
        // otherwise the rest is binary.
        bool hex = pos + 4 <= text.Length;
        for (int i = pos; hex && i < pos + 4; i++) hex = HexWert(text[i]) >= 0;
        var chiffre = new List<byte>();
        var map = new List<int>();
        if (hex)
        {
            // `hoch` holds a pending high nibble, -1 when none. Whitespace between digits is
            // skipped, any other non-hex character ends the data, and a lone last nibble is
            // dropped.
            int hoch = -1;
            for (int i = pos; i < text.Length; i++)
            {
                int wert = HexWert(text[i]);
                if (wert < 0)
                {
                    if (text[i] is ' ' or '\t' or '\r' or '\n') continue;
                    break;
                }
                if (hoch < 0) hoch = wert;
                else
                {
                    chiffre.Add((byte)((hoch << 4) | wert));
                    // Records the outer index just after the second digit of this byte. Example:
                    // "a1 b2" starting at 0 gives byte 0xA1 with 2 and 0xB2 with 5.
                    map.Add(i + 1);
                    hoch = -1;
                }
            }
        }
        else
        {
            // In binary form every remaining character up to the end of the text becomes one
            // ciphertext byte.
            for (int i = pos; i < text.Length; i++)
            {
                chiffre.Add((byte)text[i]);
                map.Add(i + 1);
            }
        }
        FuehreEexecAus(chiffre.ToArray(), quelle, map.ToArray());
    }

    private void FuehreEexecAus(byte[] chiffre, Quelle? aussen, int[]? map)
    {
        // The first four plaintext bytes are dropped; `Math.Min` keeps very short input from going
        // out of range, and the table is sliced by the same count so its entries line up with the
        // plaintext string.
        byte[] klar = AlnoTo.Fonts.Type1Crypt.Decrypt(chiffre, AlnoTo.Fonts.Type1Crypt.EexecR, 0);
        int skip = Math.Min(4, klar.Length);
        var quelle = new Quelle(Encoding.Latin1.GetString(klar, skip, klar.Length - skip))
        {
            Aussen = aussen,
            AussenPos = map?[skip..]
        };
        if (aussen is not null)
        {
            // The outer source is moved to its end so it is not read again after the decrypted
            // code finishes, unless closing the decrypted source moves it back.
            aussen.Pos = aussen.Text.Length;
        }
        _dicts.Add(_systemDict);
        // The depth of the pushed entry is remembered so the cleanup removes only that entry. The
        // removal is skipped if the code has already popped it. Dictionaries the code left above
        // it stay on the stack.
        int tiefe = _dicts.Count;
        try
        {
            FuehreAus(quelle);
        }
        finally
        {
            if (_dicts.Count >= tiefe && ReferenceEquals(_dicts[tiefe - 1], _systemDict))
            {
                _dicts.RemoveAt(tiefe - 1);
            }
        }
    }
}
