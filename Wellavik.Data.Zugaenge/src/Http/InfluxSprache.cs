namespace Wellavik.Data.Zugaenge.Http;

/// <summary>Die Abfragesprache, in der ein Influx-Ziel angesprochen wird.</summary>
public enum InfluxSprache
{
    /// <summary>InfluxQL ueber `/write` und `/query`.</summary>
    InfluxQl = 0,

    /// <summary>Flux ueber `/api/v2/write` und `/api/v2/query`.</summary>
    Flux = 1,

    /// <summary>SQL ueber `/api/v3`.</summary>
    Sql = 2,
}
