namespace Wellavik.PDFTools.Visio;

/// <summary>Die Rolle eines Modellobjekts.</summary>
public enum ModelEntityRole
{
    /// <summary>Nicht zugeordnet.</summary>
    None,

    /// <summary>Quelle.</summary>
    Source,

    /// <summary>Bedingung.</summary>
    Condition,
}

/// <summary>Die Anordnungsart des Modells.</summary>
public enum ModelLayoutKind { Grid, Tree }

/// <summary>Das Seitenwachstum.</summary>
public enum ModelPageGrow
{
    /// <summary>Eine einzige Seite.</summary>
    None,

    /// <summary>Neue Seiten, wenn die Objekte nicht hineinpassen.</summary>
    Pages,
}

/// <summary>Die Art einer Beziehung.</summary>
public enum ModelRelationKind
{
    /// <summary>Einfacher Pfeil.</summary>
    Simple,

    /// <summary>1:1.</summary>
    OneToOne,

    /// <summary>1:N.</summary>
    OneToMany,

    /// <summary>M:N.</summary>
    ManyToMany,
}
