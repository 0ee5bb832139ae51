/*
 * Defines the data model for page setup and styling in a document package: per-page bleed,
 * printer's mark flags, preview watermark values, named style tables and master page definitions.
 * The small value types are sealed records. Their properties read private readonly fields and set
 * them through init accessors, so values are fixed once an instance exists. A changed value comes
 * from a with expression, and instances compare by value. Each record constructor carries
 * JsonConstructor, and its parameter names match its property names. KdocStylesPart,
 * KdocMastersPart and KdocMasterPage are mutable classes that own get-only lists, which callers
 * fill in place.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

using AlnoTo.Grafik;

namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// Page bleed for one page, one value per edge.
/// </summary>
public sealed record KdocBleed
{
    /// <summary>
    /// The four edges live in private readonly fields. Record equality and hashing compare these
    /// fields, so two KdocBleed instances with the same four numbers are equal. No range check is
    /// applied, so negative values are stored unchanged.
    /// </summary>
    private readonly double _top;
    private readonly double _right;
    private readonly double _bottom;
    private readonly double _left;

    /// <summary>
    /// System.Text.Json binds JSON properties to these parameters by name, so renaming a parameter
    /// without its property breaks deserialization. The arguments go clockwise from the top: top,
    /// right, bottom, left.
    /// </summary>
    [JsonConstructor]
    public KdocBleed(double Top, double Right, double Bottom, double Left)
    {
        _top = Top;
        _right = Right;
        _bottom = Bottom;
        _left = Left;
    }

    /// <summary>
    /// Bleed on the top edge.
    /// </summary>
    public double Top
    {
        get
        {
            return _top;
        }
        // The init accessor is what lets a with expression replace one edge. For example, bleed
        // with { Top = 3 } copies all four fields and then overwrites only _top, leaving the
        // source record unchanged.
        init
        {
            _top = value;
        }
    }

    /// <summary>
    /// Bleed on the right edge.
    /// </summary>
    public double Right
    {
        get
        {
            return _right;
        }
        init
        {
            _right = value;
        }
    }

    /// <summary>
    /// Bleed on the bottom edge.
    /// </summary>
    public double Bottom
    {
        get
        {
            return _bottom;
        }
        init
        {
            _bottom = value;
        }
    }

    /// <summary>
    /// Bleed on the left edge.
    /// </summary>
    public double Left
    {
        get
        {
            return _left;
        }
        init
        {
            _left = value;
        }
    }
}

/// <summary>
/// Printer's mark flags for a page.
/// </summary>
public sealed record KdocPrintMarks
{
    /// <summary>
    /// Each flag is independent of the others, and record equality compares all four.
    /// </summary>
    private readonly bool _cropMarks;
    private readonly bool _registrationMarks;
    private readonly bool _colorBar;
    private readonly bool _pageInformation;

    /// <summary>
    /// All four flags must be supplied, because the record declares no parameterless constructor
    /// and stores the arguments exactly as given.
    /// </summary>
    [JsonConstructor]
    public KdocPrintMarks(bool CropMarks, bool RegistrationMarks, bool ColorBar, bool PageInformation)
    {
        _cropMarks = CropMarks;
        _registrationMarks = RegistrationMarks;
        _colorBar = ColorBar;
        _pageInformation = PageInformation;
    }

    public bool CropMarks
    {
        get
        {
            return _cropMarks;
        }
        init
        {
            _cropMarks = value;
        }
    }

    public bool RegistrationMarks
    {
        get
        {
            return _registrationMarks;
        }
        init
        {
            _registrationMarks = value;
        }
    }

    public bool ColorBar
    {
        get
        {
            return _colorBar;
        }
        init
        {
            _colorBar = value;
        }
    }

    public bool PageInformation
    {
        get
        {
            return _pageInformation;
        }
        init
        {
            _pageInformation = value;
        }
    }
}

/// <summary>
/// Preview watermark settings for a page.
/// </summary>
public sealed record KdocWatermark
{
    /// <summary>
    /// Values are stored as passed. No font size, opacity, rotation or gray level is clamped or
    /// validated here, so any range rule must be kept by callers.
    /// </summary>
    private readonly string _text;
    private readonly double _fontSize;
    private readonly double _opacity;
    private readonly double _rotationDegrees;
    private readonly double _gray;

    /// <summary>
    /// Initialises a watermark configuration for one page.
    /// </summary>
    [JsonConstructor]
    public KdocWatermark(string Text, double FontSize, double Opacity, double RotationDegrees, double Gray)
    {
        // Assigns the fields directly, the same way each init accessor does, so constructing and
        // using a with expression give identical state.
        _text = Text;
        _fontSize = FontSize;
        _opacity = Opacity;
        _rotationDegrees = RotationDegrees;
        _gray = Gray;
    }

    /// <summary>
    /// Watermark text.
    /// </summary>
    public string Text
    {
        get
        {
            return _text;
        }
        init
        {
            _text = value;
        }
    }

    /// <summary>
    /// Watermark font size.
    /// </summary>
    public double FontSize
    {
        get
        {
            return _fontSize;
        }
        init
        {
            _fontSize = value;
        }
    }

    /// <summary>
    /// Watermark opacity.
    /// </summary>
    public double Opacity
    {
        get
        {
            return _opacity;
        }
        init
        {
            _opacity = value;
        }
    }

    /// <summary>
    /// Rotation in degrees.
    /// </summary>
    public double RotationDegrees
    {
        get
        {
            return _rotationDegrees;
        }
        init
        {
            _rotationDegrees = value;
        }
    }

    /// <summary>
    /// Gray level of the watermark.
    /// </summary>
    public double Gray
    {
        get
        {
            return _gray;
        }
        init
        {
            _gray = value;
        }
    }
}

/// <summary>
/// Named document styles.
/// </summary>
public sealed class KdocStylesPart
{
    /// <summary>
    /// Default document text style.
    /// </summary>
    public TextStyle BaseStyle { get; set; } = new TextStyle(AlnoTo.Fonts.StandardFont.Helvetica, 12d);

    /// <summary>
    /// Each style list is get-only and created along with the part, so it is never null and cannot
    /// be swapped for another list; callers add to or clear it. Nothing here enforces unique style
    /// names, so two entries may share a name.
    /// </summary>
    public List<KdocNamedParagraphStyle> ParagraphStyles { get; } = new();

    public List<KdocNamedCharacterStyle> CharacterStyles { get; } = new();

    public List<KdocNamedObjectStyle> ObjectStyles { get; } = new();

    public List<KdocNamedTableStyle> TableStyles { get; } = new();

    public List<KdocNamedCellStyle> CellStyles { get; } = new();
}

/// <summary>
/// Named object style.
/// </summary>
public sealed record KdocNamedObjectStyle
{
    /// <summary>
    /// Pairs a name with an ObjectStyle. Record equality covers both the name and the style, with
    /// the style compared through ObjectStyle's own Equals.
    /// </summary>
    private readonly string _name;
    private readonly ObjectStyle _style;

    /// <summary>
    /// Initializes a named object style record.
    /// </summary>
    /// <param name="Name">Style name.</param>
    /// <param name="Style">Object style to apply.</param>
    [JsonConstructor]
    public KdocNamedObjectStyle(string Name, ObjectStyle Style)
    {
        _name = Name;
        _style = Style;
    }

    public string Name
    {
        get
        {
            return _name;
        }
        init
        {
            _name = value;
        }
    }

    public ObjectStyle Style
    {
        get
        {
            return _style;
        }
        init
        {
            _style = value;
        }
    }
}

/// <summary>
/// Same name-plus-style shape as the object style record, used for table styles. A with expression
/// can rename or restyle a copy.
/// </summary>
public sealed record KdocNamedTableStyle
{
    private readonly string _name;
    private readonly TableStyle _style;

    [JsonConstructor]
    public KdocNamedTableStyle(string Name, TableStyle Style)
    {
        _name = Name;
        _style = Style;
    }

    public string Name
    {
        get
        {
            return _name;
        }
        init
        {
            _name = value;
        }
    }

    public TableStyle Style
    {
        get
        {
            return _style;
        }
        init
        {
            _style = value;
        }
    }
}

/// <summary>
/// Same name-plus-style shape, holding a CellStyle.
/// </summary>
public sealed record KdocNamedCellStyle
{
    private readonly string _name;
    private readonly CellStyle _style;

    [JsonConstructor]
    public KdocNamedCellStyle(string Name, CellStyle Style)
    {
        _name = Name;
        _style = Style;
    }

    public string Name
    {
        get
        {
            return _name;
        }
        init
        {
            _name = value;
        }
    }

    public CellStyle Style
    {
        get
        {
            return _style;
        }
        init
        {
            _style = value;
        }
    }
}

/// <summary>
/// Same name-plus-style shape, holding a ParagraphStyle.
/// </summary>
public sealed record KdocNamedParagraphStyle
{
    private readonly string _name;
    private readonly ParagraphStyle _style;

    /// <summary>
    /// Initializes a named paragraph style record.
    /// </summary>
    /// <param name="Name">Style name.</param>
    /// <param name="Style">Paragraph style to apply.</param>
    [JsonConstructor]
    public KdocNamedParagraphStyle(string Name, ParagraphStyle Style)
    {
        _name = Name;
        _style = Style;
    }

    public string Name
    {
        get
        {
            return _name;
        }
        init
        {
            _name = value;
        }
    }

    public ParagraphStyle Style
    {
        get
        {
            return _style;
        }
        init
        {
            _style = value;
        }
    }
}

/// <summary>
/// Same name-plus-style shape, holding a CharacterStyle.
/// </summary>
public sealed record KdocNamedCharacterStyle
{
    private readonly string _name;
    private readonly CharacterStyle _style;

    /// <summary>
    /// Initializes a named character style record.
    /// </summary>
    [JsonConstructor]
    public KdocNamedCharacterStyle(string Name, CharacterStyle Style)
    {
        _name = Name;
        _style = Style;
    }

    public string Name
    {
        get
        {
            return _name;
        }
        init
        {
            _name = value;
        }
    }

    public CharacterStyle Style
    {
        get
        {
            return _style;
        }
        init
        {
            _style = value;
        }
    }
}

/// <summary>
/// Master page collection.
/// </summary>
public sealed class KdocMastersPart
{
    /// <summary>
    /// Owned list of master pages, created with the part and never replaced. Entries keep insertion
    /// order, and their names are not checked for uniqueness.
    /// </summary>
    public List<KdocMasterPage> MasterPages { get; } = new();
}

/// <summary>
/// One master page definition.
/// </summary>
public sealed class KdocMasterPage
{
    /// <summary>
    /// Starts as an empty string rather than null, so a new master page reads as unnamed until a
    /// name is set.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Page dimensions.
    /// </summary>
    public PageSize Size { get; set; } = PageSize.A4;

    /// <summary>
    /// False for a newly created master page.
    /// </summary>
    public bool Spread { get; set; }

    /// <summary>
    /// Nullable and null by default. Unlike Name it has no empty-string fallback, so code reading
    /// it must handle null.
    /// </summary>
    public string? BasedOn { get; set; }

    /// <summary>
    /// Get-only and created with the page, so items are added to this list in place rather than by
    /// assigning a new list.
    /// </summary>
    public List<KdocMasterItem> Items { get; } = new();
}
