namespace AlnoTo.Layout.Kdoc;

/// <summary>Die Art eines Objekts des Inhaltsbaums.</summary>
public enum KdocObjectKind
	{
	/// <summary>Ein Textobjekt.</summary>
	Text,

	/// <summary>Ein Formobjekt.</summary>
	Shape,

	/// <summary>Ein Bildobjekt.</summary>
	Image,

	/// <summary>Ein Seitenzahlenobjekt.</summary>
	PageNumber,

	/// <summary>Eine Tabelle.</summary>
	Table,

	/// <summary>Eine Aufzählung.</summary>
	List,

	/// <summary>Ein Gruppenobjekt.</summary>
	Group,

	/// <summary>Ein festes Behältnis.</summary>
	Box,

	/// <summary>Ein flexibles Behältnis.</summary>
	Flex,

	/// <summary>Ein Raster.</summary>
	Grid,

	/// <summary>Ein Initial.</summary>
	DropCap,

	/// <summary>Ein Spaltensatz.</summary>
	Columns,

	/// <summary>Ein gedrehter Text.</summary>
	RotatedText,

	/// <summary>Ein Diagramm.</summary>
	Chart,

	/// <summary>Ein Text entlang eines Pfads.</summary>
	TextPath,

	/// <summary>Ein eingebundener Teil.</summary>
	Partial,

	/// <summary>Ein bedingtes Objekt.</summary>
	Conditional,

	/// <summary>Ein Verbinder.</summary>
	Connector,

	/// <summary>Das Ende eines Umflusses.</summary>
	FloatClear,

	/// <summary>Eine Erweiterung.</summary>
	Erweiterung
	}
