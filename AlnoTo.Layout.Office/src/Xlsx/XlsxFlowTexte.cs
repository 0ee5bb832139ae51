namespace AlnoTo.Layout.Office.Xlsx;

// The texts XlsxFlow writes into the flow; the values are those XlsxFlow.2.cs has in place.
internal static class XlsxFlowTexte
{
    public const string BlattOhneName = "Tabelle";
    public const string LeeresBlatt = "(leeres Blatt)";
    public const string Gesamt = "Werte";
    public const string PivotTitel = "Pivot: ";
    public const string Trenner = " · ";
    public const string Mittelwert = "average";
    public const string Anzahl = "count";
    public const string Zahlformat = "0.##";
}
