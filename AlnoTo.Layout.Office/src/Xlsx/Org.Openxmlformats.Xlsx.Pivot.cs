namespace AlnoTo.Layout.Office.Xlsx
{
    /// <summary>
    /// Arbeitsmappen-XML-Teile für Pivot.
    /// </summary>
    /// <param name="CacheDefinition">
    /// Vollständiger Inhalt von pivotCache/pivotCacheDefinition... (XML).
    /// </param>
    /// <param name="CacheRecords">
    /// Vollständiger Inhalt von pivotCache/pivotCacheRecords... (XML).
    /// </param>
    /// <param name="TableDefinition">
    /// Vollständiger Inhalt von pivotTables/pivotTable... (XML).
    /// </param>
    public sealed record XlsxPivotTeile(
        string CacheDefinition,
        string CacheRecords,
        string TableDefinition);
}
