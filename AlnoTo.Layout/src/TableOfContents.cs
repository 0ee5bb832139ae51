using AlnoTo.Text;

namespace AlnoTo.Layout;

/// <summary>Layout des Inhaltsverzeichnisses.</summary>
public sealed class TableOfContentsOptions
{
  /// <summary>Text der Überschrift.</summary>
  public string Title { get; init; } = "Inhalt";

  /// <summary>Stil der Überschrift.</summary>
  public TextStyle? TitleStyle { get; init; }

  /// <summary>Stil der Einträge.</summary>
  public TextStyle? EntryStyle { get; init; }

  /// <summary>Führungszeichen zwischen Titel und Seitenzahl.</summary>
  public char Leader { get; init; } = '.';

  /// <summary>Einzug je Gliederungsebene in Typo-Punkten.</summary>
  public double LevelIndent { get; init; } = 12d;
}

/// <summary>Ein Eintrag des aufgelösten Inhaltsverzeichnisses.</summary>
/// <param name="Title">Titel der Überschrift.</param>
/// <param name="Level">Gliederungsebene.</param>
/// <param name="PageNumber">Seitenzahl oder leer.</param>
public sealed record TableOfContentsEntry(string Title, int Level, int? PageNumber);

/// <summary>Ergebnis des zweiten Durchlaufs.</summary>
/// <param name="Entries">Aufgelöste Einträge in Lesereihenfolge.</param>
public sealed record TableOfContentsResult(IReadOnlyList<TableOfContentsEntry> Entries);
