using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Die Vorlageninstanziierung einer <see cref="PartialInstance"/>: Schlägt die Vorlage im
/// <see cref="TemplateCatalog"/> unter ihrem <see cref="PartialInstance.TemplateName"/> auf, löst die
/// Platzhalter jedes Blueprints auf, verschiebt die Ergebnisse um die Position der
/// <see cref="PartialInstance"/> und setzt verschachtelte Einbettungen rekursiv ein.
/// Ein Platzhalter, der einen Parameter trifft, wird zuerst gegen die Belegung der Einbettung,
/// dann gegen den Standardwert des <see cref="TemplateParameter"/> und zuletzt gegen den äußeren
/// Nachschlag aufgelöst.
/// </summary>
public static class TemplateInstantiator
{
    /// <summary>
    /// Depth starts at 0 and fails only above 64. A true cycle is caught earlier by the path check,
    /// so this limit only ends very long chains of distinct templates.
    /// </summary>
    private const int maxEinbettungstiefe = 64;

    /// <summary>
    /// Stellt den Inhalt einer Vorlageninstanziierung anhand eines <see cref="DataContext"/> her.
    /// </summary>
    /// <param name="instance">Die Vorlageninstanziierung.</param>
    /// <param name="catalog">Der Vorlagenkatalog.</param>
    /// <param name="data">Der Kontext der Platzhalter-Auflösung.</param>
    /// <returns>Die hergestellten Objekte, verschoben und platzhalter-aufgelöst.</returns>
    public static IReadOnlyList<LayoutObject> Instantiate(PartialInstance instance,
                                                         TemplateCatalog catalog,
                                                         DataContext data)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(data);
        // Missing keys resolve to an empty string. No data node is passed, so every BildFeld in
        // this path is dropped.
        return Herstellung(instance, catalog, name => data.Get(name) ?? string.Empty, null, new List<string>(), 0);
    }

    /// <summary>
    /// Stellt den Inhalt einer Vorlageninstanziierung anhand eines Daten-Knotens (<see cref="IDatenKnoten"/>)
    /// her. Ein <see cref="BildFeld"/> wird dabei als <see cref="ImageFrame"/> aus dem Knoten erzeugt.
    /// </summary>
    /// <param name="instance">Die Vorlageninstanziierung.</param>
    /// <param name="catalog">Der Vorlagenkatalog.</param>
    /// <param name="daten">Der Daten-Knoten, gegen den die Platzhalter aufgelöst werden.</param>
    /// <param name="kultur">Die Formatangaben für Platzhalter-Werte.</param>
    /// <returns>Die hergestellten Objekte, verschoben und platzhalter-aufgelöst.</returns>
    public static IReadOnlyList<LayoutObject> Instantiate(PartialInstance instance,
                                                         TemplateCatalog catalog,
                                                         IDatenKnoten daten,
                                                         Formatangaben kultur = null)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(daten);
        // The node is passed along so that a BildFeld can build its frame from it.
        return Herstellung(instance, catalog, name => Platzhalter.Wert(name, daten, kultur), daten,
                            new List<string>(), 0);
    }

    private static IReadOnlyList<LayoutObject> Herstellung(PartialInstance instance,
                                                           TemplateCatalog catalog,
                                                           Func<string, string> nachschlag,
                                                           IDatenKnoten knoten,
                                                           List<string> einbettungspfad,
                                                           int tiefe)
    {
        if (tiefe > maxEinbettungstiefe)
        {
            throw new InvalidOperationException(
                $"Die Vorlageneinbettung geht tiefer als {maxEinbettungstiefe} Ebenen"
                + $" (vermutlich eine ringförmige Einbettung über ({string.Join(" → ", einbettungspfad)})"
                + $" → {instance.TemplateName}); die Instanziierung wird abgebrochen.");
        }
        // The path holds only the templates currently being expanded. The same template may still
        // appear more than once as a sibling, because each entry is removed again after its
        // expansion.
        if (einbettungspfad.Contains(instance.TemplateName, StringComparer.Ordinal))
        {
            throw new InvalidOperationException(
                $"Ringförmige Vorlageneinbettung über ({string.Join(" → ", einbettungspfad)})"
                + $" → {instance.TemplateName}; die Instanziierung wird abgebrochen.");
        }

        var vorlage = catalog.Get(instance.TemplateName);
        if (vorlage is null)
        {
            // The message lists every known name, which helps find a misspelt template name.
            throw new ArgumentException(
                $"Die Vorlage „{instance.TemplateName}“ ist im Vorlagenkatalog nicht definiert (bekannt:"
                + $" {string.Join(", ", catalog.Names)}).", nameof(instance));
        }

        // Belegung eines Platzhalters: Argument der Einbettung, sonst Standardwert des
        // Parameters, sonst der äußere Nachschlag.
        var ergebnis = new List<LayoutObject>(vorlage.Content.Count);
        // An argument expression is resolved against the outer lookup, not against this template's
        // own parameters. A default value is returned as it stands, without resolving any
        // placeholders inside it. A parameter with a null default falls through to the outer
        // lookup.
        string Belege(string name)
        {
            if (instance.Arguments.TryGetValue(name, out var ausdruck))
            {
                return Substitute(ausdruck, nachschlag);
            }
            foreach (var parameter in vorlage.Parameters)
            {
                if (parameter.Name == name && parameter.Default is not null)
                {
                    return parameter.Default;
                }
            }
            return nachschlag(name);
        }
        string Reihenfolge(string text) => Substitute(text, Belege);

        // The name is pushed before the loop and popped in finally. This keeps the shared path
        // list correct even when a nested expansion throws.
        einbettungspfad.Add(instance.TemplateName);
        try
        {
            foreach (var vorwurf in vorlage.Content)
            {
                if (vorwurf is PartialInstance verschachtelt)
                {
                    // The nested expansion uses this instance's bindings as its outer lookup. Its
                    // results are already shifted by the nested instance's position, and here this
                    // instance's position is added on top. Example: outer at (10,20), nested at
                    // (5,5), blueprint at (1,1) gives (16,26).
                    foreach (var element in Herstellung(verschachtelt, catalog, Belege, knoten,
                                                        einbettungspfad, tiefe + 1))
                    {
                        element.X += instance.X;
                        element.Y += instance.Y;
                        ergebnis.Add(element);
                    }
                    continue;
                }
                if (vorwurf is BildFeld bildfeld)
                {
                    // The link is resolved before the node check. Without a node, the whole image
                    // field is dropped.
                    var quelle = bildfeld.LinkUrl is { } u ? Reihenfolge(u) : null;
                    // Ein Bildfeld entsteht nur aus einem Daten-Knoten.
                    if (knoten is not null)
                    {
                        // A null frame from CreateFrame adds nothing to the result.
                        if (bildfeld.CreateFrame(knoten, quelle) is { } bild)
                        {
                            bild.X += instance.X;
                            bild.Y += instance.Y;
                            ergebnis.Add(bild);
                        }
                    }
                    continue;
                }
                // Platzhalter des Objekts und sein Linkziel auflösen.
                var etwas = vorwurf.ResolveBindings(Reihenfolge);
                // The link target is resolved separately from ResolveBindings and is then written
                // back onto the resolved object.
                if (etwas.LinkUrl is { } verweis)
                {
                    etwas.LinkUrl = Reihenfolge(verweis);
                }
                etwas.X += instance.X;
                etwas.Y += instance.Y;
                ergebnis.Add(etwas);
            }
        }
        finally
        {
            einbettungspfad.RemoveAt(einbettungspfad.Count - 1);
        }
        return ergebnis;
    }

    /// <summary>
    /// Stellt je Eintrag in <paramref name="records"/> ein Exemplar derselben <see cref="PartialInstance"/> her,
    /// jedes um <paramref name="stepX"/> bzw. <paramref name="stepY"/> gegenüber dem vorigen verschoben.
    /// </summary>
    /// <param name="instance">Die <see cref="PartialInstance"/> der Wiederholung.</param>
    /// <param name="catalog">Der Vorlagenkatalog.</param>
    /// <param name="records">Je Iteration der Kontext — die Anzahl bestimmt die Exemplarzahl.</param>
    /// <param name="stepX">Schritt in X je Exemplar.</param>
    /// <param name="stepY">Schritt in Y je Exemplar.</param>
    /// <param name="shared">Eine gemeinsame Basis, mit der jede Iteration zusammengeführt wird
    /// (<c>null</c> nimmt die Iterationen allein).</param>
    /// <returns>Die hergestellten Exemplare, aneinander gereiht.</returns>
    public static IReadOnlyList<LayoutObject> Repeat(PartialInstance instance,
                                                     TemplateCatalog catalog,
                                                     IReadOnlyList<DataContext> records,
                                                     double stepX, double stepY,
                                                     DataContext shared = null)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(records);
        var ergebnis = new List<LayoutObject>();
        // Each record is instantiated on its own. An empty list gives an empty result.
        for (var i = 0; i < records.Count; i++)
        {
            // A null record fails with its index in the message.
            var record = records[i] ?? throw new ArgumentNullException(nameof(records), $"Iteration {i}");
            var daten = shared is null ? record : shared.Merge(record);
            var stueck = Instantiate(instance, catalog, daten);
            // The copy for record i is shifted by i steps, so the first copy sits at the
            // instance's own position. Example: with stepY 30, the third record (i = 2) moves down
            // 60.
            var dx = i * stepX;
            var dy = i * stepY;
            foreach (var vorwurf in stueck)
            {
                vorwurf.X += dx;
                vorwurf.Y += dy;
                ergebnis.Add(vorwurf);
            }
        }
        return ergebnis;
    }

    /// <summary>Die Platzhalter-Auflösung einer Zeichenkette über einen Nachschlag.</summary>
    /// <param name="text">Die Zeichenkette.</param>
    /// <param name="resolve">Der Nachschlag nach einem Schlüssel.</param>
    /// <returns>Die Zeichenkette mit aufgelösten Platzhaltern.</returns>
    public static string Substitute(string text, Func<string, string> resolve)
        => PlaceholderSubstitution.Substitute(text, resolve);
}
