using System.Globalization;

namespace Wellavik.Data.Ksql;

/// <summary>
/// Ein Wert vom Typ <c>INTERVAL</c>: Monate (Jahr-Monat) und eine Zeitspanne (Tag-Sekunde). Die
/// Textform ist die der SQL-Norm: <c>J-M</c>, <c>T HH:MM:SS[.fffffff]</c> oder beides, mit Leerraum
/// getrennt, jeweils mit einem führenden Vorzeichen.
/// </summary>
public readonly struct KsqlInterval : IEquatable<KsqlInterval>
{
    public KsqlInterval(int months, TimeSpan time)
    {
        Months = months;
        Time = time;
    }

    /// <summary>Der Jahr-Monat-Teil in Monaten.</summary>
    public int Months { get; }

    /// <summary>Der Tag-Sekunde-Teil.</summary>
    public TimeSpan Time { get; }

    /// <summary>Liest die Textform eines Intervalls.</summary>
    /// <exception cref="FormatException">Der Text ist kein Intervall.</exception>
    public static KsqlInterval Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var teile = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var monate = 0;
        var zeit = TimeSpan.Zero;
        var i = 0;
        // Ein Jahr-Monat-Teil steht vorn und hat ein Minus zwischen zwei Zahlen, aber keinen Doppelpunkt.
        if (i < teile.Length && !teile[i].Contains(':', StringComparison.Ordinal) && teile[i].IndexOf('-', 1) > 0)
            monate = JahrMonat(teile[i++], text);
        if (i < teile.Length)
        {
            var minus = teile[i].StartsWith('-');
            var tage = 0;
            if (!teile[i].Contains(':', StringComparison.Ordinal))
            {
                tage = Zahl(teile[i++].TrimStart('+', '-'), text);
                if (i >= teile.Length) throw Kaputt(text);
            }
            else if (minus || teile[i].StartsWith('+'))
                teile[i] = teile[i][1..];
            if (!TimeSpan.TryParseExact(teile[i++], [@"h\:m\:s", @"h\:m\:s\.FFFFFFF"], CultureInfo.InvariantCulture, out var uhr))
                throw Kaputt(text);
            zeit = TimeSpan.FromDays(tage) + uhr;
            if (minus) zeit = -zeit;
        }
        if (i != teile.Length || teile.Length == 0) throw Kaputt(text);
        return new KsqlInterval(monate, zeit);
    }

    private static int JahrMonat(string teil, string text)
    {
        var minus = teil.StartsWith('-');
        var ohne = teil.TrimStart('+', '-');
        var strich = ohne.IndexOf('-');
        if (strich <= 0) throw Kaputt(text);
        var monate = Zahl(ohne[..strich], text) * 12 + Zahl(ohne[(strich + 1)..], text);
        return minus ? -monate : monate;
    }

    private static int Zahl(string text, string ganz)
        => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var zahl) ? zahl : throw Kaputt(ganz);

    private static FormatException Kaputt(string text) => new($"„{text}“ ist kein Intervall.");

    /// <summary>Der Tag-Sekunde-Teil als <see cref="TimeSpan"/>; ein Intervall mit Monaten lässt sich nicht wandeln.</summary>
    public static explicit operator TimeSpan(KsqlInterval intervall)
        => intervall.Months == 0
            ? intervall.Time
            : throw new InvalidCastException("Ein Intervall mit Monaten ist keine Zeitspanne.");

    /// <inheritdoc />
    public bool Equals(KsqlInterval other) => Months == other.Months && Time == other.Time;

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is KsqlInterval other && Equals(other);

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(Months, Time);

    public static bool operator ==(KsqlInterval links, KsqlInterval rechts) => links.Equals(rechts);

    public static bool operator !=(KsqlInterval links, KsqlInterval rechts) => !links.Equals(rechts);

    /// <summary>Die Textform, die <see cref="Parse"/> wieder liest.</summary>
    public override string ToString()
    {
        var jm = Months < 0 ? "-" : string.Empty;
        jm += string.Create(CultureInfo.InvariantCulture, $"{Math.Abs(Months) / 12}-{Math.Abs(Months) % 12}");
        if (Time == TimeSpan.Zero && Months != 0) return jm;
        var betrag = Time.Duration();
        var ts = (Time < TimeSpan.Zero ? "-" : string.Empty)
                 + string.Create(CultureInfo.InvariantCulture, $"{betrag.Days} {betrag.Hours:00}:{betrag.Minutes:00}:{betrag.Seconds:00}")
                 + (betrag.Ticks % TimeSpan.TicksPerSecond == 0 ? string.Empty : "." + (betrag.Ticks % TimeSpan.TicksPerSecond).ToString("0000000", CultureInfo.InvariantCulture).TrimEnd('0'));
        return Months == 0 ? ts : jm + " " + ts;
    }
}
