using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Threading;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Layout;

namespace AlnoTo.Layout.Kdoc;

/// <summary>Ein mitgefuehrter Knoten des Prueflaufs: der Bericht, der Pruefteil, der
/// Dokumentpfad und die Tiefe.</summary>
public sealed record KdocAusLayout(KdocValidationReport Report, string Part, string Path, int Depth);

/// <summary>Ein Knoten im Pruefmodell mit Ressourcen-Aufloesung, Bericht, Teil, Eintragsname
/// und Layout.</summary>
public sealed record KdocZuLayout(Func<string, ReadOnlyMemory<byte>?>? Resources,
    KdocValidationReport Report, string Part, string ItemName, LayoutDocument? Layout)
{
    /// <summary>Die Ortsangabe zum <see cref="ItemName"/>.</summary>
    public string? Where => KdocConverter.Where(ItemName);

    /// <summary>Laedt eine Ressource ueber die <see cref="Resources"/>-Aufloesung.</summary>
    public ReadOnlyMemory<byte>? LadeRessource(string source, string art)
    {
        return KdocConverter.LoadResource(source, art, Resources, Report, Part, ItemName);
    }
}

/// <summary>Ein Pruefkopf: der Bericht, der Teil, dem der Befund zugeschrieben wird, der
/// Dokumentpfad und der Objektkontext.</summary>
public sealed record KdocPruefKontext(KdocValidationReport Report, string Part, string Path,
    KdocValidator.ObjectContext? Context);

/// <summary>Das Register der gemeldeten Objektarten der Pruefung.</summary>
public static class KdocObjektarten
{
    private static readonly Lock Sperre = new Lock();
    private static KdocObjektart[] Arten = Array.Empty<KdocObjektart>();
    private static Dictionary<string, KdocObjektart> NachName =
        new Dictionary<string, KdocObjektart>(StringComparer.Ordinal);

    public static void Melde(KdocObjektart art)
    {
        ArgumentNullException.ThrowIfNull(art, nameof(art));
        using var scope = Sperre.EnterScope();
        if (NachName.TryGetValue(art.Name, out var vorhanden))
        {
            // Registering the same instance again does nothing; a different instance under an
            // existing name throws.
            if (ReferenceEquals(vorhanden, art))
                return;
            throw new InvalidOperationException("Objektart '" + art.Name + "' ist bereits gemeldet.");
        }
        // Dictionary and array are replaced, never changed in place, because ZuName, Namen and
        // ZuLayout read them without taking the lock.
        NachName = new Dictionary<string, KdocObjektart>(NachName, StringComparer.Ordinal)
        {
            [art.Name] = art
        };
        Arten = [.. Arten, art];
    }

    /// <summary>
    /// The array is read once when Namen is evaluated, so kinds registered later are not in that
    /// sequence.
    /// </summary>
    public static IEnumerable<string> Namen => Arten.Select(art => art.Name);

    public static KdocObjektart? ZuName(string? name)
    {
        // A null name yields null rather than throwing; matching is ordinal, so case must agree.
        if (name == null || !NachName.TryGetValue(name, out var art))
            return null;
        return art;
    }

    public static KdocObjektart? ZuObjekt(KdocObject obj)
    {
        // Only extension objects are looked up by name; every other kind yields null.
        if (obj.Kind != KdocObjectKind.Erweiterung)
            return null;
        return ZuName(obj.ArtName);
    }

    public static KdocObjektart? ZuLayout(LayoutObject quelle)
    {
        // The first kind in registration order that recognizes the object wins.
        foreach (var art in Arten)
        {
            if (art.Erkennt(quelle))
                return art;
        }
        return null;
    }
}
