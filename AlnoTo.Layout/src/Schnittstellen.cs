namespace AlnoTo.Layout;

/// <summary>Ausgabeziel eines Dokuments mit Seiten, Struktur und Lesezeichen.</summary>
public interface IDokumentAusgabe : ISprungziele
{
    /// <summary>Standardanschnitt neuer Seiten.</summary>
    PageBleed StandardAnschnitt { get; }

    /// <summary>Standardmontagerand neuer Seiten.</summary>
    PageBleed StandardMontage { get; }

    /// <summary>Wurzel des Strukturbaums.</summary>
    StructureElement Strukturwurzel { get; }

    /// <summary>Beginnt eine neue Seite.</summary>
    IZeichenflaeche NeueSeite(PageSize groesse, PageBleed anschnitt, PageBleed montage, int drehung, bool druckbogen);

    /// <summary>Legt die Reihenfolge der Seiten fest.</summary>
    void Seitenfolge(int[] folge);

    /// <summary>Registriert einen Rückruf, der nach jeder Seite aufgerufen wird.</summary>
    void NachJederSeite(Action<IZeichenflaeche, int, int> rueckruf, int[] folge, bool getaggt);

    /// <summary>Setzt die Lesezeichen des Dokuments.</summary>
    void Lesezeichen(OutlineItem wurzel);

    /// <summary>Schließt das Dokument ab.</summary>
    void Abschliessen();
}

/// <summary>Behälter, der Objekte im Textfluss aufnimmt.</summary>
public interface IFlowContainer
{
    /// <summary>Abstand zwischen den Objekten.</summary>
    double Spacing { get; set; }

    /// <summary>Fügt ein Objekt in den Fluss ein.</summary>
    void AddObject(LayoutObject obj);

    /// <summary>Fügt ein schwebendes Objekt mit Seitenversatz ein.</summary>
    void AddFloatingObject(LayoutObject obj, int pageOffset);
}

/// <summary>Rahmen mit einer Formel.</summary>
public interface IFormelRahmen
{
    /// <summary>Formel im LaTeX-Format.</summary>
    string FormelLatex { get; }
}

/// <summary>Objekt, das innerhalb einer Textzeile gesetzt wird.</summary>
public interface IInlineBox
{
    /// <summary>Breite in Punkten.</summary>
    double Width { get; }

    /// <summary>Höhe über der Grundlinie.</summary>
    double Ascent { get; }

    /// <summary>Tiefe unter der Grundlinie.</summary>
    double Descent { get; }

    /// <summary>Zeichnet das Objekt an der angegebenen Position.</summary>
    void Draw(IZeichenflaeche canvas, double xPoints, double baselinePoints);
}

/// <summary>Empfänger benannter Sprungziele.</summary>
public interface ISprungziele
{
    /// <summary>Registriert ein benanntes Ziel auf einer Seite.</summary>
    void BenanntesZiel(string name, int seite, double x, double oben);
}

/// <summary>Rahmen mit SVG-Inhalt.</summary>
public interface ISvgRahmen
{
    /// <summary>SVG-Daten.</summary>
    ReadOnlyMemory<byte> SvgBytes { get; }

    /// <summary>Ob das Seitenverhältnis erhalten bleibt.</summary>
    bool PreserveAspectRatio { get; set; }

    /// <summary>Herkunftspfad der SVG-Daten.</summary>
    string SourcePath { get; set; }
}

/// <summary>Nach dem Zeichnen auszuführender Schritt.</summary>
public interface IZeichenNachlauf
{
    /// <summary>Führt den Schritt aus.</summary>
    void Anwenden();
}
