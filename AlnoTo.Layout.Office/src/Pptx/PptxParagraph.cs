using System.Collections.Generic;

namespace AlnoTo.Layout.Office.Pptx;

/// <summary>
/// Absatz-Element inkl. Run-Folge, Aufzählungs- und Einzugsdaten.
/// </summary>
/// <param name="Runs">Textfolge.</param>
/// <param name="Align">Ausrichtung.</param>
/// <param name="Bullet">Aufzählungszeichen-Art; <see cref="PptxBulletKind.None"/> unterdrückt das Bullet.</param>
/// <param name="BulletChar">Optionales Aufzählungszeichen.</param>
/// <param name="IndentLevel">Einzugsebene.</param>
/// <param name="MarginLeftPt">Zusätzlicher linker Einzug in Punkt.</param>
/// <param name="LineSpacingPercent">Zeilenabstand als Prozentwert; <c>100</c> entspricht einfachem Zeilenabstand.</param>
/// <param name="TabStopsPt">Tabstopp-Positionen von links in Punkt; <c>null</c> belässt den Vorgabewert.</param>
public sealed record PptxParagraph(
    IReadOnlyList<PptxRun> Runs,
    PptxAlign Align,
    PptxBulletKind Bullet = PptxBulletKind.None,
    string? BulletChar = null,
    int IndentLevel = 0,
    double MarginLeftPt = 0,
    double LineSpacingPercent = 100,
    IReadOnlyList<double>? TabStopsPt = null);
