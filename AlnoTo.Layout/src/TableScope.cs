using AlnoTo.Fonts;
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

public enum TableScope
{
    /// <summary>Header names the Row.</summary>
    Row,
    /// <summary>Header names the Column.</summary>
    Column,
    /// <summary>Header names both.</summary>
    Both,
}
