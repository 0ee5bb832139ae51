/*
 * Holds a document model in memory: records pair a style with its name, a masters part holds
 * master pages, and pages carry size, spread and rotation settings plus lists of objects,
 * annotations, redaction marks, signature fields and guides. A page points to its master by a name
 * string, and it can hide master items by name or replace them with the same named-item record
 * that masters use. Each list is created with its owner and exposed through a get-only property,
 * so callers fill it in place and can't replace it or set it to null.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlnoTo.Layout.Kdoc
{
/// <summary>
/// Records compare Name and Style with their default equality, so two entries holding the same name
/// and an equal style are equal.
/// </summary>
public sealed record KdocNamedObjectStyle(string Name, ObjectStyle Style);

public sealed record KdocNamedTableStyle(string Name, TableStyle Style);

public sealed record KdocNamedCellStyle(string Name, CellStyle Style);

public sealed record KdocNamedParagraphStyle(string Name, ParagraphStyle Style);

public sealed record KdocNamedCharacterStyle(string Name, CharacterStyle Style);

public sealed class KdocMastersPart
{
    /// <summary>
    /// Readonly and get-only: the list is never null, and master pages are added to it rather than
    /// assigned.
    /// </summary>
    private readonly List<KdocMasterPage> _masterPages = new();

    public List<KdocMasterPage> MasterPages
    {
        get { return _masterPages; }
    }
}

public sealed class KdocMasterPage
{
    /// <summary>
    /// Starts as an empty string, not null, so the name can be read before it is set.
    /// </summary>
    private string _name = "";

    public string Name
    {
        get { return _name; }
        set { _name = value; }
    }

    /// <summary>
    /// A4 until a caller assigns another size; pages below start from the same default.
    /// </summary>
    private PageSize _size = PageSize.A4;

    public PageSize Size
    {
        get { return _size; }
        set { _size = value; }
    }

    private bool _spread;

    public bool Spread
    {
        get { return _spread; }
        set { _spread = value; }
    }

    /// <summary>
    /// Stays null unless set, and nothing here checks that it names an existing master page.
    /// </summary>
    private string _basedOn;

    public string BasedOn
    {
        get { return _basedOn; }
        set { _basedOn = value; }
    }

    private readonly List<KdocMasterItem> _items = new();

    public List<KdocMasterItem> Items
    {
        get { return _items; }
    }
}

/// <summary>
/// Master pages and page overrides both use this record.
/// </summary>
public sealed record KdocMasterItem(string Name, KdocObject Object);

public sealed class KdocPage
{
    private PageSize _size = PageSize.A4;

    public PageSize Size
    {
        get { return _size; }
        set { _size = value; }
    }

    private bool _spread;

    public bool Spread
    {
        get { return _spread; }
        set { _spread = value; }
    }

    /// <summary>
    /// Nullable so that "not set" (null) stays distinct from an explicit rotation of 0.
    /// </summary>
    private int? _rotation;

    public int? Rotation
    {
        get { return _rotation; }
        set { _rotation = value; }
    }

    /// <summary>
    /// Bleed and Pasteboard share the KdocBleed type and both stay null until assigned.
    /// </summary>
    private KdocBleed _bleed;

    public KdocBleed Bleed
    {
        get { return _bleed; }
        set { _bleed = value; }
    }

    private KdocBleed _pasteboard;

    public KdocBleed Pasteboard
    {
        get { return _pasteboard; }
        set { _pasteboard = value; }
    }

    /// <summary>
    /// Holds only a name string, so a name that matches no master page is not caught here.
    /// </summary>
    private string _masterPage;

    public string MasterPage
    {
        get { return _masterPage; }
        set { _masterPage = value; }
    }

    /// <summary>
    /// Holds item names as plain strings, and nothing in this class ties them to a master's items.
    /// </summary>
    private readonly List<string> _hiddenMasterItems = new();

    public List<string> HiddenMasterItems
    {
        get { return _hiddenMasterItems; }
    }

    private readonly List<KdocMasterItem> _masterItemOverrides = new();

    public List<KdocMasterItem> MasterItemOverrides
    {
        get { return _masterItemOverrides; }
    }

    private readonly List<KdocObject> _objects = new();

    public List<KdocObject> Objects
    {
        get { return _objects; }
    }

    private readonly List<KdocAnnotation> _annotations = new();

    public List<KdocAnnotation> Annotations
    {
        get { return _annotations; }
    }

    private readonly List<KdocRedactionMark> _redactionMarks = new();

    public List<KdocRedactionMark> RedactionMarks
    {
        get { return _redactionMarks; }
    }

    private readonly List<KdocSignatureField> _signatureFields = new();

    public List<KdocSignatureField> SignatureFields
    {
        get { return _signatureFields; }
    }

    private readonly List<KdocGuide> _guides = new();

    public List<KdocGuide> Guides
    {
        get { return _guides; }
    }

    /// <summary>
    /// These three format-specific info objects stay null unless a caller sets them.
    /// </summary>
    private KdocVisioPageInfo _visioInfo;

    public KdocVisioPageInfo VisioInfo
    {
        get { return _visioInfo; }
        set { _visioInfo = value; }
    }

    private KdocPptxSlideInfo _pptxInfo;

    public KdocPptxSlideInfo PptxInfo
    {
        get { return _pptxInfo; }
        set { _pptxInfo = value; }
    }

    private KdocIdmlPageInfo _idmlInfo;

    public KdocIdmlPageInfo IdmlInfo
    {
        get { return _idmlInfo; }
        set { _idmlInfo = value; }
    }
}
}
