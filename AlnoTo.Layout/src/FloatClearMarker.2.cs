namespace AlnoTo.Layout
{
    using AlnoTo.Grafik;

    /// <summary>
    /// A transparent zero-size <see cref="LayoutObject"/> inserted in the flow stream between a
    /// floated sibling and the next non-floated sibling, so the <c>flow</c> solver (which clamps
    /// the exclusion bands) keeps that next sibling from flowing in beside the float — CSS-Float-Basic.
    /// <para>Public so a consumer (e.g. an HTML→FlexFrame translator that has recorded a
    /// float's flow-area extent) can insert it explicitly between an explicit-area float and the
    /// next block sibling; such a float has no drawn separation of its own.</para>
    /// </summary>
    public sealed class FloatClearMarker : LayoutObject
    {
        /// <inheritdoc />
        public override LayoutObject Clone()
        {
            // Only base state is copied, because the marker has no fields of its own.
            var copy = new FloatClearMarker();
            this.CopyBaseTo(copy);
            return copy;
        }

        /// <inheritdoc />
        public override LayoutResult Layout(Size available)
        {
            // Zero placed and needed size for any available box, with no third object, so the
            // marker takes no room and always fits.
            return new LayoutResult(new Size(0.0, 0.0), new Size(0.0, 0.0), null);
        }

        /// <inheritdoc />
        public override void Draw(IZeichenflaeche canvas, double originX, double originY)
        {
            // Transparent: draws nothing.
        }
    }
}
