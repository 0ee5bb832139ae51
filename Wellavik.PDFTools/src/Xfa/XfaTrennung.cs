namespace Wellavik.PDFTools.Xfa;

using System.Xml;


/// <summary>
/// Aus never sets Sprache, so it stays null until assigned from the template.
/// </summary>
internal sealed record XfaTrennung(int Wortlaenge = 7, int Rest = 3, int Mitnahme = 3,
    bool OhneVersalien = false, bool OhneGrossAnfang = false)
{
    /// <summary>Die Worttrennung aus einem <c>hyphenation</c>-Element,
    /// null wenn der Absatz nicht trennen soll. Fehlende Mindestlängen
    /// nehmen die Standardwerte an; die Sprache — für die Trennfugen — gibt
    /// der Absatzstil selbst nicht, sie kommt aus der Vorlage.</summary>
    internal static XfaTrennung? Aus(XmlElement h)
    {
        // Only hyphenate="1" turns hyphenation on; a missing or other value returns null.
        if (h.GetAttribute("hyphenate") != "1")
        {
            return null;
        }
        // Missing or non-integer counts fall back to 7, 3 and 3.
        int z(string a, int v) => int.TryParse(h.GetAttribute(a), out var n)
            ? n : v;
        return new XfaTrennung(z("wordCharacterCount", 7),
            z("remainCharacterCount", 3),
            z("pushCharacterCount", 3),
            h.GetAttribute("excludeAllCaps") == "1",
            h.GetAttribute("excludeInitialCap") == "1");
    }

    /// <summary>Die Sprache des Absatzes — gesetzt aus der Vorlage, die
    /// Absatzstile sagen sie nicht.</summary>
    internal string? Sprache { get; init; }
}
