using System.Globalization;


namespace AlnoTo.Layout.Office.Xlsx;


/// <summary>
/// Ein Wert einer PivotTable-Quelldatenzelle; AlsText ist der Zellinhalt, Zahl wird nur bei
/// numerisch gekennzeichneten Zellen mit parsebarem Wert gesetzt.
/// </summary>
public sealed record XlsxPivotWert(string AlsText, double? Zahl)
{
    public static XlsxPivotWert Text(string text)
    {
        return new XlsxPivotWert(text, default(double?));
    }


    public static XlsxPivotWert Aus(XlsxWriteCell zelle)
    {
        double result;
        // A number is set only for cells typed Number whose value parses in the invariant culture;
        // AlsText always holds the raw cell value.
        return (zelle.Type != XlsxCellType.Number || !double.TryParse(zelle.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out result)) ? new XlsxPivotWert(zelle.Value, default(double?)) : new XlsxPivotWert(zelle.Value, result);
    }
}
