/*
 * Marks content as unchanged, inserted or deleted under change tracking.
 */
namespace Wellavik.PDFTools.InCopy;

public enum TrackedChangeKind
{
    Unchanged,
    Inserted,
    Deleted,
}
