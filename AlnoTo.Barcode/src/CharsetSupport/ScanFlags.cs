/*
 * Bundles three boolean flags and a count into one immutable struct.
 */
namespace CharsetSupport;

internal readonly record struct ScanFlags(bool IsActive, int Count, bool IsLocked, bool IsFinal);
