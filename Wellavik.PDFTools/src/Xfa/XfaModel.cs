namespace Wellavik.PDFTools.Xfa;

/// <summary>Fuehrt ein XFA-Skript gegen einen Knoten aus.</summary>
internal interface IXfaSkriptMotor
{
    /// <summary>
    /// Runs the script source against the given node and returns a string.
    /// </summary>
    string Ausfuehren(string quelle, XfaSkriptKnoten dies);
}

/// <summary>Die Art eines XFA-Knotens.</summary>
internal enum XfaArt
{
    Unterformular,
    Bereich,
    Gruppe,
    Feld,
    Zeichnung,
}
