/*
 * Bundles three strings for a pivot cache definition, cache records and table definition as one
 * value-compared record.
 */
using AlnoTo.Layout.Formel;
using AlnoTo.Layout.Kdoc;
using AlnoTo.Layout.Office.Extensions;
using AlnoTo.Office.Xlsx;

namespace AlnoTo.Layout.Office.Xlsx;

public sealed record XlsxPivotTeile(string CacheDefinition, string CacheRecords, string TableDefinition);
