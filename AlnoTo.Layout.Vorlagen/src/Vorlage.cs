using System;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Die Kopplung aus Ablauf und Vorlagenkatalog: der Ablauf legt die Schritte und die
/// geteilten Eigenschaften, der Katalog die Vorlagen, auf die er verweist.
/// </summary>
public sealed record Vorlage(Platzierablauf Ablauf, TemplateCatalog Katalog)
{
    /// <summary>
    /// Explicit properties replace the generated ones, so a null Ablauf or Katalog throws at
    /// construction.
    /// </summary>
    private readonly Platzierablauf ablauf = Ablauf ?? throw new ArgumentNullException(nameof(Ablauf));
    private readonly TemplateCatalog katalog = Katalog ?? throw new ArgumentNullException(nameof(Katalog));

    public Platzierablauf Ablauf => ablauf;

    public TemplateCatalog Katalog => katalog;

    /// <summary>Die Einrichtung des Dokuments vor der ersten Platzierung.</summary>
    public Action<LayoutDocument>? Einrichten { get; init; }
}
