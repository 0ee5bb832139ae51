/*
 * Holds the settings of a page transition and turns them into a PDF /Trans dictionary. The
 * properties are init-only, so they are fixed once the object is built, but BuildDictionary checks
 * them only when it is called: an invalid value is accepted at construction and fails later.
 */
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Layout.Pdf;

/// <summary>Seitenübergang (PDF-Übergangswörterbuch <c>/Trans</c>) einer Seite.</summary>
public sealed class PageTransition
{
    // ------------------------------------------------------------
    // Eigenschaften des Seitenübergangs
    // ------------------------------------------------------------
    /// <summary>Art des Überblendeffekts.</summary>
    public PageTransitionStyle Style
    {
        get;
        init;
    }

    /// <summary>Dauer des Überblendeffekts in Sekunden.</summary>
    public double
        Duration
    {
        // Defaults to 1 second when not set; BuildDictionary also accepts 0.
        get;
        init;
    } = 1;

    /// <summary>Dimension (horizontal oder vertikal) des Effekts.</summary>
    public
        PageTransitionDimension? Dimension
    {
        get;
        init;
    }

    /// <summary>Bewegungsrichtung des Effekts.</summary>
    public PageTransitionMotion? Motion
    {
        get;
        init;
    }

    /// <summary>Richtung des Effekts in Grad. Zulässig: 0, 90, 180, 270 und 315; ohne Wert entfällt der Eintrag.</summary>
    public int? Direction
    {
        get;
        init;
    }

    /// <summary>Erstellt das Übergangswörterbuch <c>/Trans</c>.</summary>
    public PdfDictionary BuildDictionary()
    {
        // NaN, both infinities and any negative value are rejected, while 0 passes.
        if (!double.IsFinite(Duration) || Duration < 0)
        {
            throw new ArgumentException(
                "Die Dauer des Seitenübergangs muss endlich und nichtnegativ sein.", nameof(Duration));
        }

        // Null passes, so an unset direction only leaves out Di; any other number, such as 45,
        // throws.
        if (Direction is not (null or 0 or 90 or 180 or 270 or 315))
        {
            throw new ArgumentException(
                "Der Seitenübergang lässt die Richtung nur in Grad 0, 90, 180, 270 oder 315 zu.",
                nameof(Direction));
        }

        // Split and Replace get explicit names, with Replace written as R. Every other style is
        // written as its enum member name, so renaming a member changes the output.
        var dictionary = new PdfDictionary
        {
            ["Type"] = new PdfName("Trans"),
            ["S"] = new PdfName(Style switch
            {
                PageTransitionStyle.Split => "Split",
                PageTransitionStyle.Replace => "R",
                _ => Style.ToString(),
            }),
            ["D"] = new PdfReal(Duration),
        };
        if (Dimension is { } dimension)
        {
            // Any value other than Horizontal is written as V.
            dictionary["Dm"] = new PdfName(dimension == PageTransitionDimension.Horizontal ? "H" : "V");
        }

        if (Motion is { } motion)
        {
            // Any value other than Inward is written as O.
            dictionary["M"] = new PdfName(motion == PageTransitionMotion.Inward ? "I" : "O");
        }

        if (Direction is { } direction)
        {
            dictionary["Di"] = new PdfInteger(direction);
        }

        return dictionary;
    }
}
