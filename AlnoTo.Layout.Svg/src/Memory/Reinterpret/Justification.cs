/*
 * Lists three justification choices; a default-initialized value is Left, since it is zero.
 */
namespace Memory.Reinterpret;
internal enum Justification
{
    Left,
    Center,
    Right,
}
