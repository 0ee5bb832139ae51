using System.Globalization;
using AlnoTo.Formeln;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Die Hilfsmittel zum Prüfen einer Vorlage: Felder, die ins Leere zeigen, Formate, die nicht
/// zum Wert passen, Funktionen, die es nicht gibt. Alles, bevor eine Vorlage benutzt wird.
/// </summary>
public static class VorlagenPruefung
{
    /// <summary>
    /// Prüft die Bindungen (das, was in {{...}} steht) eines Texts; <paramref name="ort"/> wird
    /// jeder Fundstelle vorangestellt (hier meist ein Objekt-Name).
    /// <para>
    /// <paramref name="beispiel"/> (optional) sind Beispieldaten: ohne sie werden nur die Form
    /// der Bindungen und ihre Formate geprüft; mit ihnen wird auch geprüft, ob es die Pfade gibt
    /// und ob der Wert zum Format passt. Ein fehlender Pfad und ein unpassender Wert sind Warnungen.
    /// </para>
    /// <para>
    /// <paramref name="ausnahmen"/> (optional) sind die Pfade, die in den Beispieldaten fehlen
    /// dürfen: für die wird keine Warnung geschrieben.
    /// </para>
    /// </summary>
    public static IReadOnlyList<VorlagenFund> PruefeText(
        string text, IDatenKnoten? beispiel = null, string ort = "",
        IReadOnlyCollection<string>? ausnahmen = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        var funde = new List<VorlagenFund>();
        foreach (var bindungText in Platzhalter.Finde(text))
        {
            // With ort "Kopf" and the binding text "name", this gives "Kopf: {{name}}". An empty
            // ort leaves only "{{name}}".
            var stelle = (ort.Length > 0 ? ort + ": " : "") + "{{" + bindungText + "}}";
            // Expressions are checked entirely in PruefeAusdruck and skip every step below.
            if (Ausdrucksbindung.IstAusdruck(bindungText))
            {
                PruefeAusdruck(bindungText, stelle, beispiel, ausnahmen, funde);
                continue;
            }
            if (!Bindung.TryLies(bindungText, out var bindung, out var fehler))
            {
                funde.Add(new VorlagenFund(VorlagenFundSchwere.Fehler, stelle, fehler!));
                continue;
            }

            // A format that fits neither numbers nor dates is an error. The data checks are then
            // skipped, because no value could match it.
            var istZahl = bindung.Format is { } fZahl && FormatArt.IstZahl(fZahl);
            var istDatum = bindung.Format is { } fDatum && FormatArt.IstDatum(fDatum);
            if (bindung.Format is { } f && !istZahl && !istDatum)
            {
                funde.Add(new VorlagenFund(VorlagenFundSchwere.Fehler, stelle,
                    $"Das Format '{f}' passt weder zu einer Zahl noch zu einem Datum."));
                continue;
            }

            // Without sample data, only the form and the format of the binding are checked.
            if (beispiel is null)
                continue;
            // Excepted paths are checked before the lookup, so a missing template parameter never
            // produces a warning.
            if (ausnahmen is not null && ausnahmen.Contains(bindung.Pfad.Text))
                continue;
            if (!bindung.Pfad.GibtEs(beispiel))
            {
                funde.Add(new VorlagenFund(VorlagenFundSchwere.Warnung, stelle,
                    $"Den Pfad '{bindung.Pfad.Text}' gibt es in den Beispieldaten nicht (Knoten '{beispiel.Name}')."));
                continue;
            }
            var wert = bindung.Wert(beispiel);
            // An empty value is not compared with the format. A text value passes only if it
            // parses as the requested kind.
            if (bindung.Format is { } f2 && !wert.IstLeer && !Passt(wert, istZahl, istDatum))
                funde.Add(new VorlagenFund(VorlagenFundSchwere.Warnung, stelle,
                    $"Der Wert '{wert.AlsText()}' ({wert.Art}) passt nicht zum Format '{f2}'; er wird ohne Format geschrieben."));
        }
        return funde;
    }

    // Für einen Ausdruck: die Funktionen müssen bekannt sein, die Felder auflösbar, und mit
    // den Beispieldaten darf die Formel keinen Fehler ergeben (Meldung daraus als Warnung).
    private static void PruefeAusdruck(string inhalt, string stelle, IDatenKnoten? beispiel,
        IReadOnlyCollection<string>? ausnahmen, List<VorlagenFund> funde)
    {
        if (!Ausdrucksbindung.TryLies(inhalt, out var ausdruck, out var fehler))
        {
            funde.Add(new VorlagenFund(VorlagenFundSchwere.Fehler, stelle, fehler!));
            return;
        }
        if (ausdruck.Format is { } f && !FormatArt.IstZahl(f) && !FormatArt.IstDatum(f))
        {
            funde.Add(new VorlagenFund(VorlagenFundSchwere.Fehler, stelle,
                $"Das Format '{f}' passt weder zu einer Zahl noch zu einem Datum."));
            return;
        }
        // This is set by any unknown function, invalid field or missing path. Evaluating the
        // formula would then only report the same problem again.
        var strukturell = false;
        foreach (var name in ausdruck.Formel.Funktionen)
        {
            if (FormelFunktionen.Finde(name) is null)
            {
                funde.Add(new VorlagenFund(VorlagenFundSchwere.Fehler, stelle,
                    $"Unbekannte Funktion: {name}"));
                strukturell = true;
            }
        }
        foreach (var feld in ausdruck.Formel.Felder)
        {
            if (!DatenPfad.TryLies(feld, out var pfad, out var pfadFehler))
            {
                funde.Add(new VorlagenFund(VorlagenFundSchwere.Fehler, stelle,
                    $"Das Feld [{feld}] ist kein gültiger Pfad: {pfadFehler}"));
                strukturell = true;
            }
            else if (beispiel is not null && (ausnahmen is null || !ausnahmen.Contains(pfad.Text))
                && !pfad.GibtEs(beispiel))
            {
                funde.Add(new VorlagenFund(VorlagenFundSchwere.Warnung, stelle,
                    $"Den Pfad '{pfad.Text}' gibt es in den Beispieldaten nicht (Knoten '{beispiel.Name}')."));
                strukturell = true;
            }
        }
        // The formula is evaluated only when sample data exists and every function and field
        // resolved.
        if (beispiel is null || strukturell)
            return;
        var wert = ausdruck.Wert(beispiel);
        if (wert.IstFehler)
            funde.Add(new VorlagenFund(VorlagenFundSchwere.Warnung, stelle,
                $"Der Ausdruck ergibt mit den Beispieldaten {wert.Text}: {wert.Meldung}"));
    }

    // Passt der wirkliche Wert zum angefragten Format?
    private static bool Passt(DatenWert wert, bool istZahl, bool istDatum) => wert.Art switch
    {
        DatenArt.Zahl => istZahl,
        DatenArt.Datum => istDatum,
        DatenArt.Text => (istZahl && wert.TryAlsZahl(out _))
            || (istDatum && wert.TryAlsDatum(out _)),
        _ => false,
    };

    /// <summary>
    /// Prüft alle Texte der Objekte einer Vorlage (`{{...}}` mit allen Bindungsformen), bei
    /// Teilvorlagen deren Argumente. Pfade, die den Namen der Parameter der Vorlage entsprechen,
    /// gelten als Ausnahmen.
    /// </summary>
    public static IReadOnlyList<VorlagenFund> Pruefe(Template vorlage, IDatenKnoten? beispiel = null)
    {
        ArgumentNullException.ThrowIfNull(vorlage);
        // Comparison is ordinal, so a path that differs from a parameter name only in case is
        // still checked.
        var ausnahmen = vorlage.Parameters.Select(p => p.Name).ToHashSet(StringComparer.Ordinal);
        var funde = new List<VorlagenFund>();
        for (var i = 0; i < vorlage.Content.Count; i++)
        {
            var obj = vorlage.Content[i];
            // The position is one-based. For example, the third object of "Rechnung" without a
            // FrameName is located as "Rechnung/#3".
            var ort = vorlage.Name + "/" + (obj.FrameName ?? "#" + (i + 1).ToString(CultureInfo.InvariantCulture));
            // Die Texte des Objekts, wie sie auch aufgelöst werden.
            var texte = new List<string>();
            // For a partial instance, only the argument values are checked, not the texts of the
            // object itself.
            if (obj is PartialInstance instanz)
            {
                texte.AddRange(instanz.Arguments.Values);
            }
            else
            {
                // The callback returns each text unchanged. It is used here only to collect the
                // texts.
                obj.ResolveBindings(text =>
                {
                    texte.Add(text);
                    return text;
                });
            }
            foreach (var text in texte)
                funde.AddRange(PruefeText(text, beispiel, ort, ausnahmen));
        }
        return funde;
    }
}
