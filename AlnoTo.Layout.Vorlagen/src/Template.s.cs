namespace AlnoTo.Layout.Vorlagen;

/// <summary>Parameter einer Vorlage; <paramref name="Default"/> <see langword="null"/> heißt: Pflichtparameter, die Instanz muss ihn setzen.</summary>
public sealed record TemplateParameter(string Name, string? Default = null);

/// <summary>
/// Wiederverwendbarer Ausschnitt — Briefkopf, Wasserzeichen, Block — der in
/// mehrere Layouts gesetzt wird. <see cref="Content"/> sind ganz normale
/// <see cref="LayoutObject"/>-Objekte; die Platzhalter der <see cref="Parameters"/> stehen in deren Texten.
/// </summary>
public sealed class Template
{
    /// <param name="name">Der Name im Katalog, unter dem die Vorlage aufgerufen wird.</param>
    public Template(string name, IReadOnlyList<LayoutObject> content, IReadOnlyList<TemplateParameter>? parameters = null)
    {
        // Content is kept as passed, not copied. Changes to the passed list show through.
        Name = name ?? throw new ArgumentNullException(nameof(name));
        Content = content ?? throw new ArgumentNullException(nameof(content));
        // Missing parameters become an empty list, so Parameters is never null.
        Parameters = parameters ?? Array.Empty<TemplateParameter>();
    }

    /// <summary>Der Name im Katalog, unter dem die Vorlage aufgerufen wird.</summary>
    public string Name { get; }

    /// <summary>Die Layoutobjekte des Inhalts.</summary>
    public IReadOnlyList<LayoutObject> Content { get; }

    /// <summary>Die benannten Leerstellen der Vorlage.</summary>
    public IReadOnlyList<TemplateParameter> Parameters { get; }
}

/// <summary>
/// Namensraum für Vorlagen: jede Vorlage ist unter ihrem Namen abrufbar.
/// </summary>
public sealed class TemplateCatalog
{
    /// <summary>
    /// Names are case-sensitive: "Kopf" and "kopf" are separate templates.
    /// </summary>
    private readonly Dictionary<string, Template> _templates = new(StringComparer.Ordinal);

    /// <summary>Eine weitere Vorlage unter ihrem Namen; wird derselbe Name erneut gemeldet, gewinnt die letzte.</summary>
    public TemplateCatalog Define(Template template)
    {
        ArgumentNullException.ThrowIfNull(template);
        // Redefining a name replaces the earlier template without notice.
        _templates[template.Name] = template;
        return this;
    }

    /// <summary>Zu einem Namen: die Vorlage — oder <see langword="null"/>, wenn der Name nicht bekannt ist.</summary>
    public Template? Get(string name)
        => name is not null && _templates.TryGetValue(name, out Template? template) ? template : null;

    /// <summary>Alle bekannten Namen.</summary>
    public IReadOnlyCollection<string> Names => _templates.Keys;
}
