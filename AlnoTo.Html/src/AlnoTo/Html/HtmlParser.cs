/*
 * Builds a node tree from markup in one pass: tokens from HtmlTokenizer first go through an
 * insertion mode that creates the root, head and body elements when first needed, then are
 * dispatched as text, start tags or end tags. All routines share two structures: a stack of open
 * elements, whose last item receives new nodes, and a list of active formatting elements in which
 * null entries act as markers. Start tags pass implicit-closing, foster-parenting and depth checks
 * before an element is attached. End tags pop the stack, or for formatting names run an adoption
 * routine that clones and re-parents nodes. Character, element, depth and attribute limits from
 * HtmlLimits cut work short and are reported to the finding collector.
 */
using App.Strings;
using Entities;

namespace AlnoTo.Html;

/// <summary>
/// Recovering HTML5-style parser. Builds a document tree from markup subject to resource limits.
/// Returns as much structure as recoverable; never throws on malformed input.
/// </summary>
public static class HtmlParser
{
	/// <summary>
	/// Names that UnclosedConstructs leaves out when it lists elements left open by an end tag.
	/// </summary>
	private static readonly HashSet<string> SyntheticElements = new(StringComparer.Ordinal) { StringTable.GetString32(), StringTable.GetString4317(), StringTable.GetString4347(), StringTable.GetString4329(), StringTable.GetString4332(), StringTable.GetString4333(), StringTable.GetString4334(), StringTable.GetString4392(), StringTable.GetString4393(), StringTable.GetString4394(), StringTable.GetString4395(), StringTable.GetString4370(), StringTable.GetString4380(), StringTable.GetString4378(), StringTable.GetString4369(), StringTable.GetString4379(), StringTable.GetString4330(), StringTable.GetString4318(), StringTable.GetString4319() };
	/// <summary>
	/// Names handled as formatting: their start tags first reopen closed formatting elements and
	/// are then pushed onto the formatting list, and their end tags go through AdoptionEndTag.
	/// </summary>
	private static readonly HashSet<string> Formatting = new(StringComparer.Ordinal) { StringTable.GetString4396(), StringTable.GetString4397(), StringTable.GetString4398(), StringTable.GetString4302(), StringTable.GetString4349(), StringTable.GetString124(), StringTable.GetString4399(), StringTable.CachedString4400(), StringTable.CachedString4401(), StringTable.CachedString4402(), StringTable.CachedString4403(), StringTable.GetString4348(), StringTable.CachedString4404(), StringTable.CachedString4405() };
	/// <summary>
	/// An open element with one of these names adds a null marker to the formatting list, and its
	/// end tag clears the list back to that marker.
	/// </summary>
	private static readonly HashSet<string> FormattingMarkerStarters = new(StringComparer.Ordinal) { StringTable.GetString4318(), StringTable.GetString4319(), StringTable.GetString4380(), StringTable.CachedString4406(), StringTable.CachedString4407(), StringTable.CachedString4408(), StringTable.GetString57() };
	/// <summary>
	/// Names AdoptionEndTag accepts as the furthest block above a formatting element.
	/// </summary>
	private static readonly HashSet<string> Special = new(StringComparer.Ordinal) { StringTable.GetString4342(), StringTable.GetString4341(), StringTable.GetString4339(), StringTable.GetString4337(), StringTable.GetString4347(), StringTable.GetString206(), StringTable.CachedString4409(), StringTable.CachedString4410(), StringTable.GetString4333(), StringTable.GetString4335(), StringTable.GetString4331(), StringTable.GetString4332(), StringTable.CachedString4411(), StringTable.GetString4338(), StringTable.GetString4345(), StringTable.GetString4344(), StringTable.GetString4381(), StringTable.GetString4323(), StringTable.GetString4324(), StringTable.GetString4325(), StringTable.GetString4326(), StringTable.GetString4327(), StringTable.GetString4328(), StringTable.GetString4343(), StringTable.CachedString4412(), StringTable.GetString47(), StringTable.GetString32(), StringTable.GetString4329(), StringTable.GetString4346(), StringTable.CachedString4413(), StringTable.GetString4336(), StringTable.GetString4321(), StringTable.GetString4334(), StringTable.GetString220(), StringTable.GetString4340(), StringTable.CachedString4414(), StringTable.GetString198(), StringTable.GetString4369(), StringTable.GetString4318(), StringTable.GetString4379(), StringTable.GetString4319(), StringTable.GetString4378(), StringTable.GetString4330(), StringTable.GetString4320(), StringTable.GetString4380(), StringTable.GetString45(), StringTable.GetString4370(), StringTable.GetString48(), StringTable.GetString44() };
	/// <summary>
	/// Names at which IsInScope stops searching down the stack.
	/// </summary>
	private static readonly HashSet<string> Scope = new(StringComparer.Ordinal) { StringTable.CachedString4406(), StringTable.GetString4380(), StringTable.GetString32(), StringTable.GetString198(), StringTable.GetString4318(), StringTable.GetString4319(), StringTable.CachedString4408(), StringTable.CachedString4407(), StringTable.GetString57() };
	/// <summary>
	/// Start tags with these names are dropped unless InTable finds an open table element.
	/// </summary>
	private static readonly HashSet<string> IgnoredStartTags = new(StringComparer.Ordinal) { StringTable.GetString4380(), StringTable.GetString45(), StringTable.GetString4370(), StringTable.GetString4369(), StringTable.GetString4318(), StringTable.GetString4379(), StringTable.GetString4319(), StringTable.GetString4378(), StringTable.GetString4330() };

	/// <summary>
	/// Parses <paramref name="markup" /> into a document tree.
	/// </summary>
	/// <param name="markup">The raw HTML fragment.</param>
	/// <param name="limits">Resource limits applied during parsing.</param>
	/// <param name="findings">Collector for non-fatal findings (unclosed tags, dropped content, etc.).</param>
	/// <returns>The document root node. Never null.</returns>
	public static HtmlNode Parse(string markup, HtmlLimits limits, HtmlFindingCollector findings)
	{
		// Null arguments throw; oversized input and limit hits below are reported as findings
		// instead.
		ArgumentNullException.ThrowIfNull(markup);
		ArgumentNullException.ThrowIfNull(limits);
		ArgumentNullException.ThrowIfNull(findings);

		// Example: with MaxCharacters 1000, a 1500-character string gets one warning and only its
		// first 1000 characters are tokenized.
		if (markup.Length > limits.MaxCharacters)
		{
			findings.Add(HtmlFindingSeverity.Warning, StringTable.GetString4361(), StringTable.GetString4362() + limits.MaxCharacters + StringTable.GetString4363() + StringTable.GetString4364(), null);
			// Hard-cut at the character limit; the remainder is intentionally not parsed.
			markup = markup.Substring(0, limits.MaxCharacters);
		}

		// The root, head and body elements are created lazily by the mode handling below, or at
		// the end if the input never required them.
		HtmlNode document = new(HtmlNodeKind.Document, StringTable.GetString35(), StringTable.GetString35());
		HtmlTokenizer tokenizer = new(markup);
		// The last item of stack is the current insertion point; formatting may hold null markers
		// between element entries.
		List<HtmlNode> stack = [];
		List<HtmlNode?> formatting = [];
		InsertionMode mode = InsertionMode.Initial;
		// Every created element counts, the implied root, head and body included, but the limit is
		// checked only before start tags.
		int elementCount = 0;
		bool elementLimitReached = false;

		HtmlNode? html = null;
		HtmlNode? head = null;
		HtmlNode? body = null;

		while (true)
		{
			HtmlToken token = tokenizer.Next();
			// This token kind ends the loop; the two kinds checked next are skipped without
			// touching the tree.
			if (token.GetKind() == Tone.TertiaryAlt)
			{
				break;
			}

			if (token.GetKind() == Tone.Tertiary || token.GetKind() == Tone.SecondaryAlt)
			{
				continue;
			}

			// The first token that is not whitespace-only text creates the root element. If that
			// token is the root's own start tag, its attributes are copied and it is consumed;
			// otherwise it falls through to the head step.
			if (mode == InsertionMode.Initial)
			{
				if (IsIgnorable(token))
				{
					continue;
				}

				html = new HtmlNode(HtmlNodeKind.Element, StringTable.GetString32(), StringTable.GetString35());
				elementCount++;
				document.AddChild(html);
				stack.Add(html);
				mode = InsertionMode.BeforeHead;

				if (token.GetKind() == Tone.PrimaryAlt && token.GetName() == StringTable.GetString32())
				{
					AddAttributes(html, token, limits);
					continue;
				}
			}

			// The head element is created the same way, and a non-matching token falls through to
			// the head checks that follow.
			if (mode == InsertionMode.BeforeHead)
			{
				if (IsIgnorable(token))
				{
					continue;
				}

				head = new HtmlNode(HtmlNodeKind.Element, StringTable.GetString4317(), StringTable.GetString35());
				elementCount++;
				html!.AddChild(head);
				stack.Add(head);
				mode = InsertionMode.InHead;

				if (token.GetKind() == Tone.PrimaryAlt && token.GetName() == StringTable.GetString4317())
				{
					AddAttributes(head, token, limits);
					continue;
				}
			}

			// True when an element opened inside head, such as one from HeadOnly, is on top; the
			// head checks are then skipped so its content and end tag reach the switch directly.
			bool inEarlyHead = mode == InsertionMode.InHead && stack.Count > 0 && !ReferenceEquals(stack[stack.Count - 1], head);

			if (mode == InsertionMode.InHead && !inEarlyHead)
			{
				if (IsIgnorable(token))
				{
					continue;
				}

				// A HeadOnly start tag keeps the head open and reaches HandleStartTag with head on
				// top, so the element lands inside head.
				bool headTagEarly = token.GetKind() == Tone.PrimaryAlt && HtmlTags.HeadOnly.Contains(token.GetName());
				if (token.GetKind() == Tone.Secondary && token.GetName() == StringTable.GetString4317())
				{
					PopUntil(stack, head!);
					mode = InsertionMode.AfterHead;
					continue;
				}

				// Any other token closes head implicitly and falls through to AfterHead, where the
				// same token creates body.
				if (!headTagEarly)
				{
					PopUntil(stack, head!);
					mode = InsertionMode.AfterHead;
				}
			}

			if (mode == InsertionMode.AfterHead)
			{
				// A HeadOnly start tag after head was closed pushes head back onto the stack; the
				// next token that is not head content pops it again through the head checks.
				if (token.GetKind() == Tone.PrimaryAlt && HtmlTags.HeadOnly.Contains(token.GetName()))
				{
					stack.Add(head!);
					mode = InsertionMode.InHead;
				}
				else
				{
					if (IsIgnorable(token))
					{
						continue;
					}

					// The first other non-whitespace token creates body, and all later tokens
					// reach the switch with mode InBody.
					body = new HtmlNode(HtmlNodeKind.Element, StringTable.GetString4347(), StringTable.GetString35());
					elementCount++;
					html!.AddChild(body);
					stack.Add(body);
					mode = InsertionMode.InBody;

					if (token.GetKind() == Tone.PrimaryAlt && token.GetName() == StringTable.GetString4347())
					{
						AddAttributes(body, token, limits);
						continue;
					}
				}
			}

			// The kinds are handled as text, start tag and end tag, in that order.
			switch (token.GetKind())
			{
				case Tone.Primary:
					InsertText(stack, formatting, token.GetValue());
					break;

				case Tone.PrimaryAlt:
					// Example: with MaxElements 3, a first tag like a div creates root, head and
					// body (count 3) in the mode steps, then this check sets the flag and the loop
					// ends without inserting it.
					if (elementCount >= limits.MaxElements)
					{
						elementLimitReached = true;
					}
					else
					{
						HandleStartTag(token, stack, formatting, tokenizer, limits, findings, html, head, body, ref elementCount);
					}

					break;

				case Tone.Secondary:
					HandleEndTag(token, stack, formatting, findings, ref elementCount, tokenizer.GetLineNumber(tokenizer.GetCursor()));
					break;
			}

			if (elementLimitReached)
			{
				break;
			}
		}

		// Guarantees document > root > head, body even for empty input; these late elements are
		// attached directly and never pushed on the stack.
		if (html is null)
		{
			html = PushElement(document, StringTable.GetString32(), ref elementCount);
		}

		if (head is null)
		{
			head = PushElement(html, StringTable.GetString4317(), ref elementCount);
		}

		if (body is null)
		{
			body = PushElement(html, StringTable.GetString4347(), ref elementCount);
		}

		// The warning is recorded after the implied elements are added, so the tree returned is
		// still complete.
		if (elementLimitReached)
		{
			findings.Add(HtmlFindingSeverity.Warning, StringTable.GetString4361(), StringTable.GetString4365() + limits.MaxElements + StringTable.GetString4366() + StringTable.GetString4367(), null);
		}

		return document;
	}

	/// <summary>
	/// Routes a start tag: places it in the current insertion mode, applies misplacement and
	/// implicit-closing rules, and opens an element when the tag is not void or self-closed.
	/// </summary>
	private static void HandleStartTag(HtmlToken token, List<HtmlNode> stack, List<HtmlNode?> formatting, HtmlTokenizer tokenizer, HtmlLimits limits, HtmlFindingCollector findings, HtmlNode? html, HtmlNode? head, HtmlNode? body, ref int elementCount)
	{
		string name = token.GetName();
		// Tags with empty names are dropped.
		if (name.Length == 0)
		{
			return;
		}

		// Repeated root, head or body start tags only merge attributes into the existing element;
		// TryAdd in AddAttributes keeps values already set.
		HtmlNode? insertionParent = name switch
		{
			_ when name == StringTable.GetString32() => html,
			_ when name == StringTable.GetString4317() => head,
			_ when name == StringTable.GetString4347() => body,
			_ => null,
		};
		if (insertionParent is not null)
		{
			AddAttributes(insertionParent, token, limits);
			return;
		}

		// One tag name is rewritten to another before every later check, so it is treated entirely
		// as that name.
		if (name == StringTable.GetString4368())
		{
			name = StringTable.GetString48();
		}

		if (IgnoredStartTags.Contains(name) && !InTable(stack))
		{
			return;
		}

		// Reopening first makes the new formatting element nest inside the reopened clones.
		if (Formatting.Contains(name))
		{
			ReconstructFormatting(stack, formatting);
		}

		// Pops consecutive top elements whose names are in the set and stops at the first one that
		// is not, so a matching element lower down stays open.
		if (HtmlTags.ImplicitlyCloses.TryGetValue(name, out HashSet<string>? closes))
		{
			while (stack.Count > 0 && closes.Contains(stack[stack.Count - 1].Name))
			{
				stack.RemoveAt(stack.Count - 1);
			}
		}
		else if (HtmlTags.ClosesParagraph.Contains(name))
		{
			// Block-starting elements close an open paragraph first.
			for (int i = stack.Count - 1; i >= 0; i--)
			{
				if (stack[i].Name == StringTable.GetString4334())
				{
					stack.RemoveRange(i, stack.Count - i);
					break;
				}

				if (HtmlTags.IsBlock(stack[i].Name))
				{
					break;
				}
			}
		}

		HtmlNode? parent = ResolveInsertionParent(stack, name, findings, out HtmlNode? insertBefore);
		// A null parent happens only with an empty stack; the tag is then dropped.
		if (parent is null)
		{
			return;
		}

		// These two checks insert an implied wrapper between the table element and the new element
		// and push it, so the new element becomes the wrapper's child.
		if (name == StringTable.GetString4330() && parent.Name == StringTable.GetString198())
		{
			parent = PushElement(parent, StringTable.GetString4369(), stack, ref elementCount);
		}

		if (name == StringTable.GetString45() && parent.Name == StringTable.GetString198())
		{
			parent = PushElement(parent, StringTable.GetString4370(), stack, ref elementCount);
		}

		// At the depth limit the tag is dropped with its attributes, and its later content goes to
		// the current top element instead.
		if (stack.Count >= limits.MaxDepth)
		{
			findings.Add(HtmlFindingSeverity.Warning, StringTable.GetString4361(), StringTable.GetString4371() + limits.MaxDepth + StringTable.GetString4372() + StringTable.GetString4373(), null);
			return;
		}

		// Once an element of this name is open, every descendant tag and attribute name is mapped
		// through HtmlSvgSerializer until it closes.
		bool foreign = name == StringTable.GetString4374() || stack.Any(node => string.Equals(node.Name, StringTable.GetString4374(), StringComparison.Ordinal));
		string elementName = foreign ? HtmlSvgSerializer.MapTagName(name) : name;

		HtmlNode element = new(HtmlNodeKind.Element, elementName, StringTable.GetString35());
		elementCount++;
		AddAttributes(element, token, limits, foreign);

		// A non-null insertBefore means the element was foster-parented and must sit just before
		// the open table.
		if (insertBefore is not null)
		{
			parent.InsertChildBefore(element, insertBefore);
		}
		else
		{
			parent.AddChild(element);
		}

		// Void and self-closed elements are attached but never pushed, so they cannot gain
		// children or enter the formatting list.
		if (HtmlTags.IsVoid(name) || token.GetSelfClosing())
		{
			return;
		}

		stack.Add(element);

		if (Formatting.Contains(name))
		{
			PushFormatting(formatting, element);
		}
		else if (FormattingMarkerStarters.Contains(name))
		{
			// The null marker bounds later formatting searches and reconstruction to entries
			// opened after this element.
			formatting.Add(null);
		}

		if (HtmlTags.RawText.Contains(name) || HtmlTags.EscapableRawText.Contains(name))
		{
			// Gives the tokenizer the name of the open raw-text element for reading the content
			// that follows.
			tokenizer.RawTextTag = name;
		}
	}

	/// <summary>
	/// Picks the parent for a new element. Content that is not allowed inside the open table part
	/// is foster-parented: inserted before the nearest open table.
	/// </summary>
	private static HtmlNode? ResolveInsertionParent(List<HtmlNode> stack, string name, HtmlFindingCollector findings, out HtmlNode? insertBefore)
	{
		insertBefore = null;
		if (stack.Count == 0)
		{
			return null;
		}

		HtmlNode open = stack[stack.Count - 1];

		// The top element stays the parent unless it is a table part and the name is not table
		// content. Example: a div start tag while a table row part is on top goes before the
		// table.
		if (!IsTableBodyPart(open.Name) || IsTableContent(name))
		{
			return open;
		}

		HtmlNode? table = InnerMostOpenTable(stack);
		HtmlNode? parent = table?.Parent;
		// With no open table, or a table without a parent, the element goes to the top element as
		// usual.
		if (parent is null)
		{
			return open;
		}

		findings.Add(HtmlFindingSeverity.Info, StringTable.GetString4375(), StringTable.GetString4376() + name + StringTable.GetString4377(), null);
		insertBefore = table;
		return parent;
	}

	/// <summary>
	/// Names of the table parts in which foreign content and non-whitespace text are
	/// foster-parented.
	/// </summary>
	private static bool IsTableBodyPart(string name)
	{
		return name == StringTable.GetString198() || name == StringTable.GetString4378() || name == StringTable.GetString4369() || name == StringTable.GetString4379() || name == StringTable.GetString4330();
	}

	/// <summary>
	/// Whether a tag of the given name may stay inside an open table part without foster parenting.
	/// </summary>
	private static bool IsTableContent(string name)
	{
		return name == StringTable.GetString198()
			|| name == StringTable.GetString4378()
			|| name == StringTable.GetString4369()
			|| name == StringTable.GetString4379()
			|| name == StringTable.GetString38()
			|| name == StringTable.GetString4330()
			|| name == StringTable.GetString4318()
			|| name == StringTable.GetString4319()
			|| name == StringTable.GetString4370()
			|| name == StringTable.GetString57()
			|| name == StringTable.GetString4380()
			|| name == StringTable.GetString45()
			|| name == StringTable.GetString55()
			|| name == StringTable.GetString4381();
	}

	/// <summary>
	/// Finds the open table element nearest the top of the stack. Used for foster parenting.
	/// </summary>
	private static HtmlNode? InnerMostOpenTable(List<HtmlNode> stack)
	{
		for (int i = stack.Count - 1; i >= 0; i--)
		{
			if (stack[i].Name == StringTable.GetString198())
			{
				return stack[i];
			}
		}

		return null;
	}

	/// <summary>
	/// Lists the elements above index loweredFrom, skipping synthetic names; an empty result means
	/// no finding is reported.
	/// </summary>
	private static string UnclosedConstructs(List<HtmlNode> stack, int loweredFrom)
	{
		List<string> unclosed = [];
		for (int i = loweredFrom + 1; i < stack.Count; i++)
		{
			if (!SyntheticElements.Contains(stack[i].Name))
			{
				unclosed.Add(StringTable.CachedString1016() + stack[i].Name + StringTable.CachedString869());
			}
		}

		return string.Join(StringTable.GetString4382(), unclosed);
	}

	private static void HandleEndTag(HtmlToken token, List<HtmlNode> stack, List<HtmlNode?> formatting, HtmlFindingCollector findings, ref int elementCount, int position)
	{
		string name = token.GetName();
		// Empty names and void element names are ignored, since void elements are never pushed.
		if (name.Length == 0 || HtmlTags.IsVoid(name))
		{
			return;
		}

		if (Formatting.Contains(name))
		{
			AdoptionEndTag(name, stack, formatting, findings, position);
			return;
		}

		// The formatting list is cleared back to its last marker whenever such an element is open
		// anywhere on the stack, before the stack is popped.
		if (FormattingMarkerStarters.Contains(name) && IsOpen(stack, name))
		{
			ClearFormattingList(formatting);
		}

		// Closes the nearest open element of that name with everything above it. No scope boundary
		// applies, so the end tag can close through a table. Example: stack root, body, div, span
		// and an end div report span as unclosed and leave body on top.
		for (int i = stack.Count - 1; i >= 0; i--)
		{
			if (stack[i].Name != name)
			{
				continue;
			}

			string unclosed = UnclosedConstructs(stack, i);
			if (unclosed.Length > 0)
			{
				findings.Add(HtmlFindingSeverity.Info, StringTable.GetString4383(), StringTable.GetString4384(), StringTable.GetString4385() + position + StringTable.GetString4386() + name + StringTable.GetString4387() + stack[i].ElementPath() + StringTable.GetString4388() + unclosed);
			}

			stack.RemoveRange(i, stack.Count - i);
			return;
		}

		// The new paragraph is attached but not pushed, so it stays empty; other unmatched end
		// tags are ignored.
		if (name == StringTable.GetString4334() && stack.Count > 0)
		{
			// A stray paragraph end tag inserts a new empty paragraph element.
			HtmlNode p = new(HtmlNodeKind.Element, StringTable.GetString4334(), StringTable.GetString35());
			elementCount++;
			stack[stack.Count - 1].AddChild(p);
			return;
		}
	}

	/// <summary>
	/// Counts entries after the last marker that match in name and attributes. If three already
	/// exist, the earliest is removed, so at most three identical entries follow a marker. Example:
	/// four identical tags in a row leave the last three in the list.
	/// </summary>
	private static void PushFormatting(List<HtmlNode?> formatting, HtmlNode element)
	{
		int matches = 0;
		int earliest = -1;
		for (int i = formatting.Count - 1; i >= 0; i--)
		{
			HtmlNode? entry = formatting[i];
			if (entry is null)
			{
				break;
			}

			if (HasSameNameAndAttributes(entry, element))
			{
				matches++;
				earliest = i;
			}
		}

		if (matches >= 3 && earliest >= 0)
		{
			formatting.RemoveAt(earliest);
		}

		formatting.Add(element);
	}

	/// <summary>
	/// Attribute order does not matter: equal counts plus a lookup of each key prove the sets are
	/// equal.
	/// </summary>
	private static bool HasSameNameAndAttributes(HtmlNode first, HtmlNode second)
	{
		if (!string.Equals(first.Name, second.Name, StringComparison.Ordinal) || first.Attributes.Count != second.Attributes.Count)
		{
			return false;
		}

		foreach ((string key, string value) in first.Attributes)
		{
			if (!second.Attributes.TryGetValue(key, out string? other) || !string.Equals(other, value, StringComparison.Ordinal))
			{
				return false;
			}
		}

		return true;
	}

	private static bool IsOpen(List<HtmlNode> stack, string name)
	{
		for (int i = stack.Count - 1; i >= 0; i--)
		{
			if (stack[i].Name == name)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Pops entries up to and including the last marker, or empties the list if it holds no marker.
	/// </summary>
	private static void ClearFormattingList(List<HtmlNode?> formatting)
	{
		while (formatting.Count > 0)
		{
			HtmlNode? entry = formatting[formatting.Count - 1];
			formatting.RemoveAt(formatting.Count - 1);
			if (entry is null)
			{
				return;
			}
		}
	}

	/// <summary>
	/// Copies name and attributes only; the clone has no parent until a caller attaches it.
	/// </summary>
	private static HtmlNode CloneWithoutChildren(HtmlNode node)
	{
		HtmlNode clone = new(HtmlNodeKind.Element, node.Name, StringTable.GetString35());
		foreach ((string key, string value) in node.Attributes)
		{
			clone.Attributes[key] = value;
		}

		return clone;
	}

	/// <summary>
	/// Reopens formatting elements that were closed implicitly, from the last marker or open entry onwards.
	/// </summary>
	private static void ReconstructFormatting(List<HtmlNode> stack, List<HtmlNode?> formatting)
	{
		if (formatting.Count == 0)
		{
			return;
		}

		// Nothing is reopened when the last entry is a marker or is still open.
		HtmlNode? last = formatting[formatting.Count - 1];
		if (last is null || stack.Contains(last))
		{
			return;
		}

		// Walks back to the first entry after the last marker or still-open entry. Example: [null,
		// b, i] with neither open stops at index 1, so b is reopened under the top element and i
		// inside b. If the walk reaches index 0, that entry is reopened too.
		int index = formatting.Count - 1;
		while (index > 0)
		{
			index--;
			HtmlNode? entry = formatting[index];
			if (entry is null || stack.Contains(entry))
			{
				index++;
				break;
			}
		}

		for (; index < formatting.Count; index++)
		{
			HtmlNode clone = CloneWithoutChildren(formatting[index]!);
			stack[stack.Count - 1].AddChild(clone);
			stack.Add(clone);
			// The entry is replaced by its clone so later end tags and searches match the reopened
			// element.
			formatting[index] = clone;
		}
	}

	/// <summary>
	/// True when the name is found going down the stack before any element named in Scope.
	/// </summary>
	private static bool IsInScope(List<HtmlNode> stack, string name)
	{
		for (int i = stack.Count - 1; i >= 0; i--)
		{
			if (stack[i].Name == name)
			{
				return true;
			}

			if (Scope.Contains(stack[i].Name))
			{
				return false;
			}
		}

		return false;
	}

	private static void AdoptionEndTag(string name, List<HtmlNode> stack, List<HtmlNode?> formatting, HtmlFindingCollector findings, int offset)
	{
		// When the top element has the name but is not in the formatting list, it is simply
		// popped.
		if (stack.Count > 0 && stack[stack.Count - 1].Name == name && !formatting.Contains(stack[stack.Count - 1]))
		{
			stack.RemoveAt(stack.Count - 1);
			return;
		}

		// Each round handles one furthest block; the count caps the rounds at eight.
		for (int outer = 0; outer < 8; outer++)
		{
			// Find the last formatting element after the last marker.
			HtmlNode? formattingElement = null;
			int formattingElementIndex = -1;
			for (int i = formatting.Count - 1; i >= 0; i--)
			{
				HtmlNode? entry = formatting[i];
				if (entry is null)
				{
					break;
				}

				if (entry.Name == name)
				{
					formattingElement = entry;
					formattingElementIndex = i;
					break;
				}
			}

			// With no matching entry after the last marker, the tag is handled like an ordinary
			// end tag.
			if (formattingElement is null)
			{
				AnyOtherEndTag(name, stack, findings, offset);
				return;
			}

			int formattingInStack = stack.LastIndexOf(formattingElement);
			// An entry whose element was already closed is removed from the list without changing
			// the tree.
			if (formattingInStack < 0)
			{
				formatting.RemoveAt(formattingElementIndex);
				return;
			}

			// A formatting element outside scope leaves both the stack and the list unchanged.
			if (!IsInScope(stack, name))
			{
				return;
			}

			// Find the furthest block: the first special element opened after the formatting element.
			HtmlNode? furthestBlock = null;
			int furthestBlockIndex = -1;
			for (int i = formattingInStack + 1; i < stack.Count; i++)
			{
				if (Special.Contains(stack[i].Name))
				{
					furthestBlock = stack[i];
					furthestBlockIndex = i;
					break;
				}
			}

			if (furthestBlock is null)
			{
				// No special element was found above the formatting element: close up to it and drop it.
				stack.RemoveRange(formattingInStack, stack.Count - formattingInStack);
				formatting.RemoveAt(formattingElementIndex);
				return;
			}

			// The finding is recorded only in the first round, even when further rounds run.
			if (outer == 0)
			{
				findings.Add(HtmlFindingSeverity.Info, StringTable.GetString4383(), StringTable.GetString4389(), StringTable.GetString4385() + offset + StringTable.GetString4386() + name + StringTable.GetString4387() + formattingElement.ElementPath() + StringTable.GetString4390() + furthestBlock.ElementPath());
			}

			// The element just below the formatting element receives the restructured chain;
			// bookmark tracks where the replacement entry goes in the formatting list.
			HtmlNode commonAncestor = stack[formattingInStack - 1];
			int bookmark = formattingElementIndex;

			HtmlNode lastNode = furthestBlock;
			HtmlNode node = furthestBlock;
			int index = furthestBlockIndex;

			// Walks at most three steps down from the furthest block. Stack nodes not in the
			// formatting list are removed. Listed nodes are cloned, the clone replaces them in
			// both lists, and the chain built so far moves under that clone.
			for (int inner = 0; inner < 3; inner++)
			{
				index--;
				node = stack[index];
				if (ReferenceEquals(node, formattingElement))
				{
					break;
				}

				int nodeInFormatting = formatting.IndexOf(node);

				if (nodeInFormatting < 0)
				{
					stack.RemoveAt(index);
					continue;
				}

				HtmlNode clone = CloneWithoutChildren(node);
				formatting[nodeInFormatting] = clone;
				stack[index] = clone;
				node = clone;

				if (ReferenceEquals(lastNode, furthestBlock))
				{
					// After the first clone, the replacement entry is placed right after it in the
					// formatting list.
					bookmark = nodeInFormatting + 1;
				}

				lastNode.Parent?.RemoveChild(lastNode);
				node.AddChild(lastNode);
				lastNode = node;
			}

			// Example: for stack A, F, S with S directly above F, S moves from F to A, F keeps its
			// content from before S, and S's children move into a clone F' placed inside S.
			lastNode.Parent?.RemoveChild(lastNode);
			commonAncestor.AddChild(lastNode);

			// A clone of the formatting element takes over the furthest block's children.
			HtmlNode newElement = CloneWithoutChildren(formattingElement);
			foreach (HtmlNode child in furthestBlock.Children.ToList())
			{
				furthestBlock.RemoveChild(child);
				newElement.AddChild(child);
			}

			furthestBlock.AddChild(newElement);

			formatting.RemoveAt(formatting.IndexOf(formattingElement));
			// The index is clamped because removing the original entry can shrink the list below
			// bookmark.
			formatting.Insert(Math.Clamp(bookmark, 0, formatting.Count), newElement);

			stack.RemoveAt(stack.LastIndexOf(formattingElement));
			int insertAt = stack.IndexOf(furthestBlock) + 1;
			// The clone is placed right above the furthest block. In the next round it is the top
			// entry and has no furthest block, so it is popped and removed from the list.
			stack.Insert(Math.Clamp(insertAt, 0, stack.Count), newElement);
		}
	}

	/// <summary>
	/// Closes the nearest open element of that name and everything above it, like the generic
	/// end-tag path but with its own finding text; an unmatched name is ignored.
	/// </summary>
	private static void AnyOtherEndTag(string name, List<HtmlNode> stack, HtmlFindingCollector findings, int offset)
	{
		for (int i = stack.Count - 1; i >= 0; i--)
		{
			if (stack[i].Name != name)
			{
				continue;
			}

			string unclosed = UnclosedConstructs(stack, i);
			if (unclosed.Length > 0)
			{
				findings.Add(HtmlFindingSeverity.Info, StringTable.GetString4383(), StringTable.GetString4391(), StringTable.GetString4385() + offset + StringTable.GetString4386() + name + StringTable.GetString4387() + stack[i].ElementPath() + StringTable.GetString4388() + unclosed);
			}

			stack.RemoveRange(i, stack.Count - i);
			return;
		}
	}

	/// <summary>
	/// Appends character data to the current node. Non-whitespace text inside a table part is
	/// foster-parented above the nearest open table.
	/// </summary>
	private static void InsertText(List<HtmlNode> stack, List<HtmlNode?> formatting, string data)
	{
		// Text is dropped when nothing is open or the data is empty.
		if (stack.Count == 0 || data.Length == 0)
		{
			return;
		}

		// Whitespace-only text does not reopen formatting elements.
		if (!IsTableWhitespace(data))
		{
			ReconstructFormatting(stack, formatting);
		}

		HtmlNode open = stack[stack.Count - 1];
		HtmlNode text = new(HtmlNodeKind.Text, string.Empty, data);

		// Non-whitespace text in a table part goes before the nearest table. Whitespace stays in
		// the table part, and text without a parented table falls back to the top element.
		if (IsTableBodyPart(open.Name) && !IsTableWhitespace(data))
		{
			HtmlNode? nearestTable = InnerMostOpenTable(stack);
			HtmlNode? parent = nearestTable?.Parent;
			if (parent is not null)
			{
				parent.InsertChildBefore(text, nearestTable!);
				return;
			}
		}

		open.AddChild(text);
	}

	private static void AddAttributes(HtmlNode node, HtmlToken token, HtmlLimits limits, bool foreign = false)
	{
		foreach (KeyValuePair<string, string> attribute in token.Attributes)
		{
			// The cap counts attributes already present, so attributes merged into root, head or
			// body also stop at the limit; duplicate names keep the first value.
			if (node.Attributes.Count >= limits.MaxAttributesPerElement)
			{
				return;
			}

			string name = foreign ? HtmlSvgSerializer.MapAttributeName(attribute.Key) : attribute.Key;
			_ = node.Attributes.TryAdd(name, attribute.Value);
		}
	}

	/// <summary>
	/// True when a table element is open anywhere on the stack, not only at the top.
	/// </summary>
	private static bool InTable(List<HtmlNode> stack)
	{
		for (int i = stack.Count - 1; i >= 0; i--)
		{
			if (stack[i].Name == StringTable.GetString198())
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Attaches without pushing; the overload below also pushes the new element onto the stack.
	/// </summary>
	private static HtmlNode PushElement(HtmlNode parent, string name, ref int elementCount)
	{
		HtmlNode element = new(HtmlNodeKind.Element, name, StringTable.GetString35());
		elementCount++;
		parent.AddChild(element);
		return element;
	}

	private static HtmlNode PushElement(HtmlNode parent, string name, List<HtmlNode> stack, ref int elementCount)
	{
		HtmlNode element = PushElement(parent, name, ref elementCount);
		stack.Add(element);
		return element;
	}

	/// <summary>
	/// Pops the last occurrence of target and everything above it; nothing happens if it is not on
	/// the stack.
	/// </summary>
	private static void PopUntil(List<HtmlNode> stack, HtmlNode target)
	{
		int index = stack.LastIndexOf(target);
		if (index >= 0)
		{
			stack.RemoveRange(index, stack.Count - index);
		}
	}

	/// <summary>
	/// Only text tokens made entirely of whitespace count; an empty text value counts as well.
	/// </summary>
	private static bool IsIgnorable(HtmlToken token)
	{
		return token.GetKind() == Tone.Primary && IsTableWhitespace(token.GetValue());
	}

	private static bool IsTableWhitespace(string data)
	{
		// Uses char.IsWhiteSpace, so any Unicode whitespace qualifies, and an empty string returns
		// true.
		foreach (char character in data)
		{
			if (!char.IsWhiteSpace(character))
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Modes only advance, except that a HeadOnly tag after head returns AfterHead to InHead;
	/// InBody is final, and every later token goes straight to the switch.
	/// </summary>
	private enum InsertionMode
	{
		Initial,
		BeforeHead,
		InHead,
		AfterHead,
		InBody,
	}
}
