using System;
using System.Collections.Generic;
using System.Linq;
using AlnoTo.Pdf.Rendering;

namespace AlnoTo.Pdf.Rendering;

/// <summary>
/// Rendert eine einzelne Druckfarbenplatte (eine CMYK-Separation) einer PDF-Seite als Graustufenbild.
/// <para>
/// Pfad- und Textfarben werden in den Farbanteil der gewählten Druckfarbe umgerechnet und invertiert dargestellt:
/// kein Farbauftrag ist weiß, voller Farbauftrag schwarz. RGB-Farben werden über den Schwarzanteil
/// (k = 1 - max(r, g, b)) in CMYK zerlegt, Grau liegt nur auf der Schwarzplatte. Clip-Operationen bleiben erhalten,
/// alle übrigen Operationen entfallen.
/// </para>
/// </summary>
public static partial class SeparationRenderer
{
    /// <summary>Rendert die <c>pageIndex</c>-te Druckfarbenseite als PNG.</summary>
    public static byte[] RenderSeparation(ReadOnlyMemory<byte> pdf, int pageIndex, InkChannel ink, double dpi = 150d)
    {
        return RenderSeparationToCanvas(pdf, pageIndex, ink, dpi).ToPng();
    }

    /// <summary>Rendert die <c>pageIndex</c>-te Druckfarbenseite als <c>RasterCanvas</c>.
    /// Ist das PDF nicht lesbar oder scheitert das Rendern, entsteht ein 1×1-Bild.</summary>
    public static AlnoTo.Pdf.Rendering.RasterCanvas RenderSeparationToCanvas(System.ReadOnlyMemory<byte> pdf, int pageIndex, InkChannel ink, double dpi = 150d)
    {
        System.ArgumentOutOfRangeException.ThrowIfNegative<int>(pageIndex, "Der Seitenindex daf nicht negativ sein.");
        // Non-finite, zero or negative dpi falls back to 2.0833… (150/72, the default dpi). For
        // example, 300 dpi gives a scale of 4.1667.
        double scale = ((double.IsFinite(dpi) && dpi > 0d) ? (dpi / 72d) : 2.0833333333333335);
        AlnoTo.Pdf.Structure.PdfDocument document = LoadDocument(pdf);
        // A document that cannot be loaded gives a blank 1×1 canvas instead of throwing.
        if (document == null)
        {
            return new AlnoTo.Pdf.Rendering.RasterCanvas(1, 1, withAlpha: false);
        }
        try
        {
            // Colours are mapped to the plate before rasterizing, so the rasterizer only sees
            // DeviceGray fills and strokes.
            AlnoTo.Pdf.Rendering.DisplayList display = ToSeparation(AlnoTo.Pdf.Rendering.DisplayListBuilder.Build(document, pageIndex), ink);
            return AlnoTo.Pdf.Rendering.PathRasterizer.Render(display, document, scale, withAlpha: false);
        }
        catch (System.Exception ex) when (!(ex is System.OutOfMemoryException) && !(ex is System.StackOverflowException))
        {
            return new AlnoTo.Pdf.Rendering.RasterCanvas(1, 1, withAlpha: false);
        }
    }

    /// <summary>Setzt in allen Pfad- und Textoperationen die Farben auf das Plattengrau; Clip-Operationen bleiben,
    /// alle anderen Operationen entfallen.</summary>
    private static AlnoTo.Pdf.Rendering.DisplayList ToSeparation(AlnoTo.Pdf.Rendering.DisplayList display, InkChannel ink)
    {
        System.Collections.Generic.List<AlnoTo.Pdf.Rendering.DisplayOp> list = new System.Collections.Generic.List<AlnoTo.Pdf.Rendering.DisplayOp>(display.Operations.Count);
        foreach (AlnoTo.Pdf.Rendering.DisplayOp operation in display.Operations)
        {
            // Operations of any other type are dropped. Clips are kept so that the remaining paths
            // and text stay clipped as on the page.
            switch (operation)
            {
                case AlnoTo.Pdf.Rendering.PathDisplayOp pathDisplayOp:
                    list.Add(pathDisplayOp with
                    {
                        State = ToSeparationState(pathDisplayOp.State, ink)
                    });
                    break;
                case AlnoTo.Pdf.Rendering.TextDisplayOp textDisplayOp:
                    list.Add(textDisplayOp with
                    {
                        State = ToSeparationState(textDisplayOp.State, ink)
                    });
                    break;
                case AlnoTo.Pdf.Rendering.ClipDisplayOp:
                    list.Add(operation);
                    break;
            }
        }
        return display with
        {
            Operations = list
        };
    }

    /// <summary>Ersetzt Füll- und Strichfarbe durch das Grau, das dem Farbanteil der Druckfarbe entspricht.</summary>
    private static AlnoTo.Pdf.Rendering.DisplayGraphicsState ToSeparationState(AlnoTo.Pdf.Rendering.DisplayGraphicsState state, InkChannel ink)
    {
        // Coverage is inverted: coverage 1 gives gray 0 (black). For example, CMYK (0.2, 0.5, 0,
        // 0) on the magenta plate gives gray 0.5.
        return state with
        {
            FillColor = Gray(1d - InkCoverage(state.FillColor, ink)),
            StrokeColor = Gray(1d - InkCoverage(state.StrokeColor, ink))
        };
    }

    /// <summary>Erstellt eine DeviceGray-Farbe aus einem Grauwert.</summary>
    private static AlnoTo.Pdf.Rendering.DisplayColor Gray(double gray)
    {
        return new AlnoTo.Pdf.Rendering.DisplayColor(AlnoTo.Pdf.Rendering.DisplayColorSpaceKind.DeviceGray, new double[1] { System.Math.Clamp(gray, 0d, 1d) }, null);
    }

    /// <summary>Liefert den Farbanteil der Druckfarbe (C/M/Y/K) einer Farbe aus CMYK, RGB oder Grau;
    /// andere Farbräume ergeben 0.</summary>
    private static double InkCoverage(AlnoTo.Pdf.Rendering.DisplayColor color, InkChannel ink)
    {
        System.Collections.Generic.IReadOnlyList<double> components = color.Components;
        switch (color.Kind)
        {
            case AlnoTo.Pdf.Rendering.DisplayColorSpaceKind.DeviceCmyk:
                // A CMYK colour with fewer than four components counts as coverage 0 and renders
                // white.
                if (components.Count >= 4)
                {
                    return Clamp01(components[ChannelIndex(ink)]);
                }
                break;
            case AlnoTo.Pdf.Rendering.DisplayColorSpaceKind.DeviceRgb:
                if (components.Count >= 3)
                {
                    (double num, double num2, double num3, double item) = RgbToCmyk(Clamp01(components[0]), Clamp01(components[1]), Clamp01(components[2]));
                    double result = ink switch
                    {
                        InkChannel.Cyan => num,
                        InkChannel.Magenta => num2,
                        InkChannel.Yellow => num3,
                        _ => item,
                    };
                    return result;
                }
                break;
            case AlnoTo.Pdf.Rendering.DisplayColorSpaceKind.DeviceGray:
                if (components.Count >= 1)
                {
                    // Gray carries ink only on the black plate. For example, gray 0.3 gives
                    // coverage 0.7 there and 0 on C, M and Y.
                    return (ink == InkChannel.Black) ? Clamp01(1d - components[0]) : 0d;
                }
                break;
        }
        return 0d;
    }

    /// <summary>Liefert den Index der Druckfarbe in den CMYK-Komponenten.</summary>
    private static int ChannelIndex(InkChannel ink)
    {
        return ink switch
        {
            InkChannel.Cyan => 0,
            InkChannel.Magenta => 1,
            InkChannel.Yellow => 2,
            _ => 3,
        };
    }

    /// <summary>Rechnet einen RGB-Farbtupel in die vier Druckfarben (C, M, Y, K) um.</summary>
    private static (double C, double M, double Y, double K) RgbToCmyk(double r, double g, double b)
    {
        double num = 1d - System.Math.Max(r, System.Math.Max(g, b));
        // Pure black (max(r, g, b) = 0) returns early, because the division below would be by 1 -
        // k = 0.
        if (num >= 1d)
        {
            return (C: 0d, M: 0d, Y: 0d, K: 1d);
        }
        double num2 = 1d - num;
        // For example, RGB (0.6, 0.3, 0.3) gives k 0.4 and divisor 0.6, so C 0, M 0.5, Y 0.5.
        return ((1d - r - num) / num2, (1d - g - num) / num2, (1d - b - num) / num2, num);
    }

    /// <summary>Begrenzt auf 0 bis 1; nicht endliche Werte ergeben 0.</summary>
    private static double Clamp01(double value)
    {
        // NaN and infinities map to 0, because Math.Clamp would pass NaN through.
        return double.IsFinite(value) ? System.Math.Clamp(value, 0d, 1d) : 0d;
    }
}
