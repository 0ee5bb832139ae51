/*
 * Enumerations the document model draws on: object kinds, KdocDokumentStelle entries, color space
 * kinds and two diagnostic severity levels.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// Values are implicit from zero in declaration order, so inserting or reordering members shifts
/// their integers.
/// </summary>
public enum KdocObjectKind {
    Text,
    Shape,
    Image,
    PageNumber,
    Table,
    List,
    Group,
    Box,
    Flex,
    Grid,
    DropCap,
    Columns,
    RotatedText,
    Chart,
    TextPath,
    Partial,
    Conditional,
    Connector,
    FloatClear,
    Erweiterung
}

public enum KdocDokumentStelle {
    Anzeigemodus,
    Betrachter,
    Normkennung,
    Seitenanordnung,
    Noten
}

public enum KdocColorSpaceKind {
    Device,
    Separation,
    DeviceN
}

public enum KdocSeverity {
    Warning,
    Error
}
