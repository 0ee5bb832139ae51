/*
 * Enumerates spreadsheet cell metadata: value types, border weights, alignment, data-validation
 * kinds and comparison operators.
 */
using System.Collections.Generic;
using System;
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

/// <summary>
/// Empty is the zero value, so a default-initialized type reads as Empty.
/// </summary>
public enum XlsxCellTypeInfo { Empty, Number, Text, Date, Bool }

public enum XlsxBorderStyleInfo { Thin, Medium, Thick }

/// <summary>
/// Unset is first, so a default value means no alignment was given.
/// </summary>
public enum XlsxAlignInfo { Unset, Start, Center, End }

public enum XlsxValidationTypeInfo { List, Whole, Decimal, Date, TextLength }

public enum XlsxCompareInfo { GreaterThan, LessThan, Equal, NotEqual, GreaterThanOrEqual, LessThanOrEqual, Between }
