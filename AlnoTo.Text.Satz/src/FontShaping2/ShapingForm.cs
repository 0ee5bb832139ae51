/*
 * Seven numbered forms, one of which TextShaper passes to IndicShaper.Create for each Indic
 * script.
 */
namespace FontShaping2;

internal enum ShapingForm {
    Isolated = 0,
    Final = 1,
    Initial = 2,
    Medial = 3,
    Ligated = 4,
    Contextual = 5,
    Ordinal = 6,
}
