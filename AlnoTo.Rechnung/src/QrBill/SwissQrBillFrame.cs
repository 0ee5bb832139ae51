using System;
using AlnoTo.Barcode;
using AlnoTo.Layout;

namespace AlnoTo.Rechnung.QrBill;

/// <summary>A document-level payment-part frame that can be placed on a page.</summary>
/// <remarks>
/// When the available area is narrower or shorter than the frame, <see cref="Layout(Size)"/> returns an empty
/// result with a fresh copy of the frame as remainder, so the frame moves on to the next page.
/// </remarks>
public sealed class SwissQrBillFrame : LayoutObject
{
    private readonly SwissQrBill bill;
    private readonly SwissQrBillLayoutOptions? options;
    private readonly SwissQrBillPaymentPart paymentPart;
    private readonly Size naturalSize;

    /// <param name="bill">The Swiss-QR bill to print.</param>
    /// <param name="options">Optional language and separator options.</param>
    public SwissQrBillFrame(SwissQrBill bill, SwissQrBillLayoutOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(bill);
        this.bill = bill;
        // The options are copied so that later caller changes cannot alter the composed content;
        // Compose copies them again.
        this.options = options?.Clone();
        // Composition, including QR encoding, happens once here, so any exception it raises
        // surfaces from the constructor.
        paymentPart = SwissQrBillPaymentPart.Compose(bill, this.options);
        naturalSize = new Size(
            SwissQrBillMetrics.ToPoints(SwissQrBillMetrics.TotalWidth),
            SwissQrBillMetrics.ToPoints(SwissQrBillMetrics.TotalHeight));
        FrameSize = NaturalSize;
    }

    /// <summary>Gets the composed payment part (text lines, blank fields and QR-code matrix).</summary>
    public SwissQrBillPaymentPart PaymentPart => paymentPart;

    /// <summary>Gets the bill this frame prints.</summary>
    public SwissQrBill Bill => bill;

    /// <summary>Gets the layout options, or <see langword="null"/> for the default German layout.</summary>
    public SwissQrBillLayoutOptions? LayoutOptions => options;

    /// <summary>Gets the natural 210mm × 105mm frame size.</summary>
    public Size NaturalSize => naturalSize;

    /// <summary>Places the frame at the page's bottom-left corner (X = Y = 0), which is how a Payment Part is printed.</summary>
    /// <returns>This frame for fluent composition.</returns>
    public SwissQrBillFrame PlaceAtPageBottom()
    {
        X = 0d;
        Y = 0d;
        return this;
    }

    /// <inheritdoc/>
    public override LayoutObject Clone()
    {
        // Rebuilding through the constructor recomposes the payment part; the base layout state is
        // copied over afterwards.
        SwissQrBillFrame copy = new(bill, options);
        CopyBaseTo(copy);
        return copy;
    }

    /// <inheritdoc/>
    public override LayoutResult Layout(Size available)
    {
        // The 0.001 tolerance absorbs floating-point error from the millimetre-to-point
        // conversion. An area of exactly 595.28 × 297.64 points therefore still fits.
        if (NaturalSize.Width <= available.Width + 0.001
            && NaturalSize.Height <= available.Height + 0.001)
        {
            return new LayoutResult(NaturalSize, NaturalSize, null);
        }

        SwissQrBillFrame? remainder = new(bill, options);
        // The frame is never split: a zero used size with the full frame as remainder defers it
        // whole. The remainder is built fresh, so position and other base state set on this
        // instance are not carried over, unlike in Clone.
        return new LayoutResult(new Size(0, 0), NaturalSize, remainder);
    }

    /// <inheritdoc/>
    public override void Draw(IZeichenflaeche canvas, double originX, double originY)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        double ox = originX + X;
        double oy = originY + Y;
        // A non-finite origin draws nothing rather than passing invalid coordinates on to the
        // canvas.
        if (!double.IsFinite(ox) || !double.IsFinite(oy))
        {
            return;
        }

        SwissQrBillZeichner.Zeichne(canvas, PaymentPart, ox, oy);
    }
}
