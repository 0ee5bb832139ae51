/*
 * Public type kinds; Inferred, listed first, is the default value.
 */
namespace Wellavik.Data.Ksql;

public enum KsqlDbType
{
    Inferred,
    Boolean,
    Interval,
    Decfloat,
    Row,
    Array,
    Multiset,
    Json,
    Xml,
}
