/*
 * Size bounds and a cap on how many connected components are kept.
 */
namespace AlnoTo.Imaging;

public sealed record Jbig2ComponentOptions(
    int MinWidth = 1,
    int MinHeight = 1,
    int MaxWidth = 32,
    int MaxHeight = 32,
    int MaxComponents = 20_000);
