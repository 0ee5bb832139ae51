using System.Buffers;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace Wellavik.Data.Ksql.Profil;

/// <summary>Die Normschemensichten für GetSchema und MetaDataCollections.</summary>
internal static class Normschema
{
    public const string Praefix = "INFORMATION_SCHEMA.";

    /// <summary>Der Sichtname hinter dem Präfix in Großschreibung, falls dahinter ein bloßer Name aus Buchstaben und Unterstrichen steht; sonst null.</summary>
    public static string? Sicht(string sammlung)
    {
        // The prefix matches in any case, and the name after it is upper-cased, so
        // "information_schema.tables" gives "TABLES".
        if (!sammlung.StartsWith(Praefix, StringComparison.OrdinalIgnoreCase)) return null;
        var name = sammlung[Praefix.Length..].ToUpperInvariant();
        // Only 1 to 128 characters from A–Z and underscore pass, because Hole puts the name
        // straight into the query text. Anything else gives null.
        return name.Length is > 0 and <= 128 && name.AsSpan().IndexOfAnyExcept(Namenszeichen) < 0 ? name : null;
    }

    /// <summary>Der Sicht ihre Zeilen, nach den Einschränkungen gefiltert. Eine Einschränkung, die null ist, filtert nicht.</summary>
    public static DataTable Hole(KsqlConnection verbindung, string sicht, string[]? einschraenkungen)
    {
        // Restrictions are positional (catalog, schema, name), and a shorter array filters only on
        // the leading ones.
        if (einschraenkungen is not null && einschraenkungen.Length > 3)
            throw new ArgumentException($"Die Sammlung {Praefix}{sicht} hat drei Einschränkungen (Catalog, Schema, Name), gegeben sind {einschraenkungen.Length}.", nameof(einschraenkungen));
        // Hole repeats the character check for callers that skip Sicht. Lower-case names fail
        // here, since only Sicht upper-cases.
        if (sicht.AsSpan().IndexOfAnyExcept(Namenszeichen) >= 0)
            throw new ArgumentException($"Die Sicht {sicht} ist kein bloßer Name.", nameof(sicht));

        var tabelle = new DataTable(Praefix + sicht) { Locale = CultureInfo.InvariantCulture };

        // The whole view is read. Restrictions never enter the query; Passt applies them row by
        // row.
        using var befehl = new KsqlCommand($"SELECT * FROM {Praefix}{sicht}", verbindung);
        using var leser = befehl.ExecuteReader();

        for (var i = 0; i < leser.FieldCount; i++)
            tabelle.Columns.Add(leser.GetName(i), leser.GetFieldType(i));

        // Each restriction maps to the first column ending in its suffix, e.g. TABLE_SCHEMA in
        // TABLES, except Name in SCHEMATA, which maps to SCHEMA_NAME. A value of -1 turns that
        // filter off, for a null restriction or when no column has the suffix.
        var spalten = new int[einschraenkungen?.Length ?? 0];
        for (var i = 0; i < spalten.Length; i++)
            spalten[i] = einschraenkungen![i] is null ? -1 : Spalte(tabelle, sicht == "SCHEMATA" && i == 2 ? "SCHEMA_NAME" : Endungen[i]);

        var werte = new object[leser.FieldCount];
        while (leser.Read())
        {
            leser.GetValues(werte);
            // Without restrictions spalten is empty, so Passt never touches the null array.
            if (Passt(werte, spalten, einschraenkungen!))
                tabelle.Rows.Add(werte);
        }

        return tabelle;
    }

    private static bool Passt(object[] werte, int[] spalten, string[] einschraenkungen)
    {
        // This is an exact match that ignores case, with no wildcards. A non-string value such as
        // DBNull never matches a set restriction.
        for (var i = 0; i < spalten.Length; i++)
            if (spalten[i] >= 0 && !string.Equals(werte[spalten[i]] as string, einschraenkungen[i], StringComparison.OrdinalIgnoreCase))
                return false;
        return true;
    }

    /// <summary>Die Sammlungen, mit MetaDataCollections abzurufen: nur die genormten Sichten, eine je Sammlung.</summary>
    public static DataTable MitSammlungen(DataTable sammlungen)
    {
        foreach (var sicht in Sichten)
            sammlungen.Rows.Add(Praefix + sicht, Einschraenkungen.Length, 3);
        return sammlungen;
    }

    /// <summary>Die einschränkbaren Spalten ihrer Sammlungen, alle Einschränkungen.</summary>
    public static DataTable MitEinschraenkungen(DataTable tabelle)
    {
        // Restriction numbers start at 1, in the order Hole reads the restrictions array.
        foreach (var sicht in Sichten)
            for (var i = 0; i < Einschraenkungen.Length; i++)
                tabelle.Rows.Add(Praefix + sicht, Einschraenkungen[i], "@" + Einschraenkungen[i], null, i + 1);

        return tabelle;
    }

    /// <summary>Die Spalte, deren Name <i>endung</i> hat, falls eine da ist.</summary>
    private static int Spalte(DataTable tabelle, string endung)
    {
        for (var i = 0; i < tabelle.Columns.Count; i++)
            if (tabelle.Columns[i].ColumnName.EndsWith(endung, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    /// <summary>Die genormten Sichten – jede eine Sammlung.</summary>
    public static readonly string[] Sichten =
{
        "ADMINISTRABLE_ROLE_AUTHORIZATIONS", "APPLICABLE_ROLES", "ATTRIBUTES", "CHARACTER_SETS", "CHECK_CONSTRAINT_ROUTINE_USAGE", "CHECK_CONSTRAINTS", "COLLATION_CHARACTER_SET_APPLICABILITY", "COLLATIONS",
        "COLUMN_COLUMN_USAGE", "COLUMN_DOMAIN_USAGE", "COLUMN_OPTIONS", "COLUMN_PRIVILEGES", "COLUMN_UDT_USAGE", "COLUMNS", "CONSTRAINT_COLUMN_USAGE", "CONSTRAINT_TABLE_USAGE", "DATA_TYPE_PRIVILEGES", "DOMAIN_CONSTRAINTS",
        "DOMAIN_UDT_USAGE", "DOMAINS", "ELEMENT_TYPES", "ENABLED_ROLES", "FOREIGN_DATA_WRAPPER_OPTIONS", "FOREIGN_DATA_WRAPPERS", "FOREIGN_SERVER_OPTIONS", "FOREIGN_SERVERS",
        "FOREIGN_TABLE_OPTIONS", "FOREIGN_TABLES", "INFORMATION_SCHEMA_CATALOG_NAME", "KEY_COLUMN_USAGE", "PARAMETERS", "REFERENTIAL_CONSTRAINTS", "ROLE_COLUMN_GRANTS", "ROLE_ROUTINE_GRANTS",
        "ROLE_TABLE_GRANTS", "ROLE_UDT_GRANTS", "ROLE_USAGE_GRANTS", "ROUTINE_COLUMN_USAGE", "ROUTINE_PRIVILEGES", "ROUTINE_ROUTINE_USAGE", "ROUTINE_SEQUENCE_USAGE", "ROUTINE_TABLE_USAGE", "ROUTINES",
        "SCHEMATA", "SEQUENCES", "TABLE_CONSTRAINTS", "TABLE_PRIVILEGES", "TABLES", "TRANSFORMS", "TRIGGERED_UPDATE_COLUMNS", "TRIGGERS", "UDT_PRIVILEGES", "USAGE_PRIVILEGES", "USER_DEFINED_TYPES",
        "USER_MAPPING_OPTIONS", "USER_MAPPINGS", "VIEW_COLUMN_USAGE", "VIEW_ROUTINE_USAGE", "VIEW_TABLE_USAGE", "VIEWS",
    };

    private static readonly string[] Einschraenkungen = { "Catalog", "Schema", "Name" };
    private static readonly string[] Endungen = { "_CATALOG", "_SCHEMA", "_NAME" };
    private static readonly SearchValues<char> Namenszeichen = SearchValues.Create("ABCDEFGHIJKLMNOPQRSTUVWXYZ_");
}
