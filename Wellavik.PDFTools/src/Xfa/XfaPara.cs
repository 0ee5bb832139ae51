/*
 * Builds a paragraph style from an XFA para element layered over a base style: every attribute the
 * element carries overrides, and every absent one is inherited from basis. Aus first fills the
 * constructor measures through a local helper, then sets tab stops and the default tab width
 * through init, and last swaps in hyphenation from a hyphenation child with a with-expression.
 */
namespace Wellavik.PDFTools.Xfa;

using System.Collections.Generic;
using System.Xml;


internal sealed record XfaPara(string HAlign = "left", string VAlign = "top",
    double Oben = 0, double Unten = 0, double RandLinks = 0, double RandRechts = 0,
    double Einzug = 0,
    double Zeilenhoehe = 0)
{
    /// <summary>Die Tabstopps in Punkt, aufsteigend.</summary>
    internal IReadOnlyList<XfaTabstopp> Tabstopps { get; init; } = System.Array.Empty<XfaTabstopp>();

    /// <summary>Der Standardabstand in Punkt (36 = ½ Zoll).</summary>
    internal double TabStandard { get; init; } = 36;

    /// <summary>Die Worttrennung, null wenn der Absatz nicht trennt.</summary>
    internal XfaTrennung? Trennung { get; init; }

    /// <summary>Der Absatzstil aus einem <c>para</c>-Element — jedes Maß,
    /// das der Absatz nicht nennt, kommt aus <paramref name="basis"/>.</summary>
    internal static XfaPara Aus(XmlElement? para, XfaPara basis)
    {
        // With no element, the base style itself comes back unchanged.
        if (para is null)
        {
            return basis;
        }

        // An absent attribute keeps the base value, which Mass also receives as its second
        // argument.
        double M(string a, double d) => para.HasAttribute(a)
            ? XfaVorlage.Mass(para.GetAttribute(a), d)
            : d;
        var p = new XfaPara(
            para.HasAttribute("hAlign") ? para.GetAttribute("hAlign") : basis.HAlign,
            para.HasAttribute("vAlign") ? para.GetAttribute("vAlign") : basis.VAlign,
            M("spaceAbove", basis.Oben),
            M("spaceBelow", basis.Unten),
            M("marginLeft", basis.RandLinks),
            M("marginRight", basis.RandRechts),
            M("textIndent", basis.Einzug),
            M("lineHeight", basis.Zeilenhoehe))
        {
            Tabstopps = para.HasAttribute("tabStops")
                ? XfaTabstopp.Liste(para.GetAttribute("tabStops"))
                : basis.Tabstopps,
            TabStandard = para.HasAttribute("tabDefault")
                ? XfaVorlage.Mass(para.GetAttribute("tabDefault"), basis.TabStandard)
                : basis.TabStandard,
        };
        // A hyphenation child replaces the inherited setting outright; since XfaTrennung.Aus
        // yields null unless hyphenate is 1, a child can also turn hyphenation off.
        var tr = XfaVorlage.Kind(para, "hyphenation");
        p = p with { Trennung = tr is not null ? XfaTrennung.Aus(tr) : basis.Trennung };
        return p;
    }
}
