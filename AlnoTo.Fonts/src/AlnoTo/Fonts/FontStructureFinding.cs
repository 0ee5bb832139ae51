/*
 * A single check result: severity, a stable code such as "loca-end-bad", and a German message.
 */
using System.Buffers.Binary;

namespace AlnoTo.Fonts;

public sealed record FontStructureFinding(
    FontStructureSeverity Severity,
    string Code,
    string Message);
