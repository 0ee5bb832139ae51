using AlnoTo.Pdf.Appearances;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;

namespace Wellavik.PDFTools.Forms;

/// <summary>One terminal AcroForm field as the <see cref="AcroFormInspector"/> reads it.</summary>
public sealed record PdfFormField(
    string FullyQualifiedName,
    string PartialName,
    PdfFieldType FieldType,
    PdfFieldFlags Flags,
    string? Value,
    string? DefaultValue,
    IReadOnlyList<string> Options,
    IReadOnlyList<string> OnStates,
    PdfDefaultAppearance? DefaultAppearance,
    int? MaxLength,
    int Quadding,
    IReadOnlyList<PdfWidget> Widgets)
{
    /// <summary>Every selected value; a multi-select list box can have several.</summary>
    public IReadOnlyList<string> SelectedValues { get; init; } = [];

    /// <summary>The user-facing name (<c>/TU</c>).</summary>
    public string? Tooltip { get; init; }
}

/// <summary>One widget annotation of a field: page, rectangle and border look.</summary>
public sealed record PdfWidget(
    int PageIndex,
    PdfRectangle? Rectangle,
    IReadOnlyList<double> BorderColor,
    IReadOnlyList<double> BackgroundColor,
    double BorderWidth,
    string BorderStyle);

/// <summary>Fonts for filling: programs by resource name, one program for every other name, fallback names.</summary>
public sealed class PdfFillOptions
{
    /// <summary>Font programs by the name the field's <c>/DA</c> uses.</summary>
    public IReadOnlyDictionary<string, ReadOnlyMemory<byte>>? Fonts { get; init; }

    /// <summary>A font program used for every name not found in <see cref="Fonts"/>.</summary>
    public ReadOnlyMemory<byte>? FontProgram { get; init; }

    /// <summary>Further font names tried for characters the first font lacks.</summary>
    public IReadOnlyList<string>? FontFallbacks { get; init; }
}

/// <summary>A terminal field located in the AcroForm tree, with its object and widgets.</summary>
public sealed class LocatedField
{
    public required PdfObjectId Id { get; init; }
    public required PdfDictionary Node { get; init; }
    public required string FullyQualifiedName { get; init; }
    public required PdfFieldType Type { get; init; }
    public required IReadOnlyList<LocatedWidget> Widgets { get; init; }
}

/// <summary>A widget annotation of a located field with its appearance on-states (without <c>/Off</c>).</summary>
public sealed class LocatedWidget
{
    public required PdfObjectId Id { get; init; }
    public required PdfDictionary Dictionary { get; init; }
    public required IReadOnlyList<string> OnStates { get; init; }
}
