using System.Collections.Generic;

namespace Entities;

/// <summary>
/// Represents one HTML token produced by the tokenizer.
/// </summary>
/// <param name="Kind">The token kind.</param>
/// <param name="Name">The element name for element tokens; otherwise empty.</param>
/// <param name="Value">The decoded text for character data; the raw text for comment and doctype tokens.</param>
/// <param name="Attributes">The attributes in source order; decoded names, decoded values.</param>
/// <param name="SelfClosing">Whether the tag was explicitly marked self-closing with <c>/&gt;</c>.</param>
internal readonly record struct HtmlToken(Tone Kind, string Name, string Value, IReadOnlyList<KeyValuePair<string, string>> Attributes, bool SelfClosing);
