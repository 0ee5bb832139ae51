/*
 * Wraps a data node so that its attributes are the inner node's attributes with the given
 * overrides replacing or adding entries, while name, content, parent and children come straight
 * from the inner node. The merged map is built once in the constructor, so later changes to the
 * inner attributes do not show through.
 */
using System;
using System.Collections.Generic;
using AlnoTo.Layout.Vorlagen;

namespace DataOverlay;

/// <summary>
/// Ein Daten-Knoten, der die Attribute eines anderen Knotens mit eigenen Werten überlagert;
/// alles Übrige reicht er an den inneren Knoten durch.
/// </summary>
internal sealed class OverlayNode : IDatenKnoten
{
    private readonly IDatenKnoten inner;
    private readonly IReadOnlyDictionary<string, DatenWert> attribute;

    public OverlayNode(IDatenKnoten inner, IReadOnlyDictionary<string, DatenWert> overrides)
    {
        this.inner = inner;
        // The merged map reuses the inner map's key comparer when one is reachable, otherwise
        // ordinal, so key matching stays as the inner node had it.
        var merged = new Dictionary<string, DatenWert>(inner.Attribute switch
        {
            OrderedAttributeMap karte => karte.Comparer,
            Dictionary<string, DatenWert> innerDict => innerDict.Comparer,
            _ => StringComparer.Ordinal
        });
        foreach (var (key, value) in inner.Attribute)
        {
            // Overrides win: inner {a:1, b:2} with overrides {b:9} yields {a:1, b:9}.
            if (!overrides.ContainsKey(key))
            {
                merged[key] = value;
            }
        }
        foreach (var (key, value) in overrides)
        {
            merged[key] = value;
        }
        attribute = merged;
    }

    public string Name => inner.Name;

    public IReadOnlyDictionary<string, DatenWert> Attribute => attribute;

    public DatenWert Inhalt => inner.Inhalt;

    public IDatenKnoten Eltern => inner.Eltern;

    public IReadOnlyList<IDatenKnoten> Kinder => inner.Kinder;
}
