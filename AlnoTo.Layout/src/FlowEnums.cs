namespace AlnoTo.Layout;

/// <summary>Seite, an die ein Objekt im Textfluss gelegt wird.</summary>
public enum FloatSide
{
    /// <summary>Kein Umfließen.</summary>
    None,

    /// <summary>Links.</summary>
    Left,

    /// <summary>Rechts.</summary>
    Right,

    /// <summary>Oben.</summary>
    Top,
}

/// <summary>Art einer Anmerkung im Textfluss.</summary>
public enum FlowNoteKind
{
    /// <summary>Fußnote.</summary>
    Footnote,

    /// <summary>Endnote.</summary>
    Endnote,
}

/// <summary>Nummerierung der Anmerkungen.</summary>
public enum FlowNoteNumbering
{
    /// <summary>Fortlaufend.</summary>
    Continuous,

    /// <summary>Je Seite neu.</summary>
    PerPage,

    /// <summary>Je Abschnitt neu.</summary>
    PerSection,
}

/// <summary>Art einer Änderung im Textfluss.</summary>
public enum FlowRevisionKind
{
    /// <summary>Eingefügt.</summary>
    Inserted,

    /// <summary>Gelöscht.</summary>
    Deleted,
}

/// <summary>Bereich in Kopf- oder Fußzeile eines Abschnitts.</summary>
public enum FlowSectionZone
{
    /// <summary>Kopfzeile links.</summary>
    HeaderLeft,

    /// <summary>Kopfzeile Mitte.</summary>
    HeaderCenter,

    /// <summary>Kopfzeile rechts.</summary>
    HeaderRight,

    /// <summary>Fußzeile links.</summary>
    FooterLeft,

    /// <summary>Fußzeile Mitte.</summary>
    FooterCenter,

    /// <summary>Fußzeile rechts.</summary>
    FooterRight,
}
