/*
 * Turns a JSON text into a Platzierablauf: an optional page size and culture, then a list of steps
 * whose kind is chosen by their "art" key, with "bedingung" steps holding nested lists of their
 * own. Each reader checks the JSON kind of its value and passes the object to Erlaubt, which
 * rejects unlisted keys. Any error throws PlatzierablaufException with a location such as
 * "schritte[2].dann[0].x", so no partly built result is returned. The small helpers treat a
 * missing key and a JSON null alike as absent, and callers fill in defaults with ??. Vorlage pairs
 * a finished Platzierablauf with its TemplateCatalog.
 */
using System.Globalization;
using System.Text.Json;
using AlnoTo.Barcode;
using AlnoTo.Fonts;
using AlnoTo.Layout.Barcode;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Liest einen <see cref="Platzierablauf"/> aus JSON. Ein fremdes Wort oder eine Zahl, die keine ist,
/// nennt den Ort und <em>kommt nicht zurueck</em> als halber Ablauf.
/// </summary>
public static class PlatzierablaufJson
{
    /// <summary>Wie tief Schrittlisten verschachtelt sein dürfen.</summary>
    private const int MaxTiefe = 64;

    /// <summary>Liest einen Ablauf aus <paramref name="json"/>.</summary>
    public static Platzierablauf Lies(string json)
    {
        ArgumentNullException.ThrowIfNull(json);

        JsonDocument dokument;

        try
        {
            // JsonDocument.Parse throws JsonException for invalid text or nesting deeper than
            // MaxDepth (192). Each step level uses two JSON levels, a list and an object, so the
            // tighter check in Schritte at depth 65 reports first for nested steps.
            dokument = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = MaxTiefe * 3 });
        }
        catch (JsonException e)
        {
            throw new PlatzierablaufException("Platzierablauf: kein gültiges JSON (" + e.Message + ")", e);
        }

        // The elements read below belong to the document, so it is disposed only after the whole
        // result has been built; the using also covers the throws from the readers.
        using (dokument)
        {
            JsonElement wurzel = Objekt(dokument.RootElement, "Ablauf");
            // Unknown root keys fail here, before any value is read, so a misspelt "schrite" is
            // reported as an unknown property and not as a missing list.
            Erlaubt(wurzel, "Ablauf", "seite", "musterseite", "kultur", "schritte");

            // A4 applies only when "seite" is absent; "seite": null fails in Objekt because null
            // is not an object.
            PageSize seite = PageSize.A4;

            if (wurzel.TryGetProperty("seite", out JsonElement seitenzeug))
            {
                seite = Seite(Objekt(seitenzeug, "seite"));
            }

            Formatangaben? kultur = null;
            // Text returns null for a missing key or a JSON null, so both leave Kultur null; only
            // a text that Formatangaben.Zu cannot resolve is an error.
            string? kulturText = Text(wurzel, "kultur", "Ablauf");

            if (kulturText != null)
            {
                kultur = Formatangaben.Zu(kulturText)
                    ?? throw new PlatzierablaufException($"kultur: '{kulturText}' ist nicht bekannt.");
            }

            // "schritte" is required and starts the depth count at 0; Pflicht lets a JSON null
            // through, and Schritte then rejects it as not a list.
            return new Platzierablauf(Schritte(Pflicht(wurzel, "schritte", "Ablauf"), "schritte", 0))
            {
                Seitengroesse = seite,
                Musterseite = Text(wurzel, "musterseite", "Ablauf"),
                Kultur = kultur
            };
        }
    }

    private static PageSize Seite(JsonElement seite)
    {
        // "format" and "breite"/"hoehe" are all allowed together, but a present format wins and
        // the two sizes are then neither read nor checked.
        Erlaubt(seite, "seite", "format", "breite", "hoehe");

        string? format = Text(seite, "format", "seite");

        if (format != null)
        {
            try
            {
                // PageSize.FromName reports an unknown name with ArgumentException, which is
                // rewrapped with the location "seite.format".
                return PageSize.FromName(format);
            }
            catch (ArgumentException e)
            {
                throw new PlatzierablaufException("seite.format: " + e.Message, e);
            }
        }

        // Without a format both sizes are required; breite is checked first, so an empty "seite"
        // object gives the message naming all three keys.
        double? breite = Zahl(seite, "breite", "seite");

        if (breite is null)
        {
            throw new PlatzierablaufException("seite: 'format' oder 'breite' und 'hoehe' fehlen.");
        }

        double? hoehe = Zahl(seite, "hoehe", "seite");

        if (hoehe is null)
        {
            throw new PlatzierablaufException("seite: 'hoehe' fehlt.");
        }

        // Zero and negative sizes are rejected, for example breite 0 with hoehe 842.
        if (breite <= 0 || hoehe <= 0)
        {
            throw new PlatzierablaufException("seite: Breite und Höhe müssen grösser als 0 sein.");
        }

        return new PageSize(breite.Value, hoehe.Value);
    }

    private static List<AblaufSchritt> Schritte(JsonElement liste, string ort, int tiefe)
    {
        // Depths 0 to 64 are accepted, so 65 nested lists in all; the 66th fails with the location
        // of that list.
        if (tiefe > MaxTiefe)
        {
            throw new PlatzierablaufException($"{ort}: zu tief verschachtelt (> {MaxTiefe}).");
        }

        if (liste.ValueKind != JsonValueKind.Array)
        {
            throw new PlatzierablaufException(ort + ": eine Liste erwartet.");
        }

        var schritte = new List<AblaufSchritt>();
        // The index is used only to build locations such as "schritte[3]"; an empty array gives an
        // empty list.
        int nummer = 0;

        foreach (JsonElement element in liste.EnumerateArray())
        {
            schritte.Add(Schritt(Objekt(element, $"{ort}[{nummer}]"), $"{ort}[{nummer}]", tiefe));
            nummer++;
        }

        return schritte;
    }

    private static AblaufSchritt Schritt(JsonElement e, string ort, int tiefe)
    {
        // "art" is read before the key check so that the allowed keys can depend on it; a non-text
        // art fails in TextWert.
        string? art = Text(e, "art", ort);

        if (art == null)
        {
            throw new PlatzierablaufException(ort + ": 'art' fehlt.");
        }

        switch (art)
        {
            case "teilvorlage":
                Erlaubt(e, ort, "art", "vorlage", "x", "y", "argumente");

                // Only "vorlage" is required; x and y default to 0 and Argumente returns null when
                // no arguments are given.
                return new TeilvorlageSchritt(PflichtText(e, "vorlage", ort), Zahl(e, "x", ort) ?? 0, Zahl(e, "y", ort) ?? 0, Argumente(e, ort));

            case "feld":
                Erlaubt(e, ort, "art", "text", "x", "y", "breite", "hoehe", "groesse", "schrift", "ausrichtung");

                // A field needs "text" and "breite"; "hoehe" defaults to 0, and the three style
                // keys become Stil.
                return new FeldSchritt(
                    PflichtText(e, "text", ort), Zahl(e, "x", ort) ?? 0, Zahl(e, "y", ort) ?? 0,
                    Zahl(e, "breite", ort) ?? throw new PlatzierablaufException(ort + ": 'breite' fehlt."),
                    Zahl(e, "hoehe", ort) ?? 0)
                {
                    Stil = Stil(e, ort)
                };

            case "wiederholung":
                // Wiederholung takes no depth, since it holds columns and rules but no nested step
                // list.
                return Wiederholung(e, ort);

            case "bedingung":
                Erlaubt(e, ort, "art", "pfad", "gleich", "dann", "sonst");

                // "dann" is required and "sonst" may be missing or null, which gives a null
                // branch; both branches count one level deeper. "gleich" is optional.
                return new BedingungSchritt(
                    Pfad(PflichtText(e, "pfad", ort), $"{ort}.pfad"),
                    Text(e, "gleich", ort),
                    Schritte(Pflicht(e, "dann", ort), $"{ort}.dann", tiefe + 1),
                    e.TryGetProperty("sonst", out JsonElement sonst) && sonst.ValueKind != JsonValueKind.Null ? Schritte(sonst, $"{ort}.sonst", tiefe + 1) : null);

            case "umbruch":
                Erlaubt(e, ort, "art", "musterseite");

                return new UmbruchSchritt(Text(e, "musterseite", ort));

            case "barcode":
                return Barcode(e, ort);

            case "seitenzahl":
                Erlaubt(e, ort, "art", "text", "x", "y", "breite", "hoehe", "groesse", "schrift", "ausrichtung");

                // Unlike "feld", text defaults to "{page}" and hoehe to 12; breite is still
                // required.
                return new SeitenzahlSchritt(
                    Text(e, "text", ort) ?? "{page}",
                    Zahl(e, "x", ort) ?? 0, Zahl(e, "y", ort) ?? 0,
                    Zahl(e, "breite", ort) ?? throw new PlatzierablaufException(ort + ": 'breite' fehlt."),
                    Zahl(e, "hoehe", ort) ?? 12)
                {
                    Stil = Stil(e, ort)
                };

            default:
                // Unknown kinds name the seven accepted values, the only ones the switch above
                // handles.
                throw new PlatzierablaufException(ort + $".art: '{art}' ist unbekannt. Erlaubt sind teilvorlage, feld, wiederholung, bedingung, umbruch, barcode, seitenzahl.");
        }
    }

    private static BarcodeSchritt Barcode(JsonElement e, string ort)
    {
        Erlaubt(e, ort, "art", "symbologie", "inhalt", "x", "y", "modul", "balkenhoehe", "klarschrift");

        string symbologieText = PflichtText(e, "symbologie", ort);

        // Enum.TryParse also accepts numeric text and comma-joined names. IsDefined rejects
        // undefined numbers and combinations, and the name test rejects any text that is not a
        // single defined name, so only names count.
        if (!Enum.TryParse(symbologieText, ignoreCase: true, out BarcodeSymbology symbologie)
            || !Enum.IsDefined(symbologie)
            || !Array.Exists(Enum.GetNames<BarcodeSymbology>(), n => string.Equals(n, symbologieText.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            throw new PlatzierablaufException(ort + $".symbologie: '{symbologieText}' ist unbekannt (etwa Qr, Code128, Ean13, DataMatrix).");
        }

        // The module size defaults to 1 and must be positive.
        double modul = Zahl(e, "modul", ort) ?? 1;

        if (modul <= 0)
        {
            throw new PlatzierablaufException(ort + ".modul: muss grösser als 0 sein.");
        }

        double balkenhoehe = Zahl(e, "balkenhoehe", ort) ?? 40;

        // The bar height defaults to 40 and must be a whole number from 1 to 1000: 40.0 passes,
        // 12.5 and 0 fail, so the cast below loses nothing.
        if (balkenhoehe < 1 || balkenhoehe > 1_000 || balkenhoehe != Math.Floor(balkenhoehe))
        {
            throw new PlatzierablaufException(ort + ".balkenhoehe: eine ganze Zahl von 1 bis 1000 Modulen erwartet.");
        }

        // "inhalt" is required; plain-text display defaults to true.
        return new BarcodeSchritt(symbologie, PflichtText(e, "inhalt", ort), Zahl(e, "x", ort) ?? 0, Zahl(e, "y", ort) ?? 0)
        {
            Modul = modul,
            Balkenhoehe = (int)balkenhoehe,
            Klarschrift = Wahrheit(e, "klarschrift", ort) ?? true
        };
    }

    private static WiederholungSchritt Wiederholung(JsonElement e, string ort)
    {
        Erlaubt(
            e, ort, "art", "pfad", "element", "spalten", "abstand", "ueberlauf", "filter",
            "sortierung", "gruppierung", "seitenwert", "summen", "berichtskopf", "berichtsfuss");

        var spalten = new List<Spalte>();
        // At least one column is required; missing, non-list and empty values each give their own
        // message.
        JsonElement spaltenListe = Pflicht(e, "spalten", ort);

        if (spaltenListe.ValueKind != JsonValueKind.Array)
        {
            throw new PlatzierablaufException(ort + ".spalten: eine Liste erwartet.");
        }

        int nummer = 0;

        foreach (JsonElement s in spaltenListe.EnumerateArray())
        {
            // The post-increment puts the zero-based index into the location before counting on.
            string sOrt = $"{ort}.spalten[{nummer++}]";
            // Objekt runs first, because reading properties from a non-object JsonElement throws
            // InvalidOperationException and not the location-bearing exception.
            Erlaubt(Objekt(s, sOrt), sOrt, "x", "unten", "breite", "hoehe");

            double breite = Zahl(s, "breite", sOrt) ?? throw new PlatzierablaufException(sOrt + ": 'breite' fehlt.");
            double hoehe = Zahl(s, "hoehe", sOrt) ?? throw new PlatzierablaufException(sOrt + ": 'hoehe' fehlt.");

            if (breite <= 0 || hoehe <= 0)
            {
                throw new PlatzierablaufException(sOrt + ": Breite und Höhe müssen grösser als 0 sein.");
            }

            // x and "unten" default to 0; only width and height must be given and positive.
            spalten.Add(new Spalte(Zahl(s, "x", sOrt) ?? 0, Zahl(s, "unten", sOrt) ?? 0, breite, hoehe));
        }

        if (spalten.Count == 0)
        {
            throw new PlatzierablaufException(ort + ".spalten: mindestens eine Spalte.");
        }

        // The required parts build the record, and each optional part below is added with a
        // with-expression that yields a new record.
        var wiederholung = new WiederholungSchritt(
            Pfad(PflichtText(e, "pfad", ort), $"{ort}.pfad"),
            PflichtText(e, "element", ort),
            spalten)
        {
            Abstand = Zahl(e, "abstand", ort) ?? 0
        };

        // Unlike the other optional parts, an explicit null for "ueberlauf" reaches Ueberlauf and
        // fails there as not a list.
        if (e.TryGetProperty("ueberlauf", out JsonElement ueberlauf))
        {
            wiederholung = wiederholung with { Ueberlauf = Ueberlauf(ueberlauf, $"{ort}.ueberlauf") };
        }

        if (e.TryGetProperty("filter", out JsonElement filter) && filter.ValueKind != JsonValueKind.Null)
        {
            string fOrt = $"{ort}.filter";
            Erlaubt(Objekt(filter, fOrt), fOrt, "pfad", "gleich");

            wiederholung = wiederholung with
            {
                Filter = new Filter(Pfad(PflichtText(filter, "pfad", fOrt), $"{fOrt}.pfad"), Text(filter, "gleich", fOrt))
            };
        }

        if (e.TryGetProperty("sortierung", out JsonElement sortierung) && sortierung.ValueKind != JsonValueKind.Null)
        {
            string sOrt = $"{ort}.sortierung";
            Erlaubt(Objekt(sortierung, sOrt), sOrt, "pfad", "absteigend");

            wiederholung = wiederholung with
            {
                Sortierung = new Sortierung(Pfad(PflichtText(sortierung, "pfad", sOrt), $"{sOrt}.pfad"), Wahrheit(sortierung, "absteigend", sOrt) ?? false)
            };
        }

        if (e.TryGetProperty("gruppierung", out JsonElement gruppierung) && gruppierung.ValueKind != JsonValueKind.Null)
        {
            string gOrt = $"{ort}.gruppierung";
            Erlaubt(Objekt(gruppierung, gOrt), gOrt, "schluessel", "kopf", "fuss", "kopfWiederholen");

            wiederholung = wiederholung with
            {
                Gruppierung = new GruppierungsAngabe(
                    Pfad(PflichtText(gruppierung, "schluessel", gOrt), $"{gOrt}.schluessel"),
                    Text(gruppierung, "kopf", gOrt), Text(gruppierung, "fuss", gOrt),
                    Wahrheit(gruppierung, "kopfWiederholen", gOrt) ?? true)
            };
        }

        if (e.TryGetProperty("summen", out JsonElement summen) && summen.ValueKind != JsonValueKind.Null)
        {
            if (summen.ValueKind != JsonValueKind.Array)
            {
                throw new PlatzierablaufException(ort + ".summen: eine Liste erwartet.");
            }

            var liste = new List<Summe>();
            int summenNummer = 0;

            foreach (JsonElement s in summen.EnumerateArray())
            {
                string sOrt = $"{ort}.summen[{summenNummer++}]";
                Erlaubt(Objekt(s, sOrt), sOrt, "name", "pfad", "art");

                // A sum without "art" is a plain sum; names are matched exactly, so "Summe" fails.
                string artText = Text(s, "art", sOrt) ?? "summe";

                SummenArt art = artText switch
                {
                    "summe" => SummenArt.Summe,
                    "anzahl" => SummenArt.Anzahl,
                    "mittel" => SummenArt.Mittel,
                    "min" => SummenArt.Min,
                    "max" => SummenArt.Max,
                    _ => throw new PlatzierablaufException($"{sOrt}.art: '{artText}' ist unbekannt. Erlaubt sind summe, anzahl, mittel, min, max.")
                };

                string? wert = Text(s, "pfad", sOrt);
                // The path is optional only for counting: {"name":"n","art":"anzahl"} passes,
                // while {"name":"s"} fails as a sum with no path.
                DatenPfad? pfad = wert != null ? Pfad(wert, $"{sOrt}.pfad") : null;

                if (pfad == null && art != SummenArt.Anzahl)
                {
                    throw new PlatzierablaufException(sOrt + ": 'pfad' fehlt.");
                }

                liste.Add(new Summe(PflichtText(s, "name", sOrt), pfad, art));
            }

            wiederholung = wiederholung with { Summen = liste };
        }

        // Report head and foot are set in every case and stay null when absent.
        wiederholung = wiederholung with
        {
            Berichtskopf = Text(e, "berichtskopf", ort),
            Berichtsfuss = Text(e, "berichtsfuss", ort)
        };

        if (e.TryGetProperty("seitenwert", out JsonElement seitenwert) && seitenwert.ValueKind != JsonValueKind.Null)
        {
            string sOrt = $"{ort}.seitenwert";
            Erlaubt(Objekt(seitenwert, sOrt), sOrt, "name", "pfad");

            wiederholung = wiederholung with
            {
                Seitenwert = new Seitenwert(PflichtText(seitenwert, "name", sOrt), Pfad(PflichtText(seitenwert, "pfad", sOrt), $"{sOrt}.pfad"))
            };
        }

        return wiederholung;
    }

    /// <summary>Liest die Überlaufregeln einer Wiederholung.</summary>
    private static List<UeberlaufRegel> Ueberlauf(JsonElement liste, string ort)
    {
        if (liste.ValueKind != JsonValueKind.Array)
        {
            throw new PlatzierablaufException(ort + ": eine Liste erwartet.");
        }

        var regeln = new List<UeberlaufRegel>();
        int nummer = 0;

        // Each rule is either a text or an object with exactly one key, "folgeseite" or "kuerzen".
        foreach (JsonElement r in liste.EnumerateArray())
        {
            string rOrt = $"{ort}[{nummer++}]";

            if (r.ValueKind == JsonValueKind.String)
            {
                // The text "folgeseite" means the same as {"folgeseite": null}: a follow page with
                // no named master page.
                regeln.Add(r.GetString() switch
                {
                    "naechsterRahmen" => UeberlaufRegel.NaechsterRahmen,
                    "folgeseite" => UeberlaufRegel.Folgeseite(null),
                    "melden" => UeberlaufRegel.Melden,
                    "teilen" => UeberlaufRegel.Teilen,
                    var unbekannt => throw new PlatzierablaufException(rOrt + $": '{unbekannt}' ist unbekannt. Erlaubt sind naechsterRahmen, folgeseite, melden, teilen, {{\"folgeseite\": …}}, {{\"kuerzen\": …}}.")
                });
            }
            else if (r.ValueKind == JsonValueKind.Object && r.TryGetProperty("folgeseite", out JsonElement folgeseite))
            {
                // The key check runs after the match, so an object holding both keys is taken as
                // "folgeseite" and then rejected for "kuerzen".
                Erlaubt(r, rOrt, "folgeseite");
                regeln.Add(UeberlaufRegel.Folgeseite(folgeseite.ValueKind == JsonValueKind.Null ? null : TextWert(folgeseite, rOrt + ".folgeseite")));
            }
            else if (r.ValueKind == JsonValueKind.Object && r.TryGetProperty("kuerzen", out JsonElement kuerzen))
            {
                Erlaubt(r, rOrt, "kuerzen");
                // Unlike "folgeseite", "kuerzen" needs a text; a null fails in TextWert.
                regeln.Add(UeberlaufRegel.Kuerzen(TextWert(kuerzen, rOrt + ".kuerzen"), null));
            }
            else
            {
                // Numbers, lists, booleans, null and objects with neither key, including {}, end
                // here.
                throw new PlatzierablaufException(rOrt + ": eine Regel als Text oder {\"folgeseite\": …} / {\"kuerzen\": …} erwartet.");
            }
        }

        return regeln;
    }

    private static TextStyle? Stil(JsonElement e, string ort)
    {
        double? groesse = Zahl(e, "groesse", ort);
        string? schrift = Text(e, "schrift", ort);
        string? ausrichtung = Text(e, "ausrichtung", ort);

        // Null means the step sets no style of its own. Once any of the three keys is set, the
        // style starts from a default TextStyle, not from a style the step might have.
        if (groesse is null && schrift is null && ausrichtung is null)
        {
            return null;
        }

        var stil = new TextStyle();

        if (groesse is not null)
        {
            // Sizes of 0 or less are rejected, and only when a size is given.
            if (groesse <= 0)
            {
                throw new PlatzierablaufException(ort + ".groesse: muss grösser als 0 sein.");
            }

            stil = stil with { FontSize = groesse.Value };
        }

        if (schrift is not null)
        {
            // This parse has no ignoreCase, so font names must match in case, unlike the barcode
            // symbology.
            if (!Enum.TryParse(schrift, out StandardFont font) || !Enum.IsDefined(font))
            {
                throw new PlatzierablaufException($"{ort}.schrift: '{schrift}' ist unbekannt. Erlaubt sind {string.Join(", ", Enum.GetNames<StandardFont>())}.");
            }

            stil = stil with { Font = font };
        }

        if (ausrichtung is not null)
        {
            stil = stil with
            {
                Alignment = ausrichtung switch
                {
                    "links" => TextAlignment.Left,
                    "mitte" => TextAlignment.Center,
                    "rechts" => TextAlignment.Right,
                    "block" => TextAlignment.Justify,
                    var unbekannt => throw new PlatzierablaufException(ort + $".ausrichtung: '{unbekannt}' ist unbekannt (links, mitte, rechts, block).")
                }
            };
        }

        return stil;
    }

    private static Dictionary<string, string>? Argumente(JsonElement e, string ort)
    {
        // A missing or null "argumente" gives null, not an empty dictionary.
        if (!e.TryGetProperty("argumente", out JsonElement argumente) || argumente.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        // Ordinal comparison keeps argument names case-sensitive.
        var d = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (JsonProperty p in Objekt(argumente, ort + ".argumente").EnumerateObject())
        {
            // Every value must be text; if a name occurs twice in the JSON, the indexer keeps the
            // last value.
            d[p.Name] = TextWert(p.Value, ort + ".argumente." + p.Name);
        }

        return d;
    }

    private static DatenPfad Pfad(string text, string ort)
    {
        // The parser's message is prefixed with the location, for example "schritte[1].pfad: ...".
        if (!DatenPfad.TryLies(text, out DatenPfad pfad, out string? fehler))
        {
            throw new PlatzierablaufException(ort + ": " + fehler);
        }

        // TryLies returned true here, so the path is taken as set.
        return pfad!;
    }

    private static JsonElement Objekt(JsonElement e, string ort)
    {
        if (e.ValueKind != JsonValueKind.Object)
        {
            throw new PlatzierablaufException(ort + ": ein Objekt erwartet.");
        }

        // The same element is returned so that the check can wrap a value inline.
        return e;
    }

    private static JsonElement Pflicht(JsonElement e, string name, string ort)
    {
        // Only a missing key fails here; a JSON null counts as present and is left to the caller's
        // kind check.
        if (!e.TryGetProperty(name, out JsonElement wert))
        {
            throw new PlatzierablaufException(ort + $": '{name}' fehlt.");
        }

        return wert;
    }

    private static string PflichtText(JsonElement e, string name, string ort)
    {
        return Text(e, name, ort) ?? throw new PlatzierablaufException(ort + $": '{name}' fehlt.");
    }

    private static string? Text(JsonElement e, string name, string ort)
    {
        // Missing and null mean absent; any other non-text value, such as 12, fails in TextWert
        // with the location "ort.name".
        if (!e.TryGetProperty(name, out JsonElement wert) || wert.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        return TextWert(wert, ort + "." + name);
    }

    private static string TextWert(JsonElement wert, string ort)
    {
        if (wert.ValueKind != JsonValueKind.String)
        {
            throw new PlatzierablaufException(ort + ": ein Text erwartet.");
        }

        return wert.GetString()!;
    }

    private static double? Zahl(JsonElement e, string name, string ort)
    {
        if (!e.TryGetProperty(name, out JsonElement wert) || wert.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        // The value must be a JSON number that reads as a finite double; a numeric text such as
        // "12" is rejected.
        if (wert.ValueKind != JsonValueKind.Number || !wert.TryGetDouble(out double zahl) || !double.IsFinite(zahl))
        {
            throw new PlatzierablaufException(ort + $".{name}: eine Zahl erwartet.");
        }

        return zahl;
    }

    private static bool? Wahrheit(JsonElement e, string name, string ort)
    {
        if (!e.TryGetProperty(name, out JsonElement wert) || wert.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        // Only JSON true and false count; the texts "true" and "false" are rejected.
        return wert.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new PlatzierablaufException(ort + $".{name}: true oder false erwartet.")
        };
    }

    /// <summary>
    /// Callers pass only elements already known to be objects, because EnumerateObject throws on
    /// any other kind.
    /// </summary>
    private static void Erlaubt(JsonElement e, string ort, params string[] namen)
    {
        foreach (JsonProperty p in e.EnumerateObject())
        {
            // Names are compared exactly, so "Breite" is not the allowed "breite".
            if (Array.IndexOf(namen, p.Name) < 0)
            {
                throw new PlatzierablaufException(string.Create(CultureInfo.InvariantCulture, $"{ort}: unbekannte Eigenschaft '{p.Name}'. Erlaubt sind {string.Join(", ", namen)}."));
            }
        }
    }
}

/// <summary>
/// Eine Vorlage: der Platzierablauf zusammen mit dem Katalog seiner Teilvorlagen.
/// </summary>
public sealed record Vorlage(Platzierablauf Ablauf, TemplateCatalog Katalog)
{
    /// <summary>
    /// Both parts are required; a null throws ArgumentNullException naming the parameter.
    /// </summary>
    public Platzierablauf Ablauf { get; } = Ablauf ?? throw new ArgumentNullException(nameof(Ablauf));

    public TemplateCatalog Katalog { get; } = Katalog ?? throw new ArgumentNullException(nameof(Katalog));

    /// <summary>
    /// Richtet das Dokument ein, für das der Ablauf läuft; darf fehlen.
    /// </summary>
    public Action<LayoutDocument>? Einrichten { get; init; }
}
