namespace AlnoTo.Layout;

/// <summary>
/// Empty marker object for clearing floats: it takes no space and draws
/// nothing.
/// </summary>
public sealed class FloatClearMarker : LayoutObject
{
   public override LayoutObject Clone()
   {
      FloatClearMarker copy = new FloatClearMarker();
      CopyBaseTo(copy);
      return copy;
   }

   public override LayoutResult Layout(Size available)
   {
      // Takes zero used and needed size whatever space is offered, so it always fits.
      return new LayoutResult(new Size(0d, 0d), new Size(0d, 0d), null);
   }

   /// <summary>
   /// Intentionally empty: the marker has no visual output.
   /// </summary>
   public override void Draw(AlnoTo.Grafik.IZeichenflaeche canvas,
      double originX, double originY)
   {
   }
}
