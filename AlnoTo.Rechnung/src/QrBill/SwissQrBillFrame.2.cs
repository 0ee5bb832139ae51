using AlnoTo.Barcode;
using AlnoTo.Layout;

namespace AlnoTo.Rechnung.QrBill;

/// <summary>
/// Die QR-Rechnung als Layoutobjekt fester Groesse fuer seitenvolles Druckmaterial.
///
/// Anhang E der Implementation Guidelines legt die Masse absolut fest — der ganze
/// Zahlteil ist <b>210 × 105 mm</b>, am unteren Seitenrand angeordnet, links ein
/// Empfangsschein von 62 mm, rechts der Zahlteil von 148 mm, ohne Trennung
/// dazwischen. Diese Klasse waehlt die Masse nicht, sondern uebernimmt sie von
/// <see cref="SwissQrBillPaymentPart"/> unveraendert und zeichnet sie genau so.
/// </summary>
public sealed class SwissQrBillFrame : LayoutObject
{
    private readonly SwissQrBill _bill;
    private readonly SwissQrBillLayoutOptions? _options;

    /// <summary>Legt den Zahlteil aus den Daten an; die Optionen werden kopiert.</summary>
    public SwissQrBillFrame(SwissQrBill bill, SwissQrBillLayoutOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(bill);
        _bill = bill;
        // The options are copied so that later changes to the caller's object do not affect this
        // frame; null stays null and means the defaults.
        _options = options?.Clone();

        // The payment part is composed once here; Draw reuses this result.
        PaymentPart = SwissQrBillPaymentPart.Compose(bill, _options);

        // 210 mm ≈ 595.28 pt and 105 mm ≈ 297.64 pt.
        NaturalSize = new Size(
            SwissQrBillMetrics.ToPoints(SwissQrBillMetrics.TotalWidth),
            SwissQrBillMetrics.ToPoints(SwissQrBillMetrics.TotalHeight));
        FrameSize = NaturalSize;
    }

    /// <summary>Der zerlegte Zahlteil, den dieses Objekt zeichnet.</summary>
    public SwissQrBillPaymentPart PaymentPart { get; }

    /// <summary>Die eingebundenen Daten.</summary>
    public SwissQrBill Bill => _bill;

    /// <summary>Die kopierten Optionen, oder <c>null</c> fuer die Voreinstellung.</summary>
    public SwissQrBillLayoutOptions? LayoutOptions => _options;

    /// <summary>Das vorgeschriebene Mass — 210 × 105 mm, in Punkt (Anhang E).</summary>
    public Size NaturalSize { get; }

    /// <summary>
    /// Setzt den Zahlteil an den unteren linken Rand der Flaeche.
    /// </summary>
    public SwissQrBillFrame PlaceAtPageBottom()
    {
        // The origin is the lower left corner, so 0, 0 puts the slip on the bottom edge of the
        // page.
        X = 0;
        Y = 0;
        return this;
    }

    /// <inheritdoc />
    public override LayoutObject Clone()
    {
        // The copy is composed again from the same bill and options.
        var copy = new SwissQrBillFrame(_bill, _options);
        CopyBaseTo(copy);
        return copy;
    }

    /// <inheritdoc />
    public override LayoutResult Layout(Size available)
    {
        // A tolerance of 0.001 pt absorbs rounding from the millimetre conversion, for example on
        // an area exactly 595.28 pt wide.
        if (NaturalSize.Width <= available.Width + 1e-3
            && NaturalSize.Height <= available.Height + 1e-3)
        {
            return new LayoutResult(NaturalSize, NaturalSize, null);
        }

        // Passt die Flaeche nicht, wird nichts gesetzt; der ganze Zahlteil geht
        // unverkleinert als Rest weiter.
        return new LayoutResult(new Size(0, 0), NaturalSize, new SwissQrBillFrame(_bill, _options));
    }

    /// <inheritdoc />
    public override void Draw(IZeichenflaeche canvas, double originX, double originY)
    {
        ArgumentNullException.ThrowIfNull(canvas);

        var left = originX + X;
        var bottom = originY + Y;
        // A non-finite origin means nothing is drawn, and no error is raised.
        if (!double.IsFinite(left) || !double.IsFinite(bottom))
        {
            return;
        }

        SwissQrBillZeichner.Zeichne(canvas, PaymentPart, left, bottom);
    }
}
