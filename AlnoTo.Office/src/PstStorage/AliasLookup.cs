/*
 * Maps names to lists of aliases in both directions, using one static table of 31 pairs built once
 * from the Localization.StringTable getters. GetFirstAlias goes from a name to the first string in
 * its alias array, and GetCanonicalName goes from any alias back to its name. Both scan the table
 * in order with an ordinal, case-insensitive comparison and return null when nothing matches. The
 * class keeps no other state, so the two lookups can be called in any order.
 */
using System;
using System.Linq;

namespace PstStorage;

/// <summary>
/// Static and stateless apart from the read-only table, so callers need no instance and no setup
/// call.
/// </summary>
internal static class AliasLookup
{
	/// <summary>
	/// Each pair holds a name (Item1) and its alias array (Item2), and every array has at least one
	/// element. Order matters: the first alias of each array is what GetFirstAlias returns, and
	/// earlier pairs win in both lookups when strings repeat. The pair keyed by GetString424 also
	/// lists its own key second in its array, so GetCanonicalName maps that key back to itself.
	/// </summary>
	private static readonly (string, string[])[] aliasTable = new(string, string[])[31]
	{
		(Localization.StringTable.GetString361(), new string[16]
		{
			Localization.StringTable.GetString362(),
			Localization.StringTable.GetString363(),
			Localization.StringTable.GetString364(),
			Localization.StringTable.GetString365(),
			Localization.StringTable.GetString366(),
			Localization.StringTable.GetString367(),
			Localization.StringTable.GetString368(),
			Localization.StringTable.GetString369(),
			Localization.StringTable.GetString370(),
			Localization.StringTable.GetString371(),
			Localization.StringTable.GetString372(),
			Localization.StringTable.GetString373(),
			Localization.StringTable.GetString374(),
			Localization.StringTable.GetString375(),
			Localization.StringTable.GetString376(),
			Localization.StringTable.GetString377()
		}),
		(Localization.StringTable.GetString378(), new string[4]
		{
			Localization.StringTable.GetString379(),
			Localization.StringTable.GetString380(),
			Localization.StringTable.GetString381(),
			Localization.StringTable.GetString382()
		}),
		(Localization.StringTable.GetString383(), new string[7]
		{
			Localization.StringTable.GetString384(),
			Localization.StringTable.GetString385(),
			Localization.StringTable.GetString386(),
			Localization.StringTable.GetString387(),
			Localization.StringTable.GetString388(),
			Localization.StringTable.GetString389(),
			Localization.StringTable.GetString390()
		}),
		(Localization.StringTable.GetString391(), new string[4]
		{
			Localization.StringTable.GetString392(),
			Localization.StringTable.GetString393(),
			Localization.StringTable.GetString394(),
			Localization.StringTable.GetString395()
		}),
		(Localization.StringTable.GetString396(), new string[7]
		{
			Localization.StringTable.GetString397(),
			Localization.StringTable.GetString398(),
			Localization.StringTable.GetString399(),
			Localization.StringTable.GetString400(),
			Localization.StringTable.GetString401(),
			Localization.StringTable.GetString402(),
			Localization.StringTable.GetString403()
		}),
		(Localization.StringTable.GetString404(), new string[3]
		{
			Localization.StringTable.GetString405(),
			Localization.StringTable.GetString406(),
			Localization.StringTable.GetString407()
		}),
		(Localization.StringTable.GetString408(), new string[7]
		{
			Localization.StringTable.GetString409(),
			Localization.StringTable.GetString410(),
			Localization.StringTable.GetString411(),
			Localization.StringTable.GetString412(),
			Localization.StringTable.GetString413(),
			Localization.StringTable.GetString414(),
			Localization.StringTable.GetString415()
		}),
		(Localization.StringTable.GetString416(), new string[1] { Localization.StringTable.GetString417() }),
		(Localization.StringTable.GetString418(), new string[1] { Localization.StringTable.GetString419() }),
		(Localization.StringTable.GetString420(), new string[1] { Localization.StringTable.GetString421() }),
		(Localization.StringTable.GetString422(), new string[1] { Localization.StringTable.GetString423() }),
		(Localization.StringTable.GetString424(), new string[6]
		{
			Localization.StringTable.GetString425(),
			Localization.StringTable.GetString424(),
			Localization.StringTable.GetString426(),
			Localization.StringTable.GetString427(),
			Localization.StringTable.GetString428(),
			Localization.StringTable.GetString429()
		}),
		(Localization.StringTable.GetString430(), new string[3]
		{
			Localization.StringTable.GetString431(),
			Localization.StringTable.GetString432(),
			Localization.StringTable.GetString433()
		}),
		(Localization.StringTable.GetString434(), new string[2]
		{
			Localization.StringTable.GetString435(),
			Localization.StringTable.GetString436()
		}),
		(Localization.StringTable.GetString437(), new string[2]
		{
			Localization.StringTable.GetString438(),
			Localization.StringTable.GetString439()
		}),
		(Localization.StringTable.GetString440(), new string[1] { Localization.StringTable.GetString441() }),
		(Localization.StringTable.GetString442(), new string[2]
		{
			Localization.StringTable.GetString443(),
			Localization.StringTable.GetString444()
		}),
		(Localization.StringTable.GetString445(), new string[1] { Localization.StringTable.GetString446() }),
		(Localization.StringTable.GetString447(), new string[1] { Localization.StringTable.GetString448() }),
		(Localization.StringTable.GetString449(), new string[1] { Localization.StringTable.GetString450() }),
		(Localization.StringTable.GetString451(), new string[1] { Localization.StringTable.GetString452() }),
		(Localization.StringTable.GetString453(), new string[1] { Localization.StringTable.GetString454() }),
		(Localization.StringTable.GetString455(), new string[1] { Localization.StringTable.GetString456() }),
		(Localization.StringTable.GetString457(), new string[2]
		{
			Localization.StringTable.GetString458(),
			Localization.StringTable.GetString459()
		}),
		(Localization.StringTable.GetString460(), new string[1] { Localization.StringTable.GetString461() }),
		(Localization.StringTable.GetString462(), new string[2]
		{
			Localization.StringTable.GetString463(),
			Localization.StringTable.GetString464()
		}),
		(Localization.StringTable.GetString465(), new string[1] { Localization.StringTable.GetString466() }),
		(Localization.StringTable.GetString467(), new string[1] { Localization.StringTable.GetString468() }),
		(Localization.StringTable.GetString469(), new string[2]
		{
			Localization.StringTable.GetString470(),
			Localization.StringTable.GetString471()
		}),
		(Localization.StringTable.GetString472(), new string[1] { Localization.StringTable.GetString473() }),
		(Localization.StringTable.GetString474(), new string[1] { Localization.StringTable.GetString475() })
	};

	/// <summary>
	/// Returns the first alias of the pair whose name equals s, ignoring case, or null when no name
	/// matches.
	/// </summary>
	public static string GetFirstAlias(string s)
	{
		(string, string[]) match = Array.Find(aliasTable, delegate((string, string[]) e)
		{
			(string, string[]) candidate = e;
			// A null s never equals a name here, so it falls through to the no-match path and
			// yields null instead of throwing.
			return candidate.Item1.Equals(s, StringComparison.OrdinalIgnoreCase);
		});
		(string, string[]) entry = ((match.Item2 == null) ? default((string, string[])) : match);
		// Array.Find returns the default tuple (null, null) when no pair matches, so a missing
		// name shows up as a null alias array.
		string alias;
		// The length check also covers an empty alias array, which would otherwise throw on index
		// 0. None of the shown pairs has an empty array.
		if (entry.Item2 != null && entry.Item2.Length >= 1)
		{
			// Only the first alias is returned. For a name whose array has sixteen entries, the
			// other fifteen are reachable only through GetCanonicalName.
			alias = entry.Item2[0];
		}
		else
		{
			// Null means both "name not in the table" and "name has no aliases"; callers cannot
			// tell these apart.
			alias = null;
		}
		// A single exit returns whichever value the branch above chose.
		return alias;
	}

	/// <summary>
	/// Reverse lookup: returns the name of the first pair whose alias array contains s, ignoring
	/// case, or null when no array contains it.
	/// </summary>
	public static string GetCanonicalName(string s)
	{
		// Calling e.Item2.Contains is valid only because every pair has a non-null array; a pair
		// added with a null array would throw here. With no match, Find yields the default tuple,
		// so Item1 is null and that null is returned.
		return Array.Find(aliasTable, (((string, string[]) e) => e.Item2.Contains<string>(s, StringComparer.OrdinalIgnoreCase))).Item1 ?? null;
	}
}
