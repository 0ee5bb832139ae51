using System;
using AlnoTo.Layout;

namespace AlnoTo.Layout.Formel;

/// <summary>
/// Formelrahmen als Layout-Objekt: Layout bestimmt Groesse und Basislinie,
/// Zeichnung erfolgt ueber <see cref="FormelZeichnung.Zeichne"/>.
/// </summary>
public sealed class FormulaFrame : LayoutObject, IFormelRahmen
{
    private readonly MathFormula _formula;

    /// <summary>Erstellt und setzt die Formel sofort.</summary>
    public FormulaFrame(string latex, FormulaOptions options)
    {
        // The formula is composed once here; Clone and the overflow rest compose it again from the
        // same LaTeX and options.
        _formula = MathFormula.Compose(latex, options);
        Sizing = SizingMode.AutoSize;
    }

    public MathFormula Formula => _formula;
    public FormulaReport Report => Formula.Report;

    /// <summary>Seitliche Ausrichtung eines Rahmens, der breiter ist als seine Formel.</summary>
    public TextAlignment Alignment { get; set; }

    /// <summary>Externe Mathe-Schrift, <c>null</c> nutzt die eingebettete Schrift.</summary>
    public string? MathFontPath { get; set; }

    public override LayoutObject Clone()
    {
        var formelRahmen = new FormulaFrame(Formula.Latex, Formula.Options)
        {
            Alignment = Alignment,
            MathFontPath = MathFontPath,
            SourceKey = SourceKey
        };
        // CopyBaseTo runs after the initializer, so base-class values it copies override what the
        // constructor set.
        CopyBaseTo(formelRahmen);
        return formelRahmen;
    }

    public override LayoutResult Layout(Size available)
    {
        var natural = new Size(Formula.Metrics.Width, Formula.Metrics.TotalHeight);

        // In natural sizing a set FrameSize width replaces the formula width, but the height is
        // always the formula's total height.
        if (Sizing == SizingMode.AutoSize)
        {
            var usedWidth = FrameSize.Width > 0 ? FrameSize.Width : natural.Width;
            var usedNatural = new Size(usedWidth, natural.Height);
            return new LayoutResult(usedNatural, usedNatural);
        }

        // The epsilon lets a frame that matches the available space up to rounding still fit.
        if (FrameSize.Width <= available.Width + FitTolerance
            && FrameSize.Height <= available.Height + FitTolerance)
        {
            return new LayoutResult(FrameSize, FrameSize);
        }

        // A frame that does not fit takes no space here and hands on a copy with the same settings
        // and base state as the rest.
        var rest = new FormulaFrame(Formula.Latex, Formula.Options)
        {
            Sizing = Sizing,
            FrameSize = FrameSize,
            Alignment = Alignment,
            MathFontPath = MathFontPath,
            SourceKey = SourceKey
        };
        CopyBaseTo(rest);
        return new LayoutResult(new Size(0, 0), FrameSize, rest);
    }

    public override void Draw(IZeichenflaeche canvas, double originX, double originY)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        var left = originX + X;
        var baseline = originY + Y;
        // A non-finite origin draws and records nothing.
        if (!double.IsFinite(left) || !double.IsFinite(baseline))
        {
            return;
        }

        var width = FrameSize.Width > 0 ? FrameSize.Width : Formula.Metrics.Width;
        // A frame narrower than its formula gets no offset, so the formula starts at the frame's
        // left edge.
        var slack = Math.Max(0, width - Formula.Metrics.Width);
        double offset = Alignment switch
        {
            TextAlignment.Center => slack / 2,
            TextAlignment.Right => slack,
            _ => 0
        };

        // Drawing and the source record use the same point, so the recorded area lies over the
        // drawn formula.
        FormelZeichnung.Zeichne(canvas, Formula, left + offset, baseline + Formula.Metrics.Depth, false);

        // Nothing is recorded without a SourceKey. The height is at least 1, so a formula of zero
        // height still gets an area.
        if (SourceKey is { } key)
        {
            canvas.RecordSourceObject(
                key,
                left + offset,
                baseline + Formula.Metrics.Depth,
                Formula.Metrics.Width,
                Math.Max(Formula.Metrics.Height, 1));
        }
    }

    /// <summary>Quelltextzeile fuer den Doppelklick; <c>null</c> ohne Quelltext-Modell.</summary>
    public (int LineIndex, int SequenceIndex)? SourceKey { get; set; }

    string IFormelRahmen.FormelLatex => Formula.Latex;
}
