using System;
using System.Collections.Generic;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Ein benannter Elementparameter einer Vorlage. Belegt eine <see cref="PartialInstance"/> den
/// Parameter über <see cref="PartialInstance.Arguments"/>, gilt diese Belegung; sonst der
/// Standardwert.
/// </summary>
/// <param name="Name">Der Parametername.</param>
/// <param name="Default">Der Standardwert, wenn der Parameter nicht belegt wird.</param>
public sealed record TemplateParameter(string Name, string Default = null);

/// <summary>
/// Eine wiederverwendbare Layoutvorlage: ein Name, eine Folge von <see cref="LayoutObject"/>-Blueprints
/// und keine oder mehrere <see cref="TemplateParameter"/>. Eingebettet wird sie über eine
/// <see cref="PartialInstance"/>, die der <see cref="TemplateInstantiator"/> gegen die Vorlage setzt.
/// </summary>
public sealed class Template
{
    /// <summary>
    /// Der Vorlagenname.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Die Blueprints der Vorlage (Koordinaten relativ zur Vorlage, bei der Einbettung um die
    /// Position ihrer <see cref="PartialInstance"/> verschoben).
    /// </summary>
    public IReadOnlyList<LayoutObject> Content { get; }

    /// <summary>
    /// Die Element-Parameter der Vorlage.
    /// </summary>
    public IReadOnlyList<TemplateParameter> Parameters { get; }

    /// <param name="name">Vorlagenname.</param>
    /// <param name="content">Blueprints.</param>
    /// <param name="parameters">Element-Parameter (<c>null</c> behandelt wie ohne sie).</param>
    public Template(string name, IReadOnlyList<LayoutObject> content,
                    IReadOnlyList<TemplateParameter> parameters = null)
    {
        // Name and Content are required, but Parameters is optional. Content keeps the list
        // exactly as passed, so the caller's later changes to that list show through.
        Name = name ?? throw new ArgumentNullException(nameof(name));
        Content = content ?? throw new ArgumentNullException(nameof(content));
        // A missing parameter list becomes an empty array. This lets the instantiator loop over
        // Parameters without a null check.
        Parameters = parameters ?? Array.Empty<TemplateParameter>();
    }
}
