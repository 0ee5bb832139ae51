/*
 * Turns a layout JSON string into a Platzierablauf and stops at the first violation with a
 * PlatzierablaufException whose message carries a path to the offending node. Lies parses the
 * document, checks the root object and reads page size, format and pattern page. It then hands the
 * required top-level array to Abschnitt, which dispatches each entry through Schritt to one
 * builder per step kind; conditions recurse into Abschnitt with a growing depth. All builders
 * share the small readers at the end (Objekt, Pflicht, Text, OptionalerText, LeseDouble,
 * LeseBool), and every object is first checked against its allowed key list by
 * KeineUnbekanntenSchluessel.
 */
using System.Globalization;
using System.Text.Json;
using AlnoTo.Barcode;
using AlnoTo.Fonts;
using AlnoTo.Layout;
using Resources;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// liest einen <b>Platzierablauf</b> aus JSON.
///
/// <para>Strikt: das <b>erste</b> Problem wirft eine
/// <see cref="PlatzierablaufException" />, deren Meldung den JSON-<b>Pfad</b> nennt.
/// Unbekannte Schlüssel weist der Leser zurück; Seitengrößen und Schriftarten werden über
/// ihre Namen angegeben (<see cref="PageSize" />, <see cref="AlnoTo.Fonts.StandardFont" />).</para>
/// </summary>
public static class PlatzierablaufJson
{
    /// <summary>Oberste Verschachtelungsgrenze von Abschnitten.</summary>
    private const int MaxAblaufVerschachtelung = 64;

    /// <summary>
    /// liest einen Platzierablauf aus Layout-JSON.
    /// </summary>
    /// <param name="json">das Layout-JSON.</param>
    /// <returns>der gelesene Platzierablauf.</returns>
    /// <exception cref="ArgumentNullException">wenn <paramref name="json" /> null ist.</exception>
    /// <exception cref="PlatzierablaufException">wenn das JSON ungültig ist oder dem erwarteten Aufbau nicht entspricht.</exception>
    public static Platzierablauf Lies(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        JsonDocument doc;
        try
        {
            // The parser's own depth limit is separate from MaxAblaufVerschachtelung. A document
            // nested deeper than this fails here with a JsonException, as any malformed JSON does.
            doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 192 });
        }
        catch (JsonException e)
        {
            // Parse errors are rewrapped so callers only ever catch PlatzierablaufException for
            // bad input; the original exception stays attached as the inner exception.
            throw new PlatzierablaufException(StringTable.GetString227() + e.Message + StringTable.GetString228(), e);
        }
        // Every value the reader needs is copied out of the elements before the document is
        // disposed. The returned Platzierablauf therefore does not depend on the pooled JSON
        // memory.
        using (doc)
        {
            JsonElement root = Objekt(doc.RootElement, StringTable.GetString229());
            // The root may hold only these four keys. The check runs before any value is read, so
            // a misspelled key is reported ahead of type or range errors elsewhere.
            KeineUnbekanntenSchluessel(root, StringTable.GetString229(), StringTable.GetString230(), StringTable.GetString231(), StringTable.GetString232(), StringTable.GetString233());
            // A4 applies only when the size key is absent altogether.
            PageSize size = PageSize.A4;
            // If the size key is present with a JSON null, Objekt rejects it, because null is not
            // an object.
            if (root.TryGetProperty(StringTable.GetString230(), out JsonElement getSize))
                size = LeseSeitengroesse(Objekt(getSize, StringTable.GetString230()));
            Formatangaben? format = null;
            string? formatText = OptionalerText(root, StringTable.GetString232(), StringTable.GetString229());
            // Formatangaben.Zu signals an unknown format name with null, which is turned into an
            // exception that quotes the given text.
            if (formatText is not null)
                format = Formatangaben.Zu(formatText)
                    ?? throw new PlatzierablaufException(StringTable.GetString234() + formatText + StringTable.GetString235());
            // The top-level step array is required. Its steps are read before Musterseite in the
            // initializer, so a section error is reported before a bad pattern page value.
            return new Platzierablauf(Abschnitt(Pflicht(root, StringTable.GetString233(), StringTable.GetString229()), StringTable.GetString233(), 0))
            {
                Seitengroesse = size,
                Musterseite = OptionalerText(root, StringTable.GetString231(), StringTable.GetString229()),
                Kultur = format
            };
        }
    }

    /// <summary>
    /// liest eine Seitengröße über ihren Namen oder über ihre beiden Maße.
    /// </summary>
    private static PageSize LeseSeitengroesse(JsonElement size)
    {
        // The size object may hold a name or the two numbers, under the same keys that supply
        // width and height elsewhere in this reader.
        KeineUnbekanntenSchluessel(size, StringTable.GetString230(), StringTable.GetString236(), StringTable.GetString237(), StringTable.GetString238());
        // A name takes precedence. When it is present, the numeric keys are not read or
        // type-checked at all, only checked as allowed keys.
        if (OptionalerText(size, StringTable.GetString236(), StringTable.GetString230()) is string name)
            try
            {
                return PageSize.FromName(name);
            }
            catch (ArgumentException e)
            {
                // PageSize.FromName reports unknown names with an ArgumentException, whose message
                // is appended to the exception raised here.
                throw new PlatzierablaufException(StringTable.GetString239() + e.Message, e);
            }
        // Without a name, width and height are each required. A missing one gets its own message.
        if (LeseDouble(size, StringTable.GetString237(), StringTable.GetString230()) is not double w)
            throw new PlatzierablaufException(StringTable.GetString240());
        if (LeseDouble(size, StringTable.GetString238(), StringTable.GetString230()) is not double h)
            throw new PlatzierablaufException(StringTable.GetString241());
        // Both values must be strictly positive. For example, a width of 210 with a height of 0 is
        // rejected, while 210 with 297 is accepted.
        if (w <= 0 || h <= 0) throw new PlatzierablaufException(StringTable.GetString242());
        return new PageSize(w, h);
    }

    private static List<AblaufSchritt> Abschnitt(JsonElement node, string path, int tiefe)
    {
        // The root section is read at depth 0 and each condition branch adds one, so depths 0
        // through 64 pass. A condition nested 65 levels deep reaches 65 and is rejected before its
        // array is examined.
        if (tiefe > MaxAblaufVerschachtelung)
            throw new PlatzierablaufException(path + StringTable.GetString243() + MaxAblaufVerschachtelung + StringTable.GetString209());
        // A present but null or non-array value ends up here, including a required key that
        // Pflicht accepted because it exists.
        if (node.ValueKind != JsonValueKind.Array)
            throw new PlatzierablaufException(path + StringTable.GetString244());
        var result = new List<AblaufSchritt>();
        int index = 0;
        foreach (JsonElement item in node.EnumerateArray())
        {
            // Every entry must be an object. The path gets the zero-based index so an error names
            // the exact entry, and steps keep their JSON order.
            result.Add(Schritt(Objekt(item, path + StringTable.GetString245() + index + StringTable.GetString246()), path + StringTable.GetString245() + index + StringTable.GetString246(), tiefe));
            index++;
        }
        return result;
    }

    private static AblaufSchritt Schritt(JsonElement node, string path, int tiefe)
    {
        // The kind key is mandatory. Absent, null and non-string values all fail, the last one
        // inside OptionalerText with its own message.
        string art = OptionalerText(node, StringTable.GetString247(), path) ?? throw new PlatzierablaufException(path + StringTable.GetString248());
        // The cases compare against runtime strings, so they use guards instead of constant
        // patterns. The comparison is ordinal and case-sensitive, and the first matching guard
        // wins.
        switch (art)
        {
            case var _ when art == StringTable.GetString253():
                KeineUnbekanntenSchluessel(node, path, StringTable.GetString247(), StringTable.GetString231());
                // A break step accepts only the kind and an optional pattern page name under the
                // same key the root uses for its pattern page.
                return new UmbruchSchritt(OptionalerText(node, StringTable.GetString231(), path));
            case var _ when art == StringTable.GetString249():
                KeineUnbekanntenSchluessel(node, path, StringTable.GetString247(), StringTable.GetString175(), StringTable.GetString256(), StringTable.GetString257(), StringTable.GetString258());
                // A template step needs its text key. The two numeric offsets default to 0, and
                // metadata is optional.
                return new TeilvorlageSchritt(Text(node, StringTable.GetString175(), path), LeseDouble(node, StringTable.GetString256(), path) ?? 0d,
                    LeseDouble(node, StringTable.GetString257(), path) ?? 0d, LeseMetadaten(node, path));
            case var _ when art == StringTable.GetString250():
                KeineUnbekanntenSchluessel(node, path, StringTable.GetString247(), StringTable.GetString163(), StringTable.GetString256(), StringTable.GetString257(), StringTable.GetString237(), StringTable.GetString238(), StringTable.GetString259(), StringTable.GetString260(), StringTable.GetString261());
                // Width is required here, while height falls back to 0. The three style keys are
                // allowed so LeseStil can read them into Stil; Stil stays null when none is given.
                return new FeldSchritt(Text(node, StringTable.GetString163(), path), LeseDouble(node, StringTable.GetString256(), path) ?? 0d, LeseDouble(node, StringTable.GetString257(), path) ?? 0d,
                    LeseDouble(node, StringTable.GetString237(), path) ?? throw new PlatzierablaufException(path + StringTable.GetString262()), LeseDouble(node, StringTable.GetString238(), path) ?? 0d)
                {
                    Stil = LeseStil(node, path)
                };
            case var _ when art == StringTable.GetString251():
                // Repeat steps and barcode steps check their own key sets inside their builders.
                return Wiederholung(node, path);
            case var _ when art == StringTable.GetString252():
                KeineUnbekanntenSchluessel(node, path, StringTable.GetString247(), StringTable.GetString263(), StringTable.GetString264(), StringTable.GetString265(), StringTable.GetString266());
                // A condition needs a data path and a required branch, and may carry an optional
                // comparison text. The alternative branch counts as absent when it is missing or
                // null. Both branches are read as nested sections at depth + 1.
                return new BedingungSchritt(Pfad(Text(node, StringTable.GetString263(), path), path + StringTable.GetString267()), OptionalerText(node, StringTable.GetString264(), path),
                    Abschnitt(Pflicht(node, StringTable.GetString265(), path), path + StringTable.GetString268(), tiefe + 1),
                    node.TryGetProperty(StringTable.GetString266(), out JsonElement sonst) && sonst.ValueKind != JsonValueKind.Null
                        ? Abschnitt(sonst, path + StringTable.GetString269(), tiefe + 1) : null);
            case var _ when art == StringTable.GetString254():
                // Barcode steps never nest sections, so no depth is passed.
                return Barcode(node, path);
            case var _ when art == StringTable.GetString255():
                KeineUnbekanntenSchluessel(node, path, StringTable.GetString247(), StringTable.GetString163(), StringTable.GetString256(), StringTable.GetString257(), StringTable.GetString237(), StringTable.GetString238(), StringTable.GetString259(), StringTable.GetString260(), StringTable.GetString261());
                // A page number step uses the same key set as a field. Its text falls back to a
                // fixed default, width is required, and height defaults to 12 instead of 0.
                return new SeitenzahlSchritt(OptionalerText(node, StringTable.GetString163(), path) ?? StringTable.GetString270(), LeseDouble(node, StringTable.GetString256(), path) ?? 0d, LeseDouble(node, StringTable.GetString257(), path) ?? 0d,
                    LeseDouble(node, StringTable.GetString237(), path) ?? throw new PlatzierablaufException(path + StringTable.GetString262()), LeseDouble(node, StringTable.GetString238(), path) ?? 12d)
                {
                    Stil = LeseStil(node, path)
                };
            default:
                // An unknown kind names the offending value in the message.
                throw new PlatzierablaufException(path + StringTable.GetString271() + art + StringTable.GetString272());
        }
    }

    private static BarcodeSchritt Barcode(JsonElement node, string path)
    {
        KeineUnbekanntenSchluessel(node, path, StringTable.GetString247(), StringTable.GetString273(), StringTable.GetString274(), StringTable.GetString256(), StringTable.GetString257(), StringTable.GetString275(), StringTable.GetString276(), StringTable.GetString277());
        string symbologieText = Text(node, StringTable.GetString273(), path);
        // Enum.TryParse also accepts numeric strings and comma lists. IsDefined rejects undefined
        // numbers and combinations, and the leading digit-or-sign test (after leading whitespace)
        // also rejects defined numbers such as "0", "+0" or " 0". An empty or blank string fails
        // TryParse first, so indexing [0] never sees it.
        if (!Enum.TryParse(symbologieText, true, out BarcodeSymbology symbologie) || !Enum.IsDefined(symbologie)
            || char.IsDigit(symbologieText.TrimStart()[0]) || symbologieText.TrimStart()[0] is '+' or '-')
            throw new PlatzierablaufException(path + StringTable.GetString278() + symbologieText + StringTable.GetString279());
        // The module width defaults to 1 and must be strictly positive; 0.5 passes, while 0 or -1
        // fail.
        double modul = LeseDouble(node, StringTable.GetString275(), path) ?? 1d;
        if (modul <= 0) throw new PlatzierablaufException(path + StringTable.GetString280());
        double balkenhoehe = LeseDouble(node, StringTable.GetString276(), path) ?? 40d;
        // The bar height must be a whole number between 1 and 1000 inclusive, so 40 and 1000 pass
        // while 40.5, 0 and 1001 fail. Because of that, the int cast below loses nothing.
        if (balkenhoehe < 1 || balkenhoehe > 1000 || balkenhoehe != Math.Floor(balkenhoehe))
            throw new PlatzierablaufException(path + StringTable.GetString281());
        return new BarcodeSchritt(symbologie, Text(node, StringTable.GetString274(), path), LeseDouble(node, StringTable.GetString256(), path) ?? 0d, LeseDouble(node, StringTable.GetString257(), path) ?? 0d)
        {
            // Human-readable text under the bars defaults to on when its key is absent or null.
            Modul = modul,
            Balkenhoehe = (int)balkenhoehe,
            Klarschrift = LeseBool(node, StringTable.GetString277(), path) ?? true
        };
    }

    private static WiederholungSchritt Wiederholung(JsonElement node, string path)
    {
        // A repeat step allows exactly this key set, covering the source, template, columns,
        // spacing, overflow, filter, sort, grouping, page value, totals, report header and footer.
        KeineUnbekanntenSchluessel(node, path, StringTable.GetString247(), StringTable.GetString263(), StringTable.GetString282(), StringTable.GetString283(), StringTable.GetString284(), StringTable.GetString285(), StringTable.GetString286(), StringTable.GetString287(), StringTable.GetString288(), StringTable.GetString289(), StringTable.GetString290(), StringTable.GetString291(), StringTable.GetString292());
        var columnsInput = new List<Spalte>();
        JsonElement spalten = Pflicht(node, StringTable.GetString283(), path);
        // The columns key is required and must be an array; null counts as present but fails this
        // check.
        if (spalten.ValueKind != JsonValueKind.Array) throw new PlatzierablaufException(path + StringTable.GetString293());
        int i = 0;
        foreach (JsonElement item in spalten.EnumerateArray())
        {
            string p = path + StringTable.GetString294() + i++ + StringTable.GetString246();
            // Each column must be an object. Its return value is not needed, since the check alone
            // is the point.
            Objekt(item, p);
            KeineUnbekanntenSchluessel(item, p, StringTable.GetString256(), StringTable.GetString295(), StringTable.GetString237(), StringTable.GetString238());
            double spalteBreite = LeseDouble(item, StringTable.GetString237(), p) ?? throw new PlatzierablaufException(p + StringTable.GetString262());
            double spalteHoehe = LeseDouble(item, StringTable.GetString238(), p) ?? throw new PlatzierablaufException(p + StringTable.GetString296());
            // A column's width and height must both be positive, while its two offsets may be any
            // finite number and default to 0.
            if (spalteBreite <= 0 || spalteHoehe <= 0) throw new PlatzierablaufException(p + StringTable.GetString297());
            columnsInput.Add(new Spalte(LeseDouble(item, StringTable.GetString256(), p) ?? 0d, LeseDouble(item, StringTable.GetString295(), p) ?? 0d, spalteBreite, spalteHoehe));
        }
        // An empty column array is rejected, so every repeat step has at least one column.
        if (columnsInput.Count == 0) throw new PlatzierablaufException(path + StringTable.GetString298());
        // The base step is built from the required parts first. Each optional part is then added
        // by a with expression that copies the step with one property changed, so the order of
        // these blocks does not affect the result.
        var placement = new WiederholungSchritt(Pfad(Text(node, StringTable.GetString263(), path), path + StringTable.GetString267()), Text(node, StringTable.GetString282(), path), columnsInput)
        {
            Abstand = LeseDouble(node, StringTable.GetString284(), path) ?? 0d
        };
        // Unlike the blocks below, this check does not skip a JSON null, so null is passed on to
        // Regeln.
        if (node.TryGetProperty(StringTable.GetString285(), out JsonElement regeln))
            placement = placement with { Ueberlauf = Regeln(regeln, path + StringTable.GetString299()) };
        // Filter, sort, grouping, totals and page value each treat null as absent, and each must
        // be an object, or an array in the case of totals, with its own closed key set.
        if (node.TryGetProperty(StringTable.GetString286(), out JsonElement filterNode) && filterNode.ValueKind != JsonValueKind.Null)
        {
            string p = path + StringTable.GetString300();
            Objekt(filterNode, p);
            KeineUnbekanntenSchluessel(filterNode, p, StringTable.GetString263(), StringTable.GetString264());
            placement = placement with { Filter = new Filter(Pfad(Text(filterNode, StringTable.GetString263(), p), p + StringTable.GetString267()), OptionalerText(filterNode, StringTable.GetString264(), p)) };
        }
        if (node.TryGetProperty(StringTable.GetString287(), out JsonElement sortierungNode) && sortierungNode.ValueKind != JsonValueKind.Null)
        {
            string p = path + StringTable.GetString301();
            Objekt(sortierungNode, p);
            KeineUnbekanntenSchluessel(sortierungNode, p, StringTable.GetString263(), StringTable.GetString302());
            // Sorting takes a data path and a flag that defaults to false.
            placement = placement with { Sortierung = new Sortierung(Pfad(Text(sortierungNode, StringTable.GetString263(), p), p + StringTable.GetString267()), LeseBool(sortierungNode, StringTable.GetString302(), p) ?? false) };
        }
        if (node.TryGetProperty(StringTable.GetString288(), out JsonElement gruppierungNode) && gruppierungNode.ValueKind != JsonValueKind.Null)
        {
            string p = path + StringTable.GetString303();
            Objekt(gruppierungNode, p);
            KeineUnbekanntenSchluessel(gruppierungNode, p, StringTable.GetString304(), StringTable.GetString305(), StringTable.GetString306(), StringTable.GetString307());
            // Grouping takes a required data path, two optional texts and a flag that defaults to
            // true.
            placement = placement with { Gruppierung = new GruppierungsAngabe(Pfad(Text(gruppierungNode, StringTable.GetString304(), p), p + StringTable.GetString308()), OptionalerText(gruppierungNode, StringTable.GetString305(), p), OptionalerText(gruppierungNode, StringTable.GetString306(), p), LeseBool(gruppierungNode, StringTable.GetString307(), p) ?? true) };
        }
        if (node.TryGetProperty(StringTable.GetString290(), out JsonElement summenNode) && summenNode.ValueKind != JsonValueKind.Null)
        {
            if (summenNode.ValueKind != JsonValueKind.Array) throw new PlatzierablaufException(path + StringTable.GetString309());
            var sums = new List<Summe>();
            int j = 0;
            foreach (JsonElement item in summenNode.EnumerateArray())
            {
                string p = path + StringTable.GetString310() + j++ + StringTable.GetString246();
                Objekt(item, p);
                KeineUnbekanntenSchluessel(item, p, StringTable.GetString30(), StringTable.GetString263(), StringTable.GetString247());
                // A total without a kind gets the first kind in the list. Any other string that
                // matches none of the five names fails with the item's path.
                SummenArt art = (OptionalerText(item, StringTable.GetString247(), p) ?? StringTable.GetString311()) switch
                {
                    var name when name == StringTable.GetString311() => SummenArt.Summe,
                    var name when name == StringTable.GetString312() => SummenArt.Anzahl,
                    var name when name == StringTable.GetString313() => SummenArt.Mittel,
                    var name when name == StringTable.GetString314() => SummenArt.Min,
                    var name when name == StringTable.GetString315() => SummenArt.Max,
                    var unbekannt => throw new PlatzierablaufException(p + StringTable.GetString271() + unbekannt + StringTable.GetString316())
                };
                string? sumQuelle = OptionalerText(item, StringTable.GetString263(), p);
                DatenPfad? sumDataQuelle = sumQuelle is null ? null : Pfad(sumQuelle, p + StringTable.GetString267());
                // Only a count may omit its source. For example, a sum with no source is rejected,
                // while a count with no source is stored with a null path.
                if (sumDataQuelle is null && art is not SummenArt.Anzahl) throw new PlatzierablaufException(p + StringTable.GetString317());
                // Every total needs its label text, which is read last, so a missing source is
                // reported before a missing label.
                sums.Add(new Summe(Text(item, StringTable.GetString30(), p), sumDataQuelle, art));
            }
            placement = placement with { Summen = sums };
        }
        // Header and footer are plain optional texts, set in a single copy.
        placement = placement with { Berichtskopf = OptionalerText(node, StringTable.GetString291(), path), Berichtsfuss = OptionalerText(node, StringTable.GetString292(), path) };
        // A page value needs both a label and a source data path.
        if (node.TryGetProperty(StringTable.GetString289(), out JsonElement seitenwertNode) && seitenwertNode.ValueKind != JsonValueKind.Null)
        {
            string p = path + StringTable.GetString318();
            Objekt(seitenwertNode, p);
            KeineUnbekanntenSchluessel(seitenwertNode, p, StringTable.GetString30(), StringTable.GetString263());
            placement = placement with { Seitenwert = new Seitenwert(Text(seitenwertNode, StringTable.GetString30(), p), Pfad(Text(seitenwertNode, StringTable.GetString263(), p), p + StringTable.GetString267())) };
        }
        return placement;
    }

    private static List<UeberlaufRegel> Regeln(JsonElement node, string path)
    {
        // Overflow rules must form an array and keep their JSON order.
        if (node.ValueKind != JsonValueKind.Array) throw new PlatzierablaufException(path + StringTable.GetString244());
        var regeln = new List<UeberlaufRegel>();
        int i = 0;
        foreach (JsonElement item in node.EnumerateArray())
        {
            string p = path + StringTable.GetString245() + i++ + StringTable.GetString246();
            // A string entry must be one of four names. The plain next-page name means the next
            // page without a named target.
            if (item.ValueKind == JsonValueKind.String)
            {
                string? regel = item.GetString();
                regeln.Add(regel switch
                {
                    var name when name == StringTable.GetString319() => UeberlaufRegel.NaechsterRahmen,
                    var name when name == StringTable.GetString320() => UeberlaufRegel.Folgeseite(null),
                    var name when name == StringTable.GetString321() => UeberlaufRegel.Melden,
                    var name when name == StringTable.GetString322() => UeberlaufRegel.Teilen,
                    _ => throw new PlatzierablaufException(p + StringTable.GetString323() + regel + StringTable.GetString324())
                });
            }
            else if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty(StringTable.GetString320(), out JsonElement folge))
            {
                // The object form allows only this one key. A null value means no named target,
                // and any other value must be a string.
                KeineUnbekanntenSchluessel(item, p, StringTable.GetString320());
                regeln.Add(UeberlaufRegel.Folgeseite(folge.ValueKind == JsonValueKind.Null ? null : Text(folge, p + StringTable.GetString325())));
            }
            else if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty(StringTable.GetString326(), out JsonElement kuerzen))
            {
                // If an object carries both forms, the first branch is taken and its key check
                // then rejects the second key. An object with neither key, or any other kind of
                // entry, reaches the final throw.
                KeineUnbekanntenSchluessel(item, p, StringTable.GetString326());
                // The second argument is always null here, because the JSON offers only the text
                // value.
                regeln.Add(UeberlaufRegel.Kuerzen(Text(kuerzen, p + StringTable.GetString327()), null));
            }
            else throw new PlatzierablaufException(p + StringTable.GetString328());
        }
        return regeln;
    }

    private static TextStyle? LeseStil(JsonElement node, string path)
    {
        double? size = LeseDouble(node, StringTable.GetString259(), path);
        string? fontText = OptionalerText(node, StringTable.GetString260(), path);
        string? ausrichtung = OptionalerText(node, StringTable.GetString261(), path);
        // Null is returned only when all three style keys are absent or null, so a step without
        // style data keeps Stil unset.
        if (size is null && fontText is null && ausrichtung is null) return null;
        // Given values override this base: the default font, size 12, left alignment, and zero or
        // null in the other slots.
        var style = new TextStyle(default(StandardFont), 12d, null, TextAlignment.Left, 0d, 0d, null, null);
        if (size is double groesse)
        {
            // A size of 0 or below is rejected; for example, 0.5 passes and 0 fails.
            if (groesse <= 0) throw new PlatzierablaufException(path + StringTable.GetString329());
            style = style with { FontSize = groesse };
        }
        if (fontText is string fontStr)
        {
            // The font name is matched case-sensitively, and IsDefined rejects numbers that name
            // no member. The message lists all valid names.
            if (!Enum.TryParse(fontStr, false, out StandardFont font) || !Enum.IsDefined(font))
                throw new PlatzierablaufException(path + StringTable.GetString330() + fontStr + StringTable.GetString331() + string.Join(StringTable.GetString332(), Enum.GetNames<StandardFont>()) + StringTable.GetString19());
            style = style with { Font = font };
        }
        // Alignment accepts four fixed names. Any other value fails with the given text in the
        // message.
        if (ausrichtung is not null) style = style with
        {
            Alignment = ausrichtung switch
            {
                var name when name == StringTable.GetString333() => TextAlignment.Left,
                var name when name == StringTable.GetString334() => TextAlignment.Center,
                var name when name == StringTable.GetString335() => TextAlignment.Right,
                var name when name == StringTable.GetString336() => TextAlignment.Justified,
                _ => throw new PlatzierablaufException(path + StringTable.GetString337() + ausrichtung + StringTable.GetString338())
            }
        };
        return style;
    }

    private static Dictionary<string, string>? LeseMetadaten(JsonElement node, string path)
    {
        // Metadata absent or null yields null rather than an empty map.
        if (!node.TryGetProperty(StringTable.GetString258(), out JsonElement md) || md.ValueKind == JsonValueKind.Null) return null;
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Every value must be a string, and names compare ordinally. If the same name appears
        // twice, the later value overwrites the earlier one.
        foreach (JsonProperty p in Objekt(md, path + StringTable.GetString339()).EnumerateObject()) values[p.Name] = Text(p.Value, path + StringTable.GetString340() + p.Name);
        return values;
    }

    private static DatenPfad Pfad(string text, string path)
    {
        // The text is parsed by DatenPfad.TryLies, and its error text is appended after the JSON
        // path.
        if (!DatenPfad.TryLies(text, out DatenPfad pfad, out string? fehler))
            throw new PlatzierablaufException(path + StringTable.GetString159() + fehler);
        return pfad;
    }

    private static JsonElement Objekt(JsonElement node, string path)
    {
        // Returns the node unchanged so it can be checked inline. It also guards EnumerateObject,
        // which only works on objects.
        if (node.ValueKind != JsonValueKind.Object) throw new PlatzierablaufException(path + StringTable.GetString341());
        return node;
    }

    private static JsonElement Pflicht(JsonElement node, string prop, string path)
    {
        // Only presence is checked: a JSON null is returned as is, and the caller must reject it.
        if (!node.TryGetProperty(prop, out JsonElement value)) throw new PlatzierablaufException(path + StringTable.GetString323() + prop + StringTable.GetString342());
        return value;
    }

    /// <summary>
    /// Same as OptionalerText, but absent and null both become an error naming the key.
    /// </summary>
    private static string Text(JsonElement node, string prop, string path) => OptionalerText(node, prop, path) ?? throw new PlatzierablaufException(path + StringTable.GetString323() + prop + StringTable.GetString342());

    private static string? OptionalerText(JsonElement node, string prop, string path)
    {
        // Absent and JSON null are treated alike as "not given".
        if (!node.TryGetProperty(prop, out JsonElement value) || value.ValueKind == JsonValueKind.Null) return null;
        return Text(value, path + StringTable.GetString19() + prop);
    }

    private static string Text(JsonElement value, string path)
    {
        if (value.ValueKind != JsonValueKind.String) throw new PlatzierablaufException(path + StringTable.GetString343());
        // GetString returns a non-null string for a String element, so the null-forgiving operator
        // holds.
        return value.GetString()!;
    }

    private static double? LeseDouble(JsonElement node, string prop, string path)
    {
        if (!node.TryGetProperty(prop, out JsonElement value) || value.ValueKind == JsonValueKind.Null) return null;
        // The value must be a JSON number that fits a finite double. Strings such as "12",
        // booleans and non-finite results are all rejected.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out double z) || !double.IsFinite(z)) throw new PlatzierablaufException(path + StringTable.GetString19() + prop + StringTable.GetString344());
        return z;
    }

    private static bool? LeseBool(JsonElement node, string prop, string path)
    {
        if (!node.TryGetProperty(prop, out JsonElement value) || value.ValueKind == JsonValueKind.Null) return null;
        // Only the JSON literals true and false count. Strings such as "true" and numbers such as
        // 1 fail.
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new PlatzierablaufException(path + StringTable.GetString19() + prop + StringTable.GetString345())
        };
    }

    private static void KeineUnbekanntenSchluessel(JsonElement node, string path, params string[] namen)
    {
        // Every caller passes an object, as Objekt or an earlier kind test ensures. Keys are
        // matched ordinally, so a wrong-case key counts as unknown, and the message lists the
        // allowed names.
        foreach (JsonProperty p in node.EnumerateObject())
            if (Array.IndexOf(namen, p.Name) < 0)
                throw new PlatzierablaufException(string.Create(CultureInfo.InvariantCulture,
                    $"{path}{StringTable.GetString346()}{p.Name}{StringTable.GetString347()}{string.Join(StringTable.GetString332(), namen)}{StringTable.GetString19()}"));
    }
}
