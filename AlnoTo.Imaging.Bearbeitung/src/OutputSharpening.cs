namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>Die Stärke der Ausgabeschärfung; der Wert ist der Index der Stufentabelle in PhotoExport.</summary>
public enum OutputSharpening
{
    Off,
    Low,
    Standard,
    High,
}
