namespace AlnoTo.Layout.Pdf;

public sealed partial class CheckBoxOptions
{
    /// <summary>Export-Wert, wenn keiner gesetzt ist; der Builder faellt fuer einen leeren Wert auf denselben zurueck.</summary>
    private const string DefaultOnValue = "Yes";
}
