/*
 * Parses type designators such as "decimal(10,2) ARRAY[5]" or "ROW(a int, b varchar(max))
 * MULTISET" into a tree of Typangabe nodes, and builds such nodes from parts. Lies hands the text
 * to the private Leser, a cursor that reads a base type or ROW(...) and then any chain of
 * ARRAY/MULTISET suffixes, calling Grund, Zeile and Sammlung to build each node. Each node carries
 * a Wertart, a normalized Text, and an Element for collections or Felder for rows. Malformed input
 * makes Lies return null, and the caps on length and ROW nesting bound the work per input.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Wellavik.Data.Ksql.Profil;

/// <summary>
/// Beschreibt den Inhalt einer Zelle, soweit SQL Server ihn ausweist.
/// </summary>
internal sealed class Typangabe
{
    /// <summary>
    /// Die Obergrenzen, die der Rumpf unabhängig von seinem Aufrufer hält.
    /// </summary>
    internal const int Tiefendeckel = 32;
    /// <summary>
    /// Lies rejects longer text before parsing; Tiefendeckel limits how many ROW levels Leser.Typ
    /// descends, since each ROW field recurses one level deeper.
    /// </summary>
    internal const int Laengendeckel = 4000;

    /// <summary>
    /// Als Text vorhandener Inhaltsbezeichner.
    /// </summary>
    public static Typangabe Freitext { get; } = new Typangabe(Wertart.Text, "nvarchar(max)", null, null);

    /// <summary>
    /// Only Sammlung sets Element and only Zeile sets Felder; Grund and Freitext leave both null.
    /// </summary>
    private Typangabe(Wertart art, string text, Typangabe? element, (string Name, Typangabe Typ)[]? felder) =>
        (Art, Text, Element, Felder) = (art, text, element, felder);

    public Wertart Art { get; }

    /// <summary>
    /// Der Inhaltsbezeichner in der Form, die SQL Server selbst verwendet.
    /// </summary>
    public string Text { get; }

    /// <summary>
    /// Der Gegenstand der Sammlung, wenn die Zelle eine ausweist.
    /// </summary>
    public Typangabe? Element { get; }

    /// <summary>
    /// Die benannten Felder des anonymen Datensatzes, wenn die Zelle einen ausweist.
    /// </summary>
    public (string Name, Typangabe Typ)[]? Felder { get; }

    public override string ToString() => Text;

    /// <summary>
    /// Zerreißt einen Inhaltsbezeichner in den Rumpf der Grammatik.
    /// </summary>
    public static Typangabe? Lies(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Length > Laengendeckel) return null;
        Leser leser = new(text);
        Typangabe? ergebnis = leser.Typ(0);
        // Leftovers after a valid type, as in "int)", make AmEnde false, so the parse fails.
        return ergebnis is not null && leser.AmEnde ? ergebnis : null;
    }

    /// <summary>
    /// Zusammengesetzt aus seinen Benennungen.
    /// </summary>
    public static Typangabe Zeile((string Name, Typangabe Typ)[] felder)
    {
        // Names pass through Bezeichner, so fields ("a", int) and ("b c", varchar(10)) give ROW(a
        // int, "b c" varchar(10)); each field's own Text is reused, nested types included.
        StringBuilder text = new("ROW(");
        for (int i = 0; i < felder.Length; i++)
            text.Append(i > 0 ? ", " : string.Empty).Append(Bezeichner(felder[i].Name)).Append(' ').Append(felder[i].Typ.Text);
        return new Typangabe(Wertart.Zeile, text.Append(')').ToString(), null, felder);
    }

    /// <summary>
    /// Ein Feld oder eine Multimenge aus ihrem Gegenstand.
    /// </summary>
    public static Typangabe Sammlung(Typangabe element, bool menge, int? hoechstzahl = null) =>
        new(menge ? Wertart.Multimenge : Wertart.Feld, element.Text + (menge ? " MULTISET": " ARRAY") + (hoechstzahl is { } h ? $"[{h.ToString(CultureInfo.InvariantCulture)}]" : string.Empty), element, null);

    /// <summary>
    /// Ein vom Server ausgewiesener Inhaltsbezeichner, in dem nichts auszulesen ist,
    /// außer der Bedeutung der Zelle im Ergebnis.
    /// </summary>
    public static Typangabe Grund(string text) => new(ArtVon(text), text, null, null);

    /// <summary>
    /// Eine Einschränkung, die SQL Server selbst für einen Namen braucht.
    /// </summary>
    public static string Bezeichner(string name) =>
        name.Length > 0 && (char.IsAsciiLetter(name[0]) || name[0] == '_') &&
            name.AsSpan().IndexOfAnyExcept(Wortzeichen) < 0 ? name : '"' + name.Replace("\"", "\"\"", StringComparison.Ordinal) + '"';

    /// <summary>
    /// Classifies by the first word only, cut at the first space or '(' and lowercased, so
    /// "DECIMAL(10,2)" maps to Dezimal; any unlisted word maps to Text.
    /// </summary>
    private static Wertart ArtVon(string text)
    {
        int wortende = text.AsSpan().IndexOfAny([' ', '(']);
        string wort = (wortende < 0 ? text : text[..wortende]).ToLowerInvariant();
        // The phrase may appear anywhere, so "timestamp(3) WITH TIME ZONE" gives MitVersatz, while
        // plain "timestamp(3)" gives Zeitpunkt.
        bool mitZeit = text.Contains("WITH TIME ZONE", StringComparison.OrdinalIgnoreCase);

        return wort switch
        {
            "bit" or "boolean" or "bool" => Wertart.Wahr,
            "tinyint" => Wertart.Byte,
            "smallint" => Wertart.Kurz,
            "int" or "integer" => Wertart.Ganz,
            "bigint" => Wertart.Lang,
            "real" => Wertart.Einfach,
            "double" or "float" => Wertart.Doppelt,
            "dec" or "decimal" or "numeric" or "money" or "smallmoney" => Wertart.Dezimal,
            "datetimeoffset" => Wertart.MitVersatz,
            "date" or "datetime" or "datetime2" or "timestamp" or "smalldatetime" => mitZeit ? Wertart.MitVersatz : Wertart.Zeitpunkt,
            "time" => mitZeit ? Wertart.MitVersatz : Wertart.Uhrzeit,
            "uniqueidentifier" => Wertart.Kennung,
            "blob" or "binary" or "image" or "varbinary" => Wertart.Bytes,
            "interval" => Wertart.Intervall,
            "decfloat" => Wertart.Dezimalgleitkomma,
            _ => Wertart.Text,
        };
    }

    /// <summary>
    /// A name made only of these characters and starting with a letter or underscore stays unquoted
    /// in Bezeichner.
    /// </summary>
    private static readonly SearchValues<char> Wortzeichen =
        SearchValues.Create("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789_".AsSpan());

    /// <summary>
    /// Forward-only cursor: _stelle only advances and is never reset, so each Lies call needs its
    /// own Leser.
    /// </summary>
    private sealed class Leser(string text)
    {
        public bool AmEnde { get { Leerraum(); return _stelle == _text.Length; } }

        private string _text = text;
        private int _stelle;
        /// <summary>
        /// Each suffix wraps the previous result, so "int ARRAY MULTISET" is a multiset whose
        /// element is an int array.
        /// </summary>
        public Typangabe? Typ(int tiefe)
        {
            // Exceeding the cap fails the whole parse, which bounds the recursion through
            // ZeileLesen.
            if (tiefe > Tiefendeckel) return null;

            Leerraum();
            // ROW starts a row only when '(' follows after optional whitespace; a bare ROW is read
            // by GrundLesen as an ordinary word.
            Typangabe? grund = IstWort("ROW") && Folgt('(', 3) ? ZeileLesen(tiefe) : GrundLesen();
            while (grund is not null)
            {
                if (NimmWort("ARRAY"))
                {
                    int? hoechstzahl = null;
                    Leerraum();
                    // Once '[' is taken it must hold a number and a closing ']', so "int ARRAY[]"
                    // yields null.
                    if (Nimm('['))
                    {
                        Leerraum();
                        hoechstzahl = Zahl();
                        Leerraum();
                        if (hoechstzahl is null || !Nimm(']')) return null;
                    }
                    grund = Sammlung(grund, menge: false, hoechstzahl);
                }
                else if (NimmWort("MULTISET")) grund = Sammlung(grund, menge: true);
                else break;
            }
            return grund;
        }

        /// <summary>
        /// Called only after Typ has seen "ROW" and a following '(', which is why it skips three
        /// characters, whitespace and one character unchecked.
        /// </summary>
        private Typangabe? ZeileLesen(int tiefe)
        {
            _stelle += 3;
            Leerraum();
            _stelle++;
            List<(string, Typangabe)> felder = [];
            do
            {
                Leerraum();
                string? name = Name();
                // An empty list such as "ROW()" fails here because Name finds no name.
                Typangabe? feldtyp = name is null ? null : Typ(tiefe + 1);
                if (feldtyp is null) return null;
                felder.Add((name!, feldtyp));
                Leerraum();
                if (Nimm(')')) return Typangabe.Zeile([.. felder]);
            }
            while (Nimm(','));
            // Anything other than ',' or ')' after a field, or the end of input, fails the row.
            return null;
        }

        /// <summary>
        /// Normalizes while reading: words are joined by single spaces and parameter lists lose
        /// their whitespace, so "decimal ( 10 , 2 )" becomes "decimal(10,2)".
        /// </summary>
        private Typangabe? GrundLesen()
        {
            StringBuilder text = new();
            while (true)
            {
                Leerraum();
                // ')' and ',' end a ROW field, while '[' and the suffix words are left for Typ.
                if (_stelle >= _text.Length || _text[_stelle] is ')' or ',' or '[' || IstWort("ARRAY") || IstWort("MULTISET")) break;
                if (Nimm('('))
                {
                    text.Append('(');
                    while (true)
                    {
                        Leerraum();
                        // Parameters may only be numbers or max; anything else fails the parse.
                        if (Zahl() is { } zahl) text.Append(zahl.ToString(CultureInfo.InvariantCulture));
                        else if (NimmWort("max")) text.Append("max");
                        else return null;
                        Leerraum();
                        if (Nimm(')')) break;
                        if (!Nimm(',')) return null;
                        text.Append(',');
                    }
                    text.Append(')');
                    continue;
                }
                int anfang = _stelle;
                while (_stelle < _text.Length && (char.IsAsciiLetterOrDigit(_text[_stelle]) || _text[_stelle] == '_')) _stelle++;
                // A character that is neither whitespace, a word character nor a stop character
                // ends here with null, so "a.b" fails at the '.'.
                if (_stelle == anfang) return null;
                text.Append(text.Length > 0 ? " " : string.Empty).Append(_text, anfang, _stelle - anfang);
            }
            // Nothing read at all, as for input starting with ARRAY or ')', yields null.
            return text.Length > 0 ? Grund(text.ToString()) : null;
        }

        /// <summary>
        /// Inverse of Bezeichner's quoting: inside quotes "" stands for one quote; an empty quoted
        /// name, an unclosed quote, or a bare word starting with a digit gives null.
        /// </summary>
        private string? Name()
        {
            if (Nimm('"'))
            {
                StringBuilder name = new();
                while (_stelle < _text.Length)
                {
                    char zeichen = _text[_stelle++];
                    if (zeichen != '"') name.Append(zeichen);
                    else if (Nimm('"')) name.Append('"');
                    else return name.Length > 0 ? name.ToString() : null;
                }
                return null;
            }
            int anfang = _stelle;
            while (_stelle < _text.Length && (char.IsAsciiLetterOrDigit(_text[_stelle]) || _text[_stelle] == '_')) _stelle++;
            return _stelle > anfang && !char.IsAsciiDigit(_text[anfang]) ? _text[anfang.. _stelle] : null;
        }

        /// <summary>
        /// Reads at most ten unsigned digits; TryParse rejects values above int.MaxValue such as
        /// 9999999999, and an eleventh digit stays unread, so the caller's ']', ')' or ',' check
        /// fails.
        /// </summary>
        private int? Zahl()
        {
            int anfang = _stelle;
            while (_stelle < _text.Length && char.IsAsciiDigit(_text[_stelle]) && _stelle - anfang < 10) _stelle++;
            return _stelle > anfang && int.TryParse(_text.AsSpan(anfang, _stelle - anfang), NumberStyles.None, CultureInfo.InvariantCulture, out int wert)
                ? wert : null;
        }

        private void Leerraum() { while (_stelle < _text.Length && char.IsWhiteSpace(_text[_stelle])) _stelle++; }

        private bool Nimm(char zeichen)
        {
            if (_stelle >= _text.Length || _text[_stelle] != zeichen) return false;
            _stelle++;
            return true;
        }

        /// <summary>
        /// Requires a non-word character or the end after the match, so "arrays" is not ARRAY;
        /// unlike NimmWort it skips no whitespace.
        /// </summary>
        private bool IstWort(string wort) => string.Compare(_text, _stelle, wort, 0, wort.Length, StringComparison.OrdinalIgnoreCase) == 0 &&
            _stelle + wort.Length <= _text.Length && (_stelle + wort.Length == _text.Length || (!char.IsAsciiLetterOrDigit(_text[_stelle + wort.Length]) && _text[_stelle + wort.Length] != '_'));

        /// <summary>
        /// On a miss _stelle still stays after the skipped whitespace.
        /// </summary>
        private bool NimmWort(string wort) { Leerraum(); if (!IstWort(wort)) return false; _stelle += wort.Length; return true; }

        /// <summary>
        /// Peeks without moving _stelle: skips nachWort characters and any whitespace, then tests
        /// for zeichen.
        /// </summary>
        private bool Folgt(char zeichen, int nachWort)
        {
            int i = _stelle + nachWort;
            while (i < _text.Length && char.IsWhiteSpace(_text[i])) i++;
            return i < _text.Length && _text[i] == zeichen;
        }
    }
}
