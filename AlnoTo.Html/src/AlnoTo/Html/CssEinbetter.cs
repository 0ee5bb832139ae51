using AlnoTo.Html.Css;
using System.Net;
using System.Text;

namespace AlnoTo.Html;

/// <summary>
/// CSS-Einbettung: die Regeln aller gültigen <c>&lt;style&gt;</c>-Elemente werden ausgewertet
/// und die je Element aufgelösten Deklarationen in das Attribut <c>style</c> geschrieben; die
/// Kaskade folgt <see cref="CssStylesheet.CascadeFor(ICssElement)"/>.
/// </summary>
public static class CssEinbetter
{
  /// <summary>
  /// Formatiert <paramref name="html"/>: gültige <c>&lt;style&gt;</c>-Elemente werden
  /// (<see cref="CssParser.Parse(string?, CssLimits, string?, double?)"/>, Viewport
  /// <paramref name="viewportBreite"/>) ausgewertet, die Kaskadenauflösung in die
  /// <c>style</c>-Attribute der Elemente geschrieben und der Baum serialisiert.
  /// Ohne <c>&lt;style</c> in der Eingabe wird sie unverändert zurückgegeben.
  /// </summary>
  public static string Einbetten(string html, double viewportBreite = 800)
  {
    ArgumentNullException.ThrowIfNull(html);

    // Kein <style ...>: unveränderte Rückgabe ohne Parse.
    if (html.IndexOf("<style", StringComparison.OrdinalIgnoreCase) < 0)
    {
      return html;
    }

    HtmlNode wurzel = HtmlParser.Parse(html, HtmlLimits.Default, new HtmlFindingCollector());

    // Alle gültigen style-Elemente einsammeln (Reihenfolge = Dokumentreihenfolge).
    StringBuilder quelle = new();
    foreach (HtmlNode style in wurzel.Descendants()
      .Where(n => n.Kind == HtmlNodeKind.Element && n.Name == "style"))
    {
      string type = (style.Attribute("type") ?? "").Trim().ToLowerInvariant();
      // A missing or empty type counts as CSS. Otherwise the lowercased type must contain "css" or
      // "stylesheet".
      if (type.Length == 0 || type.Contains("css", StringComparison.Ordinal)
        || type.Contains("stylesheet", StringComparison.Ordinal))
      {
        // The newline keeps the last rule of one sheet from merging with the first rule of the
        // next.
        quelle.Append(style.CollectTextRaw()).Append('\n');
      }
    }

    CssStylesheet blatt = CssParser.Parse(quelle.ToString(), CssLimits.Default,
      "css", viewportBreite);

    // Attribut-Auflösung: jedes Element mit nicht leerer Kaskade erhält das style-Attribut.
    // Reihenfolge: Stylesheet normal, Inline normal, Stylesheet wichtig, Inline wichtig.
    foreach (HtmlNode element in wurzel.Descendants()
      .Where(n => n.Kind == HtmlNodeKind.Element && !Rohtextelemente.Contains(n.Name)).ToList())
    {
      CssCascade kaskade = blatt.CascadeFor(element);
      if (kaskade.IsEmpty)
      {
        continue;
      }

      IReadOnlyList<CssDeclaration> quelldeklarationen = CssParser.ParseInlineDeclarations(
        element.Attribute("style") ?? "", CssLimits.Default);
      Dictionary<string, string> gesetzt = new(StringComparer.Ordinal);
      List<string> reihenfolge = [];
      // The first occurrence fixes a property's position, and later layers only replace its value.
      // Example: sheet color: red, then inline color: blue produces "color: blue" in the sheet's
      // position.
      void Setzen(CssDeclaration d)
      {
        if (!gesetzt.ContainsKey(d.Property)) reihenfolge.Add(d.Property);
        gesetzt[d.Property] = d.Value;
      }
      foreach (CssDeclaration d in kaskade.Normal) Setzen(d);
      foreach (CssDeclaration d in quelldeklarationen.Where(d => !d.IsImportant)) Setzen(d);
      foreach (CssDeclaration d in kaskade.Important) Setzen(d);
      foreach (CssDeclaration d in quelldeklarationen.Where(d => d.IsImportant)) Setzen(d);

      // Example output: "margin: 0; color: blue", with no trailing semicolon.
      element.SetAttribute("style", string.Join("; ", reihenfolge.Select(p => p + ": " + gesetzt[p])));
    }

    StringBuilder aus = new(html.Length);
    foreach (HtmlNode kind in wurzel.Children)
    {
      Serialisieren(kind, aus, 0);
    }

    return aus.ToString();
  }

  /// <summary>Leere Elemente ohne schließendes Tag.</summary>
  private static readonly HashSet<string> selbstschließung = new(StringComparer.Ordinal)
  {
    "area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta",
    "source", "track", "wbr",
  };

  /// <summary>Elemente, die weder kaskadiert noch serialisiert werden.</summary>
  private static readonly HashSet<string> Rohtextelemente = new(StringComparer.Ordinal)
  {
    "style", "script", "noscript", "template",
  };

  /// <summary>
  /// Serialisiert <paramref name="knoten"/> auf <paramref name="aus"/>. Elemente ab der
  /// Maximaltiefe von <see cref="HtmlLimits.Default"/> sowie die nicht serialisierten Elemente
  /// werden samt Inhalt ausgelassen.
  /// </summary>
  private static void Serialisieren(HtmlNode knoten, StringBuilder aus, int tiefe)
  {
    switch (knoten.Kind)
    {
      case HtmlNodeKind.Text:
        aus.Append(WebUtility.HtmlEncode(knoten.Text));
        return;
      case HtmlNodeKind.Element:
        // Style elements are dropped here, so their rules survive only as inline styles.
        if (Rohtextelemente.Contains(knoten.Name) || tiefe >= HtmlLimits.Default.MaxDepth)
        {
          return;
        }
        aus.Append('<').Append(knoten.Name);
        foreach ((string name, string wert) in knoten.Attributes)
        {
          aus.Append(' ').Append(name).Append("=\"")
              .Append(WebUtility.HtmlEncode(wert)).Append('"');
        }
        aus.Append('>');
        // Void elements get no closing tag, and any children they have are discarded.
        if (selbstschließung.Contains(knoten.Name))
        {
          return;
        }
        foreach (HtmlNode kind in knoten.Children)
          Serialisieren(kind, aus, tiefe + 1);
        aus.Append("</").Append(knoten.Name).Append('>');
        return;
      // The document node itself writes no tag, but its children still count one level deeper.
      case HtmlNodeKind.Document:
        foreach (HtmlNode kind in knoten.Children)
          Serialisieren(kind, aus, tiefe + 1);
        return;
    }
  }
}
