using DataOverlay;
using AlnoTo.Formeln;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// A single diagnostic produced by <see cref="VorlagenPruefung"/> for a
/// template, addressed by its <see cref="Stelle"/> inside the template.
/// </summary>
/// <param name="Schwere">Wie stark die Meldung wiegt.</param>
/// <param name="Stelle">Ort innerhalb der Vorlage, an dem der Fund entsteht, z. B. Objektname und Platzhalter.</param>
/// <param name="Meldung">Verständliche Meldung.</param>
public sealed record VorlagenFund(
    VorlagenFundSchwere Schwere,
    string Stelle,
    string Meldung)
{
    /// Formatiert Schwere, Stelle und Meldung zu verständlicher Anwendertext.
    public override string ToString() => $"{Schwere}: {Stelle}: {Meldung}";
}

/// Prüft eine Vorlage auf Vertragsfehler, ohne Gestaltung zu verändern.
/// <summary>
/// Diagnoses a template: malformed placeholders and data bindings, invalid
/// formatting specifications, unknown formula functions and bindings to
/// data fields a sample node does not offer. No document and no rendering is involved.
/// </summary>
public static class VorlagenPruefung
{
    /// Findet Struktur- und Vorschau-Meldungen einer einzelnen Textquelle.
    public static IReadOnlyList<VorlagenFund> PruefeText(string text, IDatenKnoten? beispiel = null, string ort = "", IReadOnlyCollection<string>? ausnahmen = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        var funde = new List<VorlagenFund>();
        foreach (var platzhalter in Platzhalter.Finde(text))
        {
            // E.g. ort "Brief" and key "Name" give "Brief: {Name}"; an empty ort gives just
            // "{Name}".
            var stelle = (ort.Length > 0 ? ort + ": " : string.Empty) + "{" + platzhalter + "}";
            // Expression placeholders get their own checks and skip the binding checks below.
            if (Ausdrucksbindung.IstAusdruck(platzhalter))
            {
                Pruefe(platzhalter, stelle, beispiel, ausnahmen, funde);
                continue;
            }
            if (!Bindung.TryLies(platzhalter, out var bindung, out var fehler))
            {
                funde.Add(new(VorlagenFundSchwere.Fehler, stelle, fehler));
                continue;
            }
            var formatArt = bindung.Format;
            // A format is accepted if either validator accepts it. Both flags are kept so
            // FormatPasst can match them against the value kind.
            var istZahlFormat = formatArt is not null && FormatStringValidator.IsValidNumberFormat(formatArt);
            var istDatumFormat = formatArt is not null && FormatStringValidator.IsValidDateFormat(formatArt);
            if (formatArt is not null && !istZahlFormat && !istDatumFormat)
            {
                funde.Add(new(VorlagenFundSchwere.Fehler, stelle,
                    "fehlgeformte Darstellungsangabe in der Platzhalter-Bindung: " + formatArt + "."));
                continue;
            }
            // Without a sample node, only structural errors are reported.
            if (beispiel is null)
                continue;
            // Paths listed in ausnahmen are not looked up in the sample.
            if (ausnahmen is not null && ausnahmen.Contains(bindung.Pfad.Text))
                continue;
            if (!bindung.Pfad.GibtEs(beispiel))
            {
                funde.Add(new(VorlagenFundSchwere.Warnung, stelle,
                    $"Platzhalter bindet an nicht vorhandenes Datenfeld '{bindung.Pfad.Text}' (Beispielknoten '{beispiel.Name}')."));
                // A missing field ends the check for this placeholder, so no value comparison
                // follows.
                continue;
            }

            var wert = bindung.Wert(beispiel);
            // Empty values are not compared with the format.
            if (bindung.Format is not null && !wert.IstLeer && !FormatPasst(wert, istZahlFormat, istDatumFormat))
            {
                funde.Add(new(VorlagenFundSchwere.Warnung, stelle,
                    $"Vorlagenwert „{wert.AlsText()}“ ist als {wert.Art} angelegt, passt aber nicht zur Darstellungsangabe „{bindung.Format}“."));
            }
        }
        return funde;
    }

    /// <summary>
    /// Diagnoses one template: the arguments of a partial instance and every
    /// binding source of any other object are checked like a text source via
    /// <see cref="PruefeText"/>. The template's parameter names are passed as
    /// exceptions and are not checked against <paramref name="beispiel"/>.
    /// An unnamed object is addressed by its position. Empty when nothing is wrong.
    /// </summary>
    public static IReadOnlyList<VorlagenFund> Pruefe(Template vorlage, IDatenKnoten? beispiel = null)
    {
        ArgumentNullException.ThrowIfNull(vorlage);
        var auftragsfelder = vorlage.Parameters.Select(f => f.Name).ToHashSet(StringComparer.Ordinal);
        var funde = new List<VorlagenFund>();
        for (var index = 0; index < vorlage.Content.Count; index++)
        {
            var objekt = vorlage.Content[index];
            // Unnamed objects are numbered from 1.
            var ort = vorlage.Name + "/" + (objekt.FrameName ?? "Objekt(" + (index + 1).ToString(CultureInfo.InvariantCulture) + ")");
            var quellen = new List<string>();
            // For a partial instance, only the argument values are checked.
            if (objekt is PartialInstance teil)
                quellen.AddRange(teil.Arguments.Values);
            else objekt.ResolveBindings(q => { quellen.Add(q); return q; });
            foreach (var quelle in quellen)
                funde.AddRange(PruefeText(quelle, beispiel, ort, auftragsfelder));
        }
        return funde;
    }

    private static void Pruefe(
        string quelle, string stelle, IDatenKnoten? beispiel,
        IReadOnlyCollection<string>? ausnahmen, List<VorlagenFund> funde)
    {
        if (!Ausdrucksbindung.TryLies(quelle, out var bindung, out var fehler))
        {
            funde.Add(new(VorlagenFundSchwere.Fehler, stelle, fehler));
            return;
        }
        var formatKind = bindung.Format;
        if (formatKind is not null && !FormatStringValidator.IsValidNumberFormat(formatKind) && !FormatStringValidator.IsValidDateFormat(formatKind))
        {
            funde.Add(new(VorlagenFundSchwere.Fehler, stelle,
                "fehlgeformte Darstellungsangabe in der Platzhalter-Bindung: " + formatKind + "."));
            return;
        }
        // This flag stays true only if every function is known and every field is readable and
        // present. The preview below runs only in that case, so a formula already reported is not
        // evaluated against the sample.
        var felderEindeutig = true;
        // Every unknown function is reported, not only the first.
        foreach (var funktion in bindung.Formel.Funktionen)
            if (FormelFunktionen.Finde(funktion) is null)
            {
                funde.Add(new(VorlagenFundSchwere.Fehler, stelle,
                    "unbekannte Dokumentvorlagen-Rechenausdruck-Funktion: " + funktion));
                felderEindeutig = false;
            }
        foreach (var feldName in bindung.Formel.Felder)
        {
            if (!DatenPfad.TryLies(feldName, out var pfad, out var fehlerPfad))
            {
                funde.Add(new(VorlagenFundSchwere.Fehler, stelle,
                    $"ungültige Datenfeld-Referenz „{feldName}“ in der printfunction: {fehlerPfad}"));
                felderEindeutig = false;
                continue;
            }
            // Ausnahmen are skipped here too, and a field missing from the sample is a warning,
            // not an error.
            if (beispiel is not null && (ausnahmen is null || !ausnahmen.Contains(pfad.Text)) && !pfad.GibtEs(beispiel))
            {
                funde.Add(new(VorlagenFundSchwere.Warnung, stelle,
                    $"Platzhalter bindet an nicht vorhandenes Datenfeld '{pfad.Text}' (Beispielknoten '{beispiel.Name}')."));
                felderEindeutig = false;
            }
        }
        if (beispiel is null || !felderEindeutig)
            return;
        var vorschau = bindung.Wert(beispiel);
        // A formula that parses but fails on the sample is reported only as a warning.
        if (vorschau.IstFehler)
            funde.Add(new(VorlagenFundSchwere.Warnung, stelle, "printfunction schlägt mit diesem Beispielknoten fehl: " + vorschau.Text + ": " + vorschau.Meldung));
    }

    /// Prüft, ob ein Wert zu Zahl- und/oder Datumsdarstellung passt.
    private static bool FormatPasst(DatenWert wert, bool zahl, bool datum) => wert.Art switch
    {
        DatenArt.Zahl => zahl,
        DatenArt.Datum => datum,
        DatenArt.Text => (zahl && wert.TryAlsZahl(out _)) || (datum && wert.TryAlsDatum(out _)),
        _ => false,
    };
}
