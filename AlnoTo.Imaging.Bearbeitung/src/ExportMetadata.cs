namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>Welche Metadaten ein Export mitschreibt.</summary>
[Flags]
public enum ExportMetadata
{
    /// <summary>Kamera, Objektiv, Aufnahmezeiten und Belichtung.</summary>
    Camera = 1,
    /// <summary>Die GPS-Koordinaten.</summary>
    Location = 2,
    /// <summary>Titel, Beschreibung, Urheber und Stichwörter.</summary>
    Contact = 4,
    /// <summary>Die Rechtsangabe.</summary>
    Copyright = 8,
    All = Camera | Location | Contact | Copyright,
}
