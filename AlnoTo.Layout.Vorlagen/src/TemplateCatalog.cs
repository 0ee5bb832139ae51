using System;
using System.Collections.Generic;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Der Vorlagenkatalog, Name nach <see cref="Template"/>. Eine <see cref="PartialInstance"/>
/// verweist über ihren Vorlagennamen auf einen Eintrag darin.
/// </summary>
public sealed class TemplateCatalog
{
    /// <summary>
    /// Names are compared ordinally, so lookups are case-sensitive. This matches the ordinal
    /// comparison the instantiator uses when it checks for cyclic embeddings.
    /// </summary>
    private readonly Dictionary<string, Template> vorlagen = new(StringComparer.Ordinal);

    /// <summary>Definiert (ersetzt) eine Vorlage nach ihrem <see cref="Template.Name"/>.</summary>
    /// <param name="template">Die Vorlage.</param>
    /// <returns>Dieser Katalog selbst (zum Verketten).</returns>
    public TemplateCatalog Define(Template template)
    {
        ArgumentNullException.ThrowIfNull(template);
        // Defining a name that already exists replaces the earlier template instead of throwing.
        vorlagen[template.Name] = template;
        return this;
    }

    /// <summary>Sucht eine Vorlage nach ihrem Namen (<c>null</c> bei einem unbekannten Namen).</summary>
    /// <param name="name">Der Vorlagenname.</param>
    /// <returns>Die Vorlage oder <c>null</c>.</returns>
    public Template Get(string name)
        => name is not null && vorlagen.TryGetValue(name, out var t) ? t : null;

    /// <summary>Die definierten Vorlagennamen.</summary>
    public IReadOnlyCollection<string> Names => vorlagen.Keys;
}
