using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout;

/// <summary>
/// Walks and validates a named style's <c>BasedOn</c> parent chain, shared by the
/// character and paragraph style sets. A malformed chain (a self-loop, a cycle, an
/// unrealistically deep chain) must never hang the pass — it fails fast with an
/// explanatory exception instead.
/// </summary>
public static class LayoutStyleChain
{
	/// <summary>
	/// Deepest <c>BasedOn</c> chain accepted before a styled-text pass rejects the
	/// input as malformed.
	/// </summary>
	public const int MaxChainLength = 100;

	/// <summary>
	/// Builds the ancestor-to-descendant chain for <paramref name="start"/> by following
	/// <paramref name="basedOn"/> (which returns a style's parent name, or null when there is
	/// none) until it terminates naturally, reversed so the listed style's own definition is
	/// applied last. The walk stops defensively once it passes <see cref="MaxChainLength"/>
	/// entries.
	/// </summary>
	public static List<string> BuildChain(string start, Func<string, string?> basedOn)
	{
		List<string> chain = new();
		for (string? current = start; current is not null; current = basedOn(current))
		{
			chain.Add(current);
			// The check comes after the Add, so up to MaxChainLength + 1 (101) names are returned.
			// A cyclic chain is cut there instead of looping.
			if (chain.Count > MaxChainLength)
			{
				break;
			}
		}
		// Reversed so the root ancestor comes first and start comes last.
		chain.Reverse();
		return chain;
	}

	/// <summary>
	/// Fails fast when following <paramref name="basedOn"/> starting at <paramref name="start"/>
	/// would loop forever or pass <see cref="MaxChainLength"/> entries —
	/// <paramref name="kind"/> ("paragraph"/"character") names the failing chain set in the
	/// thrown message.
	/// </summary>
	public static void EnsureNoCycle(string start, Func<string, string?> basedOn, string kind)
	{
		List<string> visited = new() { start };
		// visited keeps the walk order for the message, and seen provides the repeat test.
		HashSet<string> seen = new(StringComparer.Ordinal) { start };
		for (string? current = basedOn(start); current is not null; current = basedOn(current))
		{
			visited.Add(current);
			// A self-loop is caught on the first step: A based on A reports "A -> A", and A -> B
			// -> A reports "A -> B -> A".
			if (!seen.Add(current))
			{
				string chainText = string.Join(" -> ", visited);
				throw new ArgumentException(
					$"Iota {kind} style '{start}' has an invalid BasedOn cycle ({chainText}) and was rejected so the styled-text pass does not stall.",
					nameof(basedOn));
			}
			// start counts toward the length, so a chain of 100 names passes and the 101st name
			// throws. A repeated name is reported as a cycle first.
			if (visited.Count > MaxChainLength)
			{
				throw new ArgumentException(
					$"Iota {kind} style '{start}' exceeds the maximum BasedOn chain length of {MaxChainLength} and was rejected so the styled-text pass does not stall.",
					nameof(basedOn));
			}
		}
	}

	/// <summary>
	/// The styled-text pass's unknown-style error message — paragraph/character kind, the
	/// offending name, and every defined style sorted ordinally.
	/// </summary>
	public static string UnknownStyleMessage(string kind, string name, IEnumerable<string> known)
	{
		string knownText = string.Join(", ", known.OrderBy(n => n, StringComparer.Ordinal));
		// An empty set of defined styles prints "(none)" rather than nothing.
		return $"The {kind} style '{name}' is not defined. Defined {kind} styles: {(knownText.Length == 0 ? "(none)" : knownText)}.";
	}
}
