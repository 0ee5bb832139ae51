namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>Das Ausgabemedium, auf das die Schärfung abgestimmt wird; der Wert ist der Index der Faktortabelle in PhotoExport.</summary>
public enum OutputMedium
{
    Screen,
    MattePaper,
    GlossyPaper,
}
