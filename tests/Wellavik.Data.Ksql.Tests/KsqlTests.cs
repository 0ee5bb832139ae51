/*
 * Covers the KSQL provider parts that work without a server. These are the text form of row, array
 * and interval values read against a parsed type description, interval and DECFLOAT parsing, the
 * default-port rule for data sources, connection-string rewriting, the mapping of other exceptions
 * to KsqlException, and the lookup of standard schema views. Each parse test pairs valid inputs
 * with malformed ones that must throw FormatException or make TryParse return false.
 */
using Wellavik.Data.Ksql.Profil;
using Wellavik.Data.Tds;

namespace Wellavik.Data.Ksql.Tests;

/// <summary>Die Teile des KSQL-Anbieters, die ohne MelsaNo-Server laufen: Werte, Textform, Verbindungstext, Fehler.</summary>
public sealed class KsqlTests
{
    [Fact]
    public void TextformBindetZeileMitFeldUndIntervall()
    {
        // Lies returns a nullable type description, hence the null-forgiving operator.
        var typ = Typangabe.Lies("ROW(nr int, name nvarchar(20), werte int ARRAY, dauer INTERVAL DAY TO SECOND)")!;

        // The second field is quoted because it holds a comma, and its doubled quotes unescape to
        // a,"b"; the array and interval fields are quoted text parsed again with their own element
        // types.
        var zeile = Assert.IsType<KsqlRow>(Textform.Wert("(7,\"a,\"\"b\"\"\",\"{1,NULL,3}\",\"1 02:00:00\")", typ));

        Assert.Equal(7, zeile[0]);
        Assert.Equal("a,\"b\"", zeile[1]);
        Assert.Equal([1, null, 3], Assert.IsType<KsqlArray>(zeile[2]).ToArray<int?>());
        Assert.Equal(new KsqlInterval(0, new TimeSpan(1, 2, 0, 0)), zeile[3]);
        // The row keeps the very type instance it was read with.
        Assert.Same(typ, zeile.Typ);
        // Writing the row back reproduces the input exactly, quoting included.
        Assert.Equal("(7,\"a,\"\"b\"\"\",\"{1,NULL,3}\",\"1 02:00:00\")", zeile.ToString());
    }

    /// <summary>
    /// Cases: a row with no closing parenthesis, a non-integer array element, an unterminated
    /// quoted multiset element and trailing text after an interval.
    /// </summary>
    [Theory]
    [InlineData("(1,2", "ROW(a int, b int)")]
    [InlineData("{1,x}", "int ARRAY")]
    [InlineData("{\"a\"", "nvarchar(5) MULTISET")]
    [InlineData("5-13x", "INTERVAL YEAR TO MONTH")]
    public void TextformWeistFalscheFormAb(string text, string typ)
    {
        Assert.Throws<FormatException>(() => Textform.Wert(text, Typangabe.Lies(typ)!));
    }

    /// <summary>
    /// A leading sign negates the whole value: "-2-1" is -(2 * 12 + 1) = -25 months. "3 04:05:06.5"
    /// is 3 * 864e9 + 4 * 36e9 + 5 * 6e8 + 6.5e7 = 2,739,065,000,000 ticks, and "-0 00:00:01" keeps
    /// its sign although the day part is zero.
    /// </summary>
    [Theory]
    [InlineData("1-6", 18, 0L)]
    [InlineData("-2-1", -25, 0L)]
    [InlineData("3 04:05:06.5", 0, 2_739_065_000_000L)]
    [InlineData("-0 00:00:01", 0, -10_000_000L)]
    [InlineData("+12:30:00", 0, 450_000_000_000L)]
    [InlineData("1-0 1 00:00:00", 12, 864_000_000_000L)]
    public void IntervallLesenUndSchreiben(string text, int monate, long ticks)
    {
        var intervall = KsqlInterval.Parse(text);

        Assert.Equal(monate, intervall.Months);
        Assert.Equal(ticks, intervall.Time.Ticks);
        // ToString and Parse must round-trip every case.
        Assert.Equal(intervall, KsqlInterval.Parse(intervall.ToString()));
    }

    [Theory]
    [InlineData("")]
    [InlineData("1-")]
    [InlineData("x 01:00:00")]
    [InlineData("1 2")]
    [InlineData("01:00:00 5")]
    public void IntervallFalscheForm(string text)
    {
        Assert.Throws<FormatException>(() => KsqlInterval.Parse(text));
    }

    [Fact]
    public void IntervallAlsZeitspanneNurOhneMonate()
    {
        Assert.Equal(TimeSpan.FromHours(2), (TimeSpan)KsqlInterval.Parse("02:00:00"));
        // Only an interval without months converts to TimeSpan; a month part makes the cast throw.
        Assert.Throws<InvalidCastException>(() => (TimeSpan)KsqlInterval.Parse("0-1"));
    }

    [Theory]
    [InlineData(" -1.5E+3 ", "-1.5E+3", -1500)]
    [InlineData("5.", "5.", 5)]
    [InlineData(".25", ".25", 0.25)]
    public void DecfloatLiestText(string text, string erwartet, double zahl)
    {
        // Text keeps the trimmed input as written, exponent form and a leading or trailing point
        // included, while ToDecimal yields its numeric value.
        var wert = KsqlDecfloat.Parse(text);

        Assert.Equal(erwartet, wert.Text);
        Assert.Equal((decimal)zahl, wert.ToDecimal());
    }

    /// <summary>
    /// Rejected: two decimal points, two signs, an exponent marker with no digits, a too-large
    /// exponent and an exponent equal to int.MinValue.
    /// </summary>
    [Theory]
    [InlineData("1.2.3")]
    [InlineData("+-5")]
    [InlineData("1e")]
    [InlineData("1E100001")]
    [InlineData("1E-2147483648")]
    public void DecfloatWeistAb(string text)
    {
        Assert.False(KsqlDecfloat.TryParse(text, out _));
    }

    /// <summary>
    /// A port is appended only to a bare host; a host with a port or an instance name, a named-pipe
    /// address and an empty source stay unchanged.
    /// </summary>
    [Theory]
    [InlineData("db1", "db1,1333")]
    [InlineData("db1,1444", "db1,1444")]
    [InlineData("db1\\inst", "db1\\inst")]
    [InlineData("np:\\\\.\\pipe\\x", "np:\\\\.\\pipe\\x")]
    [InlineData("", "")]
    public void VorgabePort(string quelle, string erwartet)
    {
        Assert.Equal(erwartet, KsqlConnectionStringBuilder.WithDefaultPort(quelle, 1333));
    }

    [Fact]
    public void VerbindungTraegtPortInDenVerbindungstextEin()
    {
        using var ohne = new KsqlConnection("Server=db1;User ID=u;Password=p");
        using var mit = new KsqlConnection("Data Source=db1,5000;User ID=u");
        var bauer = new KsqlConnectionStringBuilder(ohne.ConnectionString);

        // The Server keyword lands in DataSource, and the missing port 1333 is filled in when the
        // connection is created; an explicit port leaves the string as given.
        Assert.Equal("db1,1333", bauer.DataSource);
        Assert.Equal("u", bauer.UserID);
        Assert.Equal("Data Source=db1,5000;User ID=u", mit.ConnectionString);
        // The connection reports the provider's single factory instance to DbProviderFactories.
        Assert.Same(KsqlProviderFactory.Instance, System.Data.Common.DbProviderFactories.GetFactory(ohne));
    }

    [Fact]
    public void FehlerWerdenZuKsqlFehlern()
    {
        // Wandle keeps the message of a TdsException and gives a FormatException SQL state 22018;
        // it returns null for an exception that already is a KsqlException or one it does not map.
        var tds = Assert.IsType<KsqlException>(KsqlException.Wandle(new TdsException("kaputt")));
        var form = Assert.IsType<KsqlException>(KsqlException.Wandle(new FormatException("form")));

        Assert.Equal("kaputt", tds.Message);
        Assert.Equal("22018", form.SqlState);
        Assert.Null(KsqlException.Wandle(tds));
        Assert.Null(KsqlException.Wandle(new InvalidOperationException()));
    }

    [Theory]
    [InlineData("information_schema.tables", "TABLES")]
    [InlineData("INFORMATION_SCHEMA.TABLES;DROP", null)]
    [InlineData("Tables", null)]
    public void NormschemaSicht(string sammlung, string? sicht)
    {
        // Only the information_schema prefix, in any case, followed by a plain view name maps to
        // the upper-case view; trailing text or a bare name gives null.
        Assert.Equal(sicht, Normschema.Sicht(sammlung));
    }
}
