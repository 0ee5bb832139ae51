/*
 * Defines immutable records for a drawing: a picture holds its width, height, an ordered list of
 * operations and text notes, and each operation is one record tagged by a kind whose fields cover
 * every kind, with fields a given kind does not use left at their defaults.
 */
#pragma warning disable
using System.Collections.Generic;
using AlnoTo.Layout;
using AlnoTo.Layout.Office;
using AlnoTo.Pdf;
using AlnoTo.Layout.Pdf;
using AlnoTo.Barcode;
using AlnoTo.Layout.Barcode;
using AlnoTo.Fonts;
using AlnoTo.Text;
using AlnoTo.Imaging;
using AlnoTo.Layout.Kdoc;
using AlnoTo.Grafik;
using AlnoTo.Pdf.Rendering;
using AlnoTo.Layout.Svg;
using AlnoTo.Html;
using AlnoTo.Text.Satz;
using AlnoTo.Licensing;
using AlnoTo.Rechnung;
using AlnoTo.Layout.Formel;
using AlnoTo.Layout.Vorlagen;
using AlnoTo.Imaging.Farbe;
using AlnoTo.Rechtschreibung;
using AlnoTo.Layout.Web;
using AlnoTo.Office;
using AlnoTo.Krypto;
using AlnoTo.Markdown;
using AlnoTo.Kompression;
namespace Wellavik.PDFTools.Latex;

/// <summary>
/// Record equality compares the Fill, Stroke and Dash arrays by reference, so two operations with
/// equal array contents but separate arrays are not equal.
/// </summary>
internal sealed record TikzOperation(
    TikzOperationKind Kind,
    IReadOnlyList<TikzPoint> Points,
    double[] Fill,
    double[] Stroke,
    double LineWidth = 1,
    bool Closed = false,
    double Opacity = 1,
    IReadOnlyList<double>? Dash = null,
    bool ArrowStart = false,
    bool ArrowEnd = false,
    string? Text = null,
    double RadiusX = 0,
    double RadiusY = 0,
    double StartAngleDeg = 0,
    double EndAngleDeg = 0,
    TikzTextAnchor Anchor = TikzTextAnchor.Center,
    TikzArrowTip TipStart = TikzArrowTip.Simple,
    TikzArrowTip TipEnd = TikzArrowTip.Simple);
/// <summary>
/// The shown code places no check that Width, Height or the lists are non-null or non-negative.
/// </summary>
internal sealed record TikzPicture(double Width, double Height, IReadOnlyList<TikzOperation> Operations, IReadOnlyList<string> Notes);
