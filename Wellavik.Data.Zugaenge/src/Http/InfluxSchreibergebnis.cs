using System;
using System.Collections.Generic;

namespace Wellavik.Data.Zugaenge.Http;

/// <summary>Das Ergebnis eines Schreibens nach InfluxDB.</summary>
public sealed record InfluxSchreibergebnis(
    long Zeilen,
    IReadOnlyList<Zugangsmeldung> Meldungen,
    TimeSpan Laufzeit);
