using AlnoTo.Formeln;
using AlnoTo.Layout;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Setzt Partial-Instanzen in konkrete <see cref="LayoutObject"/> um. Das Ergebnis sind normale
/// Layout-Objekte, verschoben um die Position der Instanz.
/// </summary>
/// <remarks>
/// <para>
/// <b>Substitution.</b> <c>{Name}</c>-Platzhalter gehen durch
/// <see cref="PlaceholderSubstitution"/>. Die Auflösung verläuft <b>von innen nach außen</b>:
/// Zuerst gelten die Argumente der Instanz, dann die Vorgabewerte der Vorlagen-Parameter;
/// unbekannte Namen laufen an den umgebenden Kontext weiter.
/// </para>
/// <para>
/// <b>Ringschluss</b> und zu tiefe Schachtelung werden erkannt (<see cref="InvalidOperationException"/>),
/// damit ein von Hand gebauter Katalog den Aufrufer nicht endlos rekursieren lässt.
/// </para>
/// </remarks>
public static class TemplateInstantiator
{
    /// <summary>Maximale Schachtelungstiefe von Partial-Instanzen.</summary>
    private const int MaxDepth = 64;

    /// <summary>
    /// Instanziiert die Vorlage einer Partial-Instanz gegen einen Daten-Kontext. Platzhalter, die
    /// weder Argument noch Parameter-Vorgabe sind, werden aus dem Kontext gelesen; fehlt dort ein
    /// Wert, wird leer eingesetzt. Verschachtelte Partial-Instanzen werden rekursiv aufgelöst.
    /// </summary>
    /// <remarks>
    /// Ohne Datenknoten gibt es keine echten Bilder: Bild-Slots der Vorlage werden hier
    /// <b>übersprungen</b>; echte Bilder liefert
    /// <see cref="Instantiate(PartialInstance, TemplateCatalog, IDatenKnoten, Formatangaben?)"/>.
    /// </remarks>
    public static IReadOnlyList<LayoutObject> Instantiate(
        PartialInstance instance, TemplateCatalog catalog, DataContext data)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(data);
        // A name missing from the context is substituted as an empty string.
        return InstantiateCore(instance, catalog, name => data.Get(name) ?? string.Empty, knoten: null,
            path: [], depth: 0);
    }

    /// <summary>
    /// Instanziiert die Vorlage gegen einen Datenknoten - Platzhalter des umgebenden Kontexts
    /// werden über <see cref="Platzhalter.Wert"/> aufgelöst, Bild-Slots als
    /// <see cref="ImageFrame"/> gegen den Knoten gebunden (<see cref="BildFeld"/>).
    /// </summary>
    public static IReadOnlyList<LayoutObject> Instantiate(
        PartialInstance instance, TemplateCatalog catalog, IDatenKnoten daten,
        Formatangaben? kultur = null)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(daten);
        return InstantiateCore(instance, catalog,
            inhalt => Platzhalter.Wert(inhalt, daten, kultur),
            knoten: daten, path: [], depth: 0);
    }

    private static IReadOnlyList<LayoutObject> InstantiateCore(
        PartialInstance instance, TemplateCatalog catalog,
        Func<string, string> outerResolve,
        IDatenKnoten? knoten,
        List<string> path, int depth)
    {
        // The depth check runs before the cycle check. Depth starts at 0 and throws only above 64,
        // so at most 65 nested levels are accepted.
        if (depth > MaxDepth)
            throw new InvalidOperationException(
                $"Vorlagen-Schachtelung zu tief (> {MaxDepth}): " +
                $"{string.Join(" -> ", path)} -> {instance.TemplateName}.");
        // The path holds the template names from the outermost instance down to this one, compared
        // ordinally. Any name already on it means a template would contain itself.
        if (path.Contains(instance.TemplateName, StringComparer.Ordinal))
            throw new InvalidOperationException(
                $"Vorlagen-Ringschluss: " +
                $"{string.Join(" -> ", path)} -> {instance.TemplateName}.");

        var template = catalog.Get(instance.TemplateName)
            ?? throw new ArgumentException(
                $"Vorlage '{instance.TemplateName}' steht nicht im Katalog. " +
                $"Bekannt: {string.Join(", ", catalog.Names)}.", nameof(instance));

        // Innerer Auflösungsweg: Platzhalter des Vorlagen-Textes meinen Parameter der Vorlage;
        // unbekannte Namen laufen an den umgebenden Kontext weiter.
        string InnerResolve(string name)
        {
            // Argument literals are substituted against the caller's resolver, not this
            // template's. A placeholder inside an argument therefore refers to the surrounding
            // context, never to this template's own parameters.
            if (instance.Arguments.TryGetValue(name, out var literal))
                return PlaceholderSubstitution.Substitute(literal, outerResolve);
            foreach (var p in template.Parameters)
                if (p.Name == name && p.Default is not null) return p.Default;
            return outerResolve(name);
        }

        string InnerText(string text) =>
            PlaceholderSubstitution.Substitute(text, InnerResolve);

        // The path list is shared by the whole recursion. The name is pushed only for the duration
        // of this template's expansion.
        path.Add(instance.TemplateName);
        try
        {
            var result = new List<LayoutObject>(template.Content.Count);
            foreach (var content in template.Content)
            {
                if (content is PartialInstance nested)
                {
                    // Verschachtelte Partial-Instanz - rekursiv aufgelöst, Argumente dieser Instanz gelten weiter
                    foreach (var inner in InstantiateCore(nested, catalog, InnerResolve, knoten, path, depth + 1))
                    {
                        // The nested call has already applied the nested instance's own offset, so
                        // offsets add up. Example: outer at (10,20), nested at (5,5), object at
                        // (1,1) ends at (16,26).
                        inner.X += instance.X;
                        inner.Y += instance.Y;
                        result.Add(inner);
                    }
                }
                else if (content is BildFeld slot)
                {
                    // Bild-Slot - nur bei gebundenem Knoten.
                    var link = slot.LinkUrl is { } lu ? InnerText(lu) : null;
                    // An image slot yields nothing without a bound node, or when binding returns
                    // null.
                    if (knoten is not null)
                    {
                        var image = slot.Binde(knoten, link);
                        if (image is not null)
                        {
                            image.X += instance.X;
                            image.Y += instance.Y;
                            result.Add(image);
                        }
                    }
                    // Ohne Knoten nichts erzeugen.
                }
                else
                {
                    var obj = content.ResolveBindings(InnerText);
                    if (obj.LinkUrl is { } lnk)
                        obj.LinkUrl = InnerText(lnk);
                    obj.X += instance.X;
                    obj.Y += instance.Y;
                    result.Add(obj);
                }
            }
            return result;
        }
        finally
        {
            // Popping in finally keeps the path balanced, so a later sibling using the same
            // template is not mistaken for a cycle.
            path.RemoveAt(path.Count - 1);
        }
    }

    /// <summary>
    /// Wiederholt die Vorlage für mehrere Datensätze gestaffelt: je Datensatz ein Block, um
    /// (<paramref name="stepX"/>, <paramref name="stepY"/>) mal Satzindex verschoben. Ist
    /// <paramref name="shared"/> gesetzt, wird er mit dem jeweiligen Datensatz zusammengeführt.
    /// </summary>
    public static IReadOnlyList<LayoutObject> Repeat(
        PartialInstance instance, TemplateCatalog catalog,
        IReadOnlyList<DataContext> records, double stepX, double stepY,
        DataContext? shared = null)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(records);
        var all = new List<LayoutObject>();
        for (var i = 0; i < records.Count; i++)
        {
            var record = records[i]
                ?? throw new ArgumentNullException(nameof(records), $"Datensatz {i} ist null.");
            var data = shared is null ? record : shared.Merge(record);
            // This goes through the DataContext overload, so image slots in repeated blocks are
            // always skipped.
            var objects = Instantiate(instance, catalog, data);
            // Record i is shifted by i steps, so the first record keeps its position. Example:
            // stepY 50 puts record 2 at +100.
            var dx = i * stepX;
            var dy = i * stepY;
            foreach (var o in objects)
            {
                o.X += dx;
                o.Y += dy;
                all.Add(o);
            }
        }
        return all;
    }

    /// <summary>
    /// Rein textweise Platzhalter-Auflösung - leitet an <see cref="PlaceholderSubstitution"/> weiter.
    /// </summary>
    public static string Substitute(string text, Func<string, string> resolve) =>
        PlaceholderSubstitution.Substitute(text, resolve);
}
