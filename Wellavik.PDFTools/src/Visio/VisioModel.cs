using System.Collections.Generic;
using System.Linq;
using AlnoTo.Layout;

namespace Wellavik.PDFTools.Visio;

/// <summary>A field row of an entity, made of text runs that may each carry their own color.</summary>
public sealed record ModelField(IReadOnlyList<ModelFieldRun> Runs)
{
  /// <summary>Creates a field from a single uncolored text run.</summary>
  public static implicit operator ModelField(string text) => new([new ModelFieldRun(text, null)]);

  /// <summary>The text of all runs joined together.</summary>
  public string PlainText => string.Concat(Runs.Select(run => run.Text));
}

/// <summary>An entity of an ER-model: a header name, attribute fields and optional placement.</summary>
public sealed record ModelEntity(string Name, string? Title = null, IReadOnlyList<ModelField>? Fields = null)
{
  public double[]? Color { get; init; }
  public double[]? BodyColor { get; init; }
  public double[]? BodyTextColor { get; init; }
  public string? SideText { get; init; }
  public double[]? HeaderTextColor { get; init; }
  /// <summary>
  /// Defaults to true, so an entity built without this initializer gets a bold header.
  /// </summary>
  public bool HeaderBold { get; init; } = true;
  /// <summary>
  /// Defaults to true, unlike the other flags here, which default to false or null.
  /// </summary>
  public bool Body { get; init; } = true;
  /// <summary>
  /// Without an initializer this takes the enum's zero value.
  /// </summary>
  public ModelEntityRole Role { get; init; }
  /// <summary>
  /// Nullable, so it holds three states: unset, true and false.
  /// </summary>
  public bool? Group { get; init; }

  /// <summary>The <c>x</c> position in millimeters, or <c>null</c> when unplaced.</summary>
  public double? XMm { get; init; }

  /// <summary>The <c>y</c> position in millimeters, or <c>null</c> when unplaced.</summary>
  public double? YMm { get; init; }

  public int? Row { get; init; }

  public int? Column { get; init; }
}

/// <summary>A line between two entities given by their names.</summary>
public sealed record ModelRelation(string From, string To, ModelRelationKind Kind = ModelRelationKind.OneToMany,
  string? Label = null)
{
  /// <summary>
  /// Each of these is null unless set, so an unset value stays distinct from false or zero.
  /// </summary>
  public bool? AttachCenter { get; init; }
  public bool? AttachEdges { get; init; }
  public bool? Behind { get; init; }
  public string? Name { get; init; }
  public LineEndKind? BeginEnd { get; init; }
  public LineEndKind? EndEnd { get; init; }
  public int? EndSize { get; init; }
}

/// <summary>
/// A text on the diagram page: an absolute position, a size, a color and an alignment.
/// </summary>
public sealed record ModelText(string Text, double XMm, double YMm)
{
  public double? WidthMm { get; init; }

  /// <summary>
  /// Defaults to 10 points when not set.
  /// </summary>
  public double SizePt { get; init; } = 10;
  public double[]? Color { get; init; }
  public bool Bold { get; init; }
  public TextAlignment Align { get; init; }
}
