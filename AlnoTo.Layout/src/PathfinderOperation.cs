/*
 * Enumerates the four boolean operations for combining two or more shapes.
 */
namespace AlnoTo.Layout;

public enum PathfinderOperation
{
    Union,
    Subtract,
    Intersect,
    Exclude
}
