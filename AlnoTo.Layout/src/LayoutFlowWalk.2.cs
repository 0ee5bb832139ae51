using System;
using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>
/// Zentrale, rein lesende Entfaltung des Inhalts eines <see cref="LayoutDocument"/>.
/// Einheitliche Basis für die Schreiber: Objekt-Gruppen und <see cref="BoxFrame"/>
/// werden aufgelöst, Fluss-Behälter (<see cref="FlowRegion"/>,
/// <see cref="MultiColumnRegion"/>) und Seiten-Objekte ausgelesen.
/// </summary>
public static class LayoutFlowWalk
{
    /// <summary>
    /// Maximale Verschachtelungs-Tiefe beim Entfalten von Gruppen/Rahmen —
    /// tiefer liegende Ebenen werden ausgelassen.
    /// </summary>
    public const int MaxDepth = 16;

    /// <summary>
    /// Sammelt alle zum Inhaltsstrom gehörenden Layout-Objekte in Dokumentreihenfolge:
    /// zuerst der Inhalt der Fluss-Behälter, danach pro Seite deren seiteneigene Objekte.
    /// Ein Mehrspalten-Bereich wird über <see cref="MultiColumnRegion.Objects"/> aufgelöst;
    /// ein nicht erkannter Behälter-Typ wird übersprungen statt eine Ausnahme auszulösen.
    /// </summary>
    public static IReadOnlyList<LayoutObject> Content(LayoutDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var result = new List<LayoutObject>();
        foreach (object container in document.FlowContainersInOrder)
        {
            // An unknown container type yields no objects rather than an exception.
            IReadOnlyList<LayoutObject> objects = container switch
            {
                FlowRegion flow => flow.Objects,
                MultiColumnRegion multi => multi.Objects,
                _ => Array.Empty<LayoutObject>(),
            };
            Collect(objects, result, 0);
        }
        // Page objects come after all flow content, page by page, so the two are never
        // interleaved.
        foreach (LayoutPage page in document.Pages)
        {
            Collect(page.Objects, result, 0);
        }
        return result;
    }

    /// <summary>
    /// Die wirksamen Textlauf-Abschnitte eines Blocks: die eigenen
    /// <see cref="TextFrame.Runs"/>, falls vorhanden; sonst ein einziger Abschnitt
    /// aus dem ganzen Block-Text im <see cref="TextFrame.Style"/>, bei leerem Text
    /// keiner. Reiner Zugriffs-Helfer, mutiert nichts.
    /// </summary>
    public static IReadOnlyList<StyledRun> Runs(TextFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // Own runs win even when Text is also set, and Text is then ignored.
        if (frame.Runs.Count > 0)
        {
            return frame.Runs;
        }
        if (frame.Text.Length <= 0)
        {
            return Array.Empty<StyledRun>();
        }
        // The fallback run carries the block style itself.
        return [new StyledRun(frame.Text, frame.Style)];
    }

    /// <summary>
    /// Effektiver <see cref="TextStyle"/> eines Abschnitts: der eigene Stil
    /// des <see cref="StyledRun"/>; wenn er fehlt, der Block-Stil.
    /// </summary>
    public static TextStyle StyleOf(StyledRun run, TextFrame frame)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(frame);
        return run.Style ?? frame.Style;
    }

    /// <summary>
    /// Unsichtbarer Abstandhalter (<see cref="ShapeFrame"/> ohne Deckkraft),
    /// <b>nicht zu rendern</b>.
    /// </summary>
    public static bool IstAbstandhalter(LayoutObject obj)
    {
        // Only shape frames count. A text frame or other object with zero opacity is not treated
        // as a spacer.
        return obj is ShapeFrame && obj.Opacity <= 0.0;
    }

    /// <summary>
    /// Es zählt ausnahmslos ein nicht leerer <see cref="LayoutObject.OutlineTitle"/>.
    /// </summary>
    public static bool IsHeading(LayoutObject obj)
    {
        // A null object yields false, and a title of only spaces still counts as a heading.
        return obj?.OutlineTitle is { Length: > 0 };
    }

    /// <summary>
    /// Überschriften-Ebene, auf <c>1&#8230;9</c> gekappt.
    /// </summary>
    public static int HeadingLevel(LayoutObject obj)
    {
        ArgumentNullException.ThrowIfNull(obj);
        // Example: level 0 becomes 1, and level 12 becomes 9.
        return Math.Clamp(obj.OutlineLevel, 1, 9);
    }

    private static void Collect(IReadOnlyList<LayoutObject> objects, List<LayoutObject> result, int depth)
    {
        // Lists at depth 0 through 16 are walked. A group or box lying deeper is dropped with all
        // its items, without an error.
        if (depth > MaxDepth)
        {
            return;
        }
        foreach (LayoutObject obj in objects)
        {
            // Only leaves reach the result. The box or group itself is never added, and its items
            // take its place in their own order.
            if (obj is BoxFrame container)
            {
                Collect(container.Items, result, depth + 1);
            }
            else if (obj is ObjectGroup group)
            {
                Collect(group.Items, result, depth + 1);
            }
            else
            {
                result.Add(obj);
            }
        }
    }
}

/// <summary>
/// Hilfslinie einer Seite.
/// </summary>
public sealed record LayoutGuide
{
    private readonly GuideOrientation _orientation;
    private readonly double _position;

    public LayoutGuide(
        GuideOrientation orientation,
        double position,
        string? name = null,
        bool isLiquid = false)
    {
        Orientation = orientation;
        Position = position;
        Name = name;
        IsLiquid = isLiquid;
    }

    /// <summary>Horizontal (y-Lage) oder vertikal (x-Lage).</summary>
    public GuideOrientation Orientation
    {
        get => _orientation;
        init
        {
            // Rejects values cast from integers that name no member. The constructor assigns
            // through this setter, so it is checked too.
            if (!Enum.IsDefined(value))
            {
                throw new ArgumentOutOfRangeException(nameof(Orientation), value, "Unbekannte Ausrichtung einer Hilfslinie.");
            }
            _orientation = value;
        }
    }

    /// <summary>Lage entlang der Seitenachse (y oder x; seitenlokal).</summary>
    public double Position
    {
        get => _position;
        init
        {
            // NaN and both infinities are rejected.
            if (!double.IsFinite(value))
            {
                throw new ArgumentOutOfRangeException(nameof(Position), value, "Die Lage einer Hilfslinie muss eine endliche Zahl sein.");
            }
            _position = value;
        }
    }

    /// <summary>Optionale Kennung, sonst <c>null</c>.</summary>
    public string? Name { get; init; }

    /// <summary><c>true</c>, wenn die Hilfslinie liquide bleibt.</summary>
    public bool IsLiquid { get; init; }
}
