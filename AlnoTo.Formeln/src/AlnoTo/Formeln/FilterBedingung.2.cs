/*
 * Evaluates one column comparison against an IFormelKontext and converts it to and from
 * spreadsheet-style formula text and JSON. FilterBedingung validates its values once at
 * construction, then Erfuellt reads the cell through kontext.Feld and branches on Art, using the
 * shared helpers IstLeer, Gleich, Vergleiche and Zahl. AppendFormula writes text through
 * Formelform.SchreibeFeld and SchreibeWert in fixed shapes: ISNUMBER(SEARCH(...)), LEFT/RIGHT(...)
 * = text, AND(>=, <=), OR(=, ...) and = "". Formelform.Lies walks a parsed Formel.Knoten tree,
 * recognizes those same shapes, and returns null for anything a filter cannot express.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace AlnoTo.Formeln;

/// <summary>Der Vergleich einer einzelnen Spalte mit einem Wert.</summary>
public sealed class FilterBedingung : FilterAusdruck
{
    /// <param name="art">alles ausser <see cref="FilterArt.Zwischen"/> und
    /// <see cref="FilterArt.InListe"/>, die haben ihre eigenen Werte</param>
    public FilterBedingung(string feld, FilterArt art, FormelWert wert = default)
        : this(feld, art, wert, default, [])
    {
        // Zwischen needs an upper bound and InListe needs a list, and this constructor takes
        // neither, so those two go through the static factories; the chained constructor's checks
        // have already run at this point.
        if (art is FilterArt.Zwischen or FilterArt.InListe)
            throw new ArgumentException($"{art} wird mit {nameof(Zwischen)} bzw. {nameof(InListe)} gebaut.", nameof(art));
        // Only Leer, NichtLeer, Gleich and Ungleich accept an empty value. With Gleich it matches
        // an empty cell through Gleich(); every other comparison needs a concrete value.
        if (art is not (FilterArt.Leer or FilterArt.NichtLeer or FilterArt.Gleich or FilterArt.Ungleich) &&
            wert.Art == FormelArt.Leer)
            throw new ArgumentException($"{art} braucht einen Wert.", nameof(wert));
    }

    /// <summary>
    /// All public paths end here, so the field, range and value checks below apply to every
    /// instance.
    /// </summary>
    private FilterBedingung(string feld, FilterArt art, FormelWert wert,
        FormelWert bis, IReadOnlyList<FormelWert> werte)
    {
        if (string.IsNullOrEmpty(feld)) throw new ArgumentException("Das Feld fehlt.", nameof(feld));
        // Rejects integers cast to FilterArt whose underlying value lies outside 0 up to
        // NichtLeer's value.
        if ((int)art is < 0 or > (int)FilterArt.NichtLeer) throw new ArgumentOutOfRangeException(nameof(art));
        Pruefe(wert, nameof(wert));
        Pruefe(bis, nameof(bis));
        // Each list entry gets the same error and finiteness check as the single values.
        foreach (var item in werte) Pruefe(item, nameof(werte));
        // The three text comparisons keep only a value built from wert.Text, so a non-text
        // argument is stored in its text form.
        if (art is FilterArt.Enthaelt or FilterArt.BeginntMit or FilterArt.EndetMit)
            wert = FormelWert.Aus(wert.Text);  // Textvergleiche arbeiten mit dem Text des Wertes
        // Leer and NichtLeer drop any given value, so evaluation and JSON never carry a stray one.
        if (art is FilterArt.Leer or FilterArt.NichtLeer) wert = default;
        Feld = feld; Art = art; Wert = wert; Bis = bis; Werte = werte;
    }

    /// <summary>
    /// Rejects error values and numbers that are NaN or infinite; it is called for wert, bis and
    /// every list entry.
    /// </summary>
    private static void Pruefe(FormelWert wert, string name)
    {
        if (wert.IstFehler) throw new ArgumentException("Ein Fehlerwert ist kein Filterwert.", name);
        if (wert.Art == FormelArt.Zahl && !double.IsFinite(wert.Zahl))
            throw new ArgumentException("Eine Filterzahl ist endlich.", name);
    }

    /// <summary>Wert1 &lt;= Spalte &lt;= Wert2, beide Grenzen drin.</summary>
    public static FilterBedingung Zwischen(string feld, FormelWert von, FormelWert bis)
    {
        // Both bounds are required, but their order is not checked. If von compares above bis, the
        // two tests in Erfuellt cannot both pass, so nothing matches.
        if (von.Art == FormelArt.Leer || bis.Art == FormelArt.Leer)
            throw new ArgumentException("Ein Bereich braucht beide Grenzen.");
        return new(feld, FilterArt.Zwischen, von, bis, []);
    }

    /// <summary>Der Feldwert ist einer von diesen Werten.</summary>
    public static FilterBedingung InListe(string feld, params IEnumerable<FormelWert> werte)
    {
        // The sequence is copied into a new list, so later changes to the caller's collection do
        // not reach the filter; an empty list is allowed and matches nothing.
        ArgumentNullException.ThrowIfNull(werte);
        var liste = new List<FormelWert>(werte);
        return new(feld, FilterArt.InListe, default, default, new ReadOnlyCollection<FormelWert>(liste));
    }

    /// <summary>
    /// Wert stays default for Leer, NichtLeer and InListe, Bis is set only by Zwischen, and Werte
    /// is empty except for InListe.
    /// </summary>
    public string Feld { get; }
    public FilterArt Art { get; }
    public FormelWert Wert { get; }
    public FormelWert Bis { get; }
    public IReadOnlyList<FormelWert> Werte { get; }

    public override bool Erfuellt(IFormelKontext kontext)
    {
        // A cell holding an error value fails every condition, including NichtLeer and Ungleich.
        ArgumentNullException.ThrowIfNull(kontext);
        var zelle = kontext.Feld(Feld);
        if (zelle.IstFehler) return false;
        // Empty means either the Leer kind or a text of length zero; the same rule decides = "" in
        // Gleich.
        var leer = IstLeer(zelle);
        if (Art == FilterArt.Leer) return leer;
        if (Art == FilterArt.NichtLeer) return !leer;

        // The three text tests use the cell's Text form ordinally and ignore case, so a number
        // cell is matched on its text.
        if (Art == FilterArt.Enthaelt)
            return zelle.Text.Contains(Wert.Text, StringComparison.OrdinalIgnoreCase);
        if (Art == FilterArt.BeginntMit)
            return zelle.Text.StartsWith(Wert.Text, StringComparison.OrdinalIgnoreCase);
        if (Art == FilterArt.EndetMit)
            return zelle.Text.EndsWith(Wert.Text, StringComparison.OrdinalIgnoreCase);
        if (Art == FilterArt.Gleich) return Gleich(zelle, Wert, leer);
        // Ungleich is the exact negation of Gleich, so an empty cell against a non-empty value
        // counts as unequal and matches.
        if (Art == FilterArt.Ungleich) return !Gleich(zelle, Wert, leer);
        if (Art == FilterArt.InListe)
        {
            foreach (var wert in Werte)
                if (Gleich(zelle, wert, leer)) return true;
            return false;
        }

        // ein leeres Feld erfuellt keinen Groessenvergleich
        if (leer) return false;
        // Only ordering comparisons use the context's culture, and only when both sides are text.
        var kultur = kontext.Kultur;
        if (Art == FilterArt.Zwischen)
        {
            var unten = Vergleiche(zelle, Wert, kultur);
            var oben = Vergleiche(zelle, Bis, kultur);
            // A bound that cannot be compared yields null, and a null never satisfies either
            // pattern. Example: cell 5 with bounds 1 and 10 gives 1 and -1, so the cell matches.
            return unten is >= 0 && oben is <= 0;
        }
        var vergleich = Vergleiche(zelle, Wert, kultur);
        // A null comparison fails; the default arm covers GroesserGleich, the only ordering Art
        // left at this point.
        return vergleich is { } r && Art switch
        {
            FilterArt.Kleiner => r < 0,
            FilterArt.KleinerGleich => r <= 0,
            FilterArt.Groesser => r > 0,
            _ => r >= 0
        };
    }

    private static bool IstLeer(FormelWert w) =>
        w.Art == FormelArt.Leer || (w.Art == FormelArt.Text && w.Text.Length == 0);

    /// <summary>Gleich ist Excels Vergleich: Text ohne Gross und Klein, ein Datum mit einer
    /// Zahl gegenueber ihrer Zahl.</summary>
    private static bool Gleich(FormelWert feld, FormelWert wert, bool feldLeer)
    {
        // Two empty sides are equal; exactly one empty side is unequal.
        if (feldLeer || IstLeer(wert)) return feldLeer && IstLeer(wert);
        // Text on either side forces a case-insensitive comparison of both Text forms, even if the
        // other side is a number.
        if (feld.Art == FormelArt.Text || wert.Art == FormelArt.Text)
            return string.Equals(feld.Text, wert.Text, StringComparison.OrdinalIgnoreCase);
        // Dates become their Excel serial number here, so a date equals a number exactly when that
        // number is its serial.
        var a = Zahl(feld);
        var b = Zahl(wert);
        return a == b;
    }

    /// <summary>Text vergleicht nach der Kultur ohne Gross- und Kleinschreibung, ein Datum
    /// mit einem Datum direkt, alles andere als Zahl; null, wenn eine Seite keine Zahl ist.</summary>
    private static int? Vergleiche(FormelWert feld, FormelWert wert, CultureInfo kultur)
    {
        // Two texts are ordered by the culture's collation, ignoring case; mixed text and number
        // fall through to number parsing below.
        if (feld.Art == FormelArt.Text && wert.Art == FormelArt.Text)
            return kultur.CompareInfo.Compare(feld.Text, wert.Text, CompareOptions.IgnoreCase);
        // Two dates compare directly, so the time of day counts.
        if (feld.Art == FormelArt.Datum && wert.Art == FormelArt.Datum)
            return feld.Datum.CompareTo(wert.Datum);
        // If either side has no numeric reading, such as a text like abc, the result is null and
        // the ordering test fails.
        var a = Zahl(feld);
        var b = Zahl(wert);
        return a is not null && b is not null ? a.Value.CompareTo(b.Value) : null;
    }

    /// <summary>
    /// Text is parsed with the invariant culture and Float style, so 1.5 parses but 1,5 does not.
    /// </summary>
    private static double? Zahl(FormelWert w) => w.Art switch
    {
        FormelArt.Zahl or FormelArt.Wahrheitswert => w.Zahl,
        FormelArt.Datum => Formel.ExcelSeriennummer(w.Datum),
        FormelArt.Text => double.TryParse(w.Text, NumberStyles.Float,
            CultureInfo.InvariantCulture, out var d) ? d : null,
        _ => null
    };

    /// <summary>
    /// Adds this condition's column to the target only if it is not already listed.
    /// </summary>
    internal override void CollectFields(List<string> ziel) => AddDistinctField(ziel, Feld);

    internal override void AppendFormula(StringBuilder ziel)
    {
        if (Art == FilterArt.Enthaelt)
        {
            // SEARCH ignores case as the evaluation does, and ISNUMBER turns a found position into
            // TRUE. The searched word comes first and the column second, which is the order Lies
            // expects.
            ziel.Append("ISNUMBER(SEARCH(");
            Formelform.SchreibeWert(ziel, Wert);
            ziel.Append(", ");
            Formelform.SchreibeFeld(ziel, Feld);
            ziel.Append("))");
        }
        else if (Art is FilterArt.BeginntMit or FilterArt.EndetMit)
        {
            ziel.Append(Art == FilterArt.BeginntMit ? "LEFT(" : "RIGHT(");
            Formelform.SchreibeFeld(ziel, Feld);
            // n is the value's text length, e.g. "Ab" gives LEFT([Name], 2) = "Ab"; Bedingung
            // reads it back only when n equals that length.
            ziel.Append(", ").Append(Wert.Text.Length.ToString(CultureInfo.InvariantCulture)).Append(") = ");
            Formelform.SchreibeWert(ziel, Wert);
        }
        else if (Art == FilterArt.Zwischen)
        {
            // >= comes first and <= second, on the same column, which is exactly what Bereich
            // requires to rebuild a range.
            ziel.Append("AND(");
            Vergleich(ziel, ">=", Wert);
            ziel.Append(", ");
            Vergleich(ziel, "<=", Bis);
            ziel.Append(')');
        }
        else if (Art == FilterArt.InListe)
        {
            // An empty list can match nothing, so it is written as the constant FALSE.
            if (Werte.Count == 0) { ziel.Append("FALSE"); return; }
            ziel.Append("OR(");
            for (var i = 0; i < Werte.Count; i++)
            {
                if (i > 0) ziel.Append(", ");
                Vergleich(ziel, "=", Werte[i]);
            }
            ziel.Append(')');
        }
        else if (Art is FilterArt.Leer or FilterArt.NichtLeer)
            Vergleich(ziel, Art == FilterArt.Leer ? "=" : "<>", FormelWert.Aus(""));
        else
            Vergleich(ziel, Formelform.Zeichen(Art), Wert);
    }

    private void Vergleich(StringBuilder ziel, string zeichen, FormelWert wert)
    {
        Formelform.SchreibeFeld(ziel, Feld);
        ziel.Append(' ').Append(zeichen).Append(' ');
        Formelform.SchreibeWert(ziel, wert);
    }

    internal override void WriteJson(Utf8JsonWriter w)
    {
        w.WriteStartObject();
        w.WriteString("feld", Feld);
        w.WriteString("art", OperatorText(Art));
        // InListe writes only the werte array; Leer and NichtLeer write neither wert nor werte.
        if (Art == FilterArt.InListe)
        {
            w.WriteStartArray("werte");
            foreach (var item in Werte) WriteValue(w, item);
            w.WriteEndArray();
        }
        else if (Art != FilterArt.Leer && Art != FilterArt.NichtLeer)
        {
            w.WritePropertyName("wert"); WriteValue(w, Wert);
            // bis is written only for Zwischen, as the second bound after wert.
            if (Art == FilterArt.Zwischen) { w.WritePropertyName("bis"); WriteValue(w, Bis); }
        }
        w.WriteEndObject();
    }
}

/// <summary>Schreibt einen Filter als Formeltext und liest einen Formeltext in einen
/// Filter zurueck.</summary>
internal static class Formelform
{
    /// <summary>Das Formelzeichen eines Vergleichs.</summary>
    public static string Zeichen(FilterArt art) => art switch
    {
        FilterArt.Gleich => "=",
        FilterArt.Ungleich => "<>",
        FilterArt.Kleiner => "<",
        FilterArt.KleinerGleich => "<=",
        FilterArt.Groesser => ">",
        _ => ">=",
    };

    /// <summary>
    /// Reverses Zeichen; an unknown operator gives null, and Bedingung then rejects the node.
    /// </summary>
    private static FilterArt? ArtAus(string zeichen) => zeichen switch
    {
        "=" => FilterArt.Gleich,
        "<>" => FilterArt.Ungleich,
        "<" => FilterArt.Kleiner,
        "<=" => FilterArt.KleinerGleich,
        ">" => FilterArt.Groesser,
        ">=" => FilterArt.GroesserGleich,
        _ => null,
    };

    /// <summary>
    /// A closing bracket inside the name is doubled, e.g. a]b becomes [a]]b].
    /// </summary>
    public static void SchreibeFeld(StringBuilder ziel, string feld) =>
        ziel.Append('[').Append(feld.Replace("]", "]]", StringComparison.Ordinal)).Append(']');

    public static void SchreibeWert(StringBuilder ziel, FormelWert wert)
    {
        switch (wert.Art)
        {
            case FormelArt.Zahl:
                // R: der Text, aus dem dieselbe Zahl wieder gelesen wird
                ziel.Append(wert.Zahl.ToString("R", CultureInfo.InvariantCulture));
                break;
            case FormelArt.Wahrheitswert:
                // Booleans are written as the formula constants TRUE and FALSE.
                ziel.Append(wert.Wahrheitswert ? "TRUE" : "FALSE");
                break;
            case FormelArt.Datum:
                var d = wert.Datum;
                // eine Uhrzeit kommt als Tagesbruch dazu
                ziel.Append(CultureInfo.InvariantCulture, $"DATE({d.Year}, {d.Month}, {d.Day})");
                // Example: a time of 06:00 adds + 0.25. Wert reads this back only for a fraction
                // strictly between 0 and 1 added to a DATE call.
                if (d.TimeOfDay != TimeSpan.Zero) ziel.Append(" + ")
                    .Append(d.TimeOfDay.TotalDays.ToString("R", CultureInfo.InvariantCulture));
                break;
            default:
                // Text and any other kind are quoted, with inner quotes doubled, e.g. say "hi"
                // becomes "say ""hi""".
                ziel.Append('"').Append(wert.Text.Replace("\"", "\"\"", StringComparison.Ordinal)).Append('"');
                break;
        }
    }

    /// <summary>Null, wenn die Formel etwas enthaelt, das ein Filter nicht ausdrueckt.</summary>
    public static FilterAusdruck Lies(Formel.Knoten k, int tiefe)
    {
        // Nesting deeper than 256 levels gives null instead of recursing further.
        if (tiefe > 256) return null;
        switch (k)
        {
            case Formel.AufrufKnoten a when a.Name == "AND" || a.Name == "OR":
                // The compact range and list forms are tried first. Otherwise each argument
                // becomes its own part, and one unreadable argument makes the whole call
                // unreadable.
                if (a.Name == "AND" && Bereich(a) is { } bereich) return bereich;
                if (a.Name == "OR" && Liste(a) is { } liste) return liste;
                var teile = new List<FilterAusdruck>();
                foreach (var argument in a.Argumente)
                {
                    if (Lies(argument, tiefe + 1) is not { } teil) return null;
                    teile.Add(teil);
                }
                return new FilterGruppe(a.Name == "AND" ? FilterVerknuepfung.Und : FilterVerknuepfung.Oder, teile);
            case Formel.AufrufKnoten a when a.Name == "NOT" && a.Argumente is not null &&
                                            a.Argumente.Count == 1:
                return Lies(a.Argumente[0], tiefe + 1) is { } innen ? new FilterNicht(innen) : null;
            // This matches the shape AppendFormula writes for Enthaelt, with a text word and a
            // plain column reference.
            case Formel.AufrufKnoten a when a.Name == "ISNUMBER" && a.Argumente is not null &&
                                            a.Argumente.Count == 1 &&
                                            a.Argumente[0] is Formel.AufrufKnoten suche &&
                                            suche.Name == "SEARCH" && suche.Argumente is not null &&
                                            suche.Argumente.Count == 2 &&
                                            // das zu suchende Wort ist der erste Wert, das Feld steht dahinter
                                            suche.Argumente[1] is Formel.FeldKnoten feld &&
                                            Wert(suche.Argumente[0]) is { } wort &&
                                            wort.Art == FormelArt.Text:
                return new FilterBedingung(feld.Name, FilterArt.Enthaelt, wort);
            case Formel.OperatorKnoten o:
                return Bedingung(o);
            default: return null;
        }
    }

    /// <summary>Spalte mit Wert verglichen, = "" als leer, oder LEFT/RIGHT(Spalte, n) = Text.</summary>
    private static FilterBedingung Bedingung(Formel.OperatorKnoten o)
    {
        // The left side must be a column reference or a LEFT/RIGHT call; the right side must be a
        // literal that Wert accepts.
        if (ArtAus(o.Zeichen) is not { } art) return null;
        var links = o.Links as Formel.FeldKnoten;
        var wert = Wert(o.Rechts);
        // = "" and <> "" become Leer and NichtLeer; any other empty-text comparison keeps its
        // operator with an empty text value.
        if (links is not null)
            return wert.HasValue
                ? (wert.Value.Art == FormelArt.Text && wert.Value.Text.Length == 0 &&
                   art is FilterArt.Gleich or FilterArt.Ungleich
                    ? new FilterBedingung(links.Name, art == FilterArt.Gleich ? FilterArt.Leer : FilterArt.NichtLeer)
                    : new FilterBedingung(links.Name, art, wert.Value))
                : null;
        // LEFT(Spalte, n) = Text und RIGHT(Spalte, n) = Text, n ist die Laenge des Textes
        if (!(art == FilterArt.Gleich && wert is { Art: FormelArt.Text } auspraegung &&
              o.Links is Formel.AufrufKnoten a && (a.Name == "LEFT" || a.Name == "RIGHT") &&
              a.Argumente is not null && a.Argumente.Count == 2 &&
              a.Argumente[0] is Formel.FeldKnoten spalte &&
              Wert(a.Argumente[1]) is { } laenge &&
              laenge.Art == FormelArt.Zahl && laenge.Zahl == auspraegung.Text.Length))
            return null;
        return new FilterBedingung(spalte.Name,
            a.Name == "LEFT" ? FilterArt.BeginntMit : FilterArt.EndetMit, auspraegung);
    }

    /// <summary>AND(Spalte >= a, Spalte <= b) ist ein Bereich - die beiden Seiten muessen
    /// dieselbe Spalte sein, ein Abstand von einer anderen ist ein anderer Filter und kein
    /// Bereich der Spalte.</summary>
    private static FilterBedingung Bereich(Formel.AufrufKnoten a)
    {
        // Exactly two arguments are needed, >= first and <= second, on the same column name
        // compared ordinally. The reverse order gives null, and Lies then builds an Und group
        // instead.
        if (a.Argumente is not { Count: 2 }) return null;
        if (a.Argumente[0] is not Formel.OperatorKnoten { Zeichen: ">=" } oben ||
            oben.Links is not Formel.FeldKnoten ofeld)
            return null;
        if (a.Argumente[1] is not Formel.OperatorKnoten { Zeichen: "<=" } unten ||
            unten.Links is not Formel.FeldKnoten ufeld || ofeld.Name != ufeld.Name)
            return null;
        var von = Wert(oben.Rechts); var bis = Wert(unten.Rechts);
        // If either bound is not a readable literal, there is no range.
        return von.HasValue && bis.HasValue ? FilterBedingung.Zwischen(ofeld.Name, von.Value, bis.Value) : null;
    }

    /// <summary>Eine Reihe aus Gleich-Vergleichen ist eine Liste - aber nur, wenn alle
    /// dieselbe Spalte vergleichen und kein Wert leerer Text ist.</summary>
    private static FilterBedingung Liste(Formel.AufrufKnoten a)
    {
        // An OR with no arguments is not a list; Lies handles it as a group.
        if (a.Argumente.Count == 0) return null;
        string spalte = null;
        var werte = new List<FormelWert>();
        foreach (var argument in a.Argumente)
        {
            // An empty text value means emptiness, not a list entry, and a second column name
            // breaks the list, so Lies falls back to an Oder group.
            if (argument is not Formel.OperatorKnoten { Zeichen: "=" } g ||
                g.Links is not Formel.FeldKnoten feld ||
                Wert(g.Rechts) is not { } wert ||
                (wert.Art == FormelArt.Text && wert.Text.Length == 0) ||
                (spalte is not null && feld.Name != spalte)) return null;
            spalte = feld.Name; werte.Add(wert);
        }
        return FilterBedingung.InListe(spalte, werte);
    }

    /// <summary>Ein geschriebener Wert: ein Wert ohne Fehler, eine negative Zahl,
    /// DATE(Jahr, Monat, Tag) und ein solches Datum plus Tagesbruch; sonst null.</summary>
    private static FormelWert? Wert(Formel.Knoten k) => k switch
    {
        Formel.WertKnoten w when !w.Wert.IstFehler => w.Wert,
        Formel.VorzeichenKnoten { Zeichen: '-', Wert: Formel.WertKnoten w }
            when w.Wert.Art == FormelArt.Zahl => FormelWert.Aus(-w.Wert.Zahl),
        Formel.AufrufKnoten { Name: "DATE", Argumente: { Count: 3 } argumente }
            when argumente[0] is Formel.WertKnoten j && argumente[1] is Formel.WertKnoten m &&
                 argumente[2] is Formel.WertKnoten t &&
                 Ganz(j.Wert) is { } jahr && Ganz(m.Wert) is { } monat && Ganz(t.Wert) is { } tag &&
                 jahr is >= 1 and <= 9999 && monat is >= 1 and <= 12 &&
                 tag >= 1 && tag <= DateTime.DaysInMonth(jahr, monat)
            => FormelWert.Aus(new DateTime(jahr, monat, tag)),
        // ein Tagesbruch an einem Datum ist eine Uhrzeit an diesem Tag
        Formel.OperatorKnoten { Zeichen: "+", Rechts: Formel.WertKnoten { Wert.Art: FormelArt.Zahl } r } x
            when r.Wert.Zahl is > 0 and < 1 &&
                 Wert(x.Links) is { Art: FormelArt.Datum } basis && x.Links is Formel.AufrufKnoten
            => FormelWert.Aus(basis.Datum.AddMilliseconds(
                Math.Round(r.Wert.Zahl * TimeSpan.MillisecondsPerDay))),
        _ => null
    };

    /// <summary>
    /// Accepts whole numbers whose magnitude is below 100000, which keeps the int cast in range;
    /// e.g. 12.0 gives 12 and 3.5 gives null.
    /// </summary>
    private static int? Ganz(FormelWert w) => w.Art == FormelArt.Zahl && w.Zahl == Math.Floor(w.Zahl) &&
        Math.Abs(w.Zahl) < 100_000 ? (int)w.Zahl : null;
}
