/*
 * Three public cache modes; an unset value reads as Default, zero.
 */
namespace Wellavik.Data.Sqlite;

public enum SqliteCacheMode
{
    Default = 0,
    Private = 1,
    Shared = 2,
}
