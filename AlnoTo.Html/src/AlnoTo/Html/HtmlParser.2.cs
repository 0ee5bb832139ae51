using System.Linq;

namespace AlnoTo.Html;

/// <summary>
/// Parses an HTML fragment into the <see cref="HtmlNode"/> tree, following the
/// WHATWG insertion-mode model in a simplified form.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item>Missing html, head and body elements are created implicitly; a duplicated
/// global only contributes its attributes to the first element.</item>
/// <item>A table gets at most an implicit <c>tbody</c> for a <c>tr</c> and an implicit
/// <c>colgroup</c> for a <c>col</c>. Content that may not stand directly in a table is
/// placed before it and reported.</item>
/// <item>Text is inserted verbatim as a leaf.</item>
/// <item>Misnested formatting elements are repaired with a simplified adoption agency
/// algorithm; end tags that close further open elements are reported as findings.</item>
/// <item>The size limits (characters, elements, depth, attributes) cut the result
/// short; the first three add a warning finding.</item>
/// </list>
/// </remarks>
public static class HtmlParser
{
    /// <summary>Parses <paramref name="markup"/>, honouring the size limits.</summary>
    /// <remarks>Too long markup is cut off and a too big element count yields an incomplete
    /// (but valid) tree; both add a warning finding.</remarks>
    public static HtmlNode Parse(string markup, HtmlLimits limits, HtmlFindingCollector findings)
    {
        ArgumentNullException.ThrowIfNull(markup);
        ArgumentNullException.ThrowIfNull(limits);
        ArgumentNullException.ThrowIfNull(findings);

        // MaxCharacters must not be negative; the range slice below throws for a negative length.
        if (markup.Length > limits.MaxCharacters)
        {
            findings.Add(HtmlFindingSeverity.Warning, "HTML_LIMIT_REACHED",
                $"Das Markup ist laenger als {limits.MaxCharacters} Zeichen und wurde abgeschnitten — " +
                "das Ergebnis ist unvollstaendig.");
            markup = markup[..limits.MaxCharacters];
        }

        var root = new HtmlNode(HtmlNodeKind.Document, "", "");
        var tokenizer = new HtmlTokenizer(markup);
        var open = new List<HtmlNode>();
        var formatting = new List<HtmlNode?>();
        // Modes only move forward, except that a head-only tag after the head reopens it.
        var mode = Mode.BeforeHtml;
        int elementCount = 0;
        bool aborted = false;
        HtmlNode? html = null, head = null, body = null;

        while (true)
        {
            HtmlToken token = tokenizer.Next();
            if (token.Kind == HtmlTokenKind.EndOfFile)
            {
                break;
            }

            // Doctypes and comments are not kept in the tree.
            switch (token.Kind)
            {
                case HtmlTokenKind.Doctype:
                    continue;
                case HtmlTokenKind.Comment:
                    continue;
            }

            if (mode == Mode.BeforeHtml)
            {
                // Whitespace before the first real token creates nothing.
                if (IsIgnorableText(token))
                {
                    continue;
                }

                // Any other token creates html implicitly and falls through to the next modes in
                // the same pass. Example: markup starting with <p> gets html, head and body, and
                // then the p inside body.
                html = new HtmlNode(HtmlNodeKind.Element, "html", "");
                elementCount++;
                root.AddChild(html);
                open.Add(html);
                mode = Mode.BeforeHead;

                // An explicit html tag only contributes attributes and is consumed here.
                if (token.Kind == HtmlTokenKind.StartTag && token.Name == "html")
                {
                    ApplyAttributes(html, token, limits);
                    continue;
                }
            }

            if (mode == Mode.BeforeHead)
            {
                if (IsIgnorableText(token))
                {
                    continue;
                }

                head = new HtmlNode(HtmlNodeKind.Element, "head", "");
                elementCount++;
                html!.AddChild(head);
                open.Add(head);
                mode = Mode.InHead;

                if (token.Kind == HtmlTokenKind.StartTag && token.Name == "head")
                {
                    ApplyAttributes(head, token, limits);
                    continue;
                }
            }

            // Inside an open element of the head (title, style …) the token belongs to it.
            bool insideHeadChild = mode == Mode.InHead && open.Count > 0
                && !ReferenceEquals(open[^1], head);
            if (mode == Mode.InHead && !insideHeadChild)
            {
                if (IsIgnorableText(token))
                {
                    continue;
                }

                // Tags that belong to the head never leave it, whatever the
                // interposed content. Text or a block tag ends the head.
                bool belongsToHead = token.Kind == HtmlTokenKind.StartTag
                    && HtmlTags.HeadOnly.Contains(token.Name);
                if (token.Kind == HtmlTokenKind.EndTag && token.Name == "head")
                {
                    PopThrough(open, head!);
                    mode = Mode.AfterHead;
                    continue;
                }

                // A head-only tag leaves head on top of the stack and is inserted into it by the
                // start-tag path below.
                if (!belongsToHead)
                {
                    PopThrough(open, head!);
                    mode = Mode.AfterHead;
                }
            }

            if (mode == Mode.AfterHead)
            {
                if (token.Kind == HtmlTokenKind.StartTag && HtmlTags.HeadOnly.Contains(token.Name))
                {
                    // A head-only tag after the head has closed reopens it, so a late meta or
                    // style still ends up there; the next other token closes it again.
                    open.Add(head!);
                    mode = Mode.InHead;
                }
                else
                {
                    if (IsIgnorableText(token))
                    {
                        continue;
                    }

                    body = new HtmlNode(HtmlNodeKind.Element, "body", "");
                    elementCount++;
                    html!.AddChild(body);
                    open.Add(body);
                    mode = Mode.InBody;

                    if (token.Kind == HtmlTokenKind.StartTag && token.Name == "body")
                    {
                        ApplyAttributes(body, token, limits);
                        continue;
                    }
                }
            }

            switch (token.Kind)
            {
                case HtmlTokenKind.Text:
                    InsertText(open, formatting, token.Text);
                    break;

                case HtmlTokenKind.StartTag:
                    // Reaching MaxElements stops the parse at this start tag; the tag and every
                    // following token are dropped. Text tokens do not count toward the limit.
                    if (elementCount >= limits.MaxElements)
                    {
                        aborted = true;
                    }
                    else
                    {
                        HandleStartTag(token, open, formatting, tokenizer, limits, findings,
                            html, head, body, ref elementCount);
                    }

                    break;

                case HtmlTokenKind.EndTag:
                    HandleEndTag(token, open, formatting, findings, ref elementCount,
                        tokenizer.LineOf(tokenizer.LastTokenStart));
                    break;
            }

            if (aborted)
            {
                break;
            }
        }

        // The globals are created here when missing, so the tree always holds html with head and
        // body, even for empty markup or an aborted parse.
        html ??= AppendElement(root, "html", ref elementCount);
        head ??= AppendElement(html, "head", ref elementCount);
        body ??= AppendElement(html, "body", ref elementCount);

        if (aborted)
        {
            // A silently half-parsed document is a corrupted fact with better UX.
            findings.Add(HtmlFindingSeverity.Warning, "HTML_LIMIT_REACHED",
                $"Das Dokument hat mehr als {limits.MaxElements} Elemente; der Rest wurde nicht " +
                "gelesen — das Ergebnis ist unvollstaendig.");
        }

        return root;
    }

    // ------------------------------------------------------------------
    // Tree building
    // ------------------------------------------------------------------

    private static void HandleStartTag(
        HtmlToken token, List<HtmlNode> open, List<HtmlNode?> formatting,
        HtmlTokenizer tokenizer, HtmlLimits limits, HtmlFindingCollector findings,
        HtmlNode? html, HtmlNode? head, HtmlNode? body, ref int elementCount)
    {
        string name = token.Name;
        // A start tag with an empty name is dropped together with its attributes.
        if (name.Length == 0)
        {
            return;
        }

        if ((html is not null && name == "html")
            || (head is not null && name == "head")
            || (body is not null && name == "body"))
        {
            // A duplicated global never writes a page differently; the attributes
            // are merged into the first element and no finding is produced.
            HtmlNode existing = name switch
            {
                "html" => html!,
                "head" => head!,
                _ => body!,
            };
            ApplyAttributes(existing, token, limits);
            return;
        }

        // "image" is an old alias of "img".
        if (name == "image")
        {
            name = "img";
        }

        // A table-only tag outside any table is dropped, but the text inside it is still inserted,
        // so <td>x</td> on its own yields just x.
        if (TableOnlyElements.Contains(name) && !HasOpenTable(open))
        {
            return;
        }

        // Only formatting start tags and non-whitespace text reopen closed formatting; other start
        // tags do not.
        if (FormattingElements.Contains(name))
        {
            ReconstructActiveFormattingElements(open, formatting);
        }

        // Implied closes run before the parent is chosen, so <li>a<li>b yields two sibling items.
        CloseImplied(name, open);

        HtmlNode? parent = CurrentParent(open, name, findings, out HtmlNode? sibling);
        if (parent is null)
        {
            return;
        }

        // The wrapper is added only when the table itself is the parent; a tr inside an open tbody
        // or thead gets none.
        if (name == "tr" && parent.Name == "table")
        {
            parent = InsertImplicit(parent, "tbody", open, ref elementCount);
        }

        if (name == "col" && parent.Name == "table")
        {
            parent = InsertImplicit(parent, "colgroup", open, ref elementCount);
        }

        // Checked after the implicit wrapper above, so that wrapper can already be in the tree.
        // Only this element is dropped: parsing goes on, its text is still inserted, and each
        // too-deep start tag adds its own finding.
        if (open.Count >= limits.MaxDepth)
        {
            findings.Add(HtmlFindingSeverity.Warning, "HTML_LIMIT_REACHED",
                $"Die Schachtelungstiefe ueberschreitet {limits.MaxDepth}; tiefere Elemente wurden " +
                "verworfen.");
            return;
        }

        // Inside any open svg element, names are case-adjusted; the checks below still use the
        // lowercase name.
        bool inSvg = name == "svg"
            || open.Any(n => string.Equals(n.Name, "svg", StringComparison.Ordinal));
        string adjustedName = inSvg ? HtmlSvgSerializer.AdjustSvgElementName(name) : name;
        var element = new HtmlNode(HtmlNodeKind.Element, adjustedName, "");
        elementCount++;
        ApplyAttributes(element, token, limits, inSvg);

        if (sibling is null)
        {
            parent.AddChild(element);
        }
        else
        {
            parent.InsertChildBefore(element, sibling);
        }

        // Void and self-closing elements are placed but never opened, so they take no content and
        // get no formatting entry.
        if (HtmlTags.IsVoid(name) || token.SelfClosing)
        {
            return;
        }

        open.Add(element);
        if (FormattingElements.Contains(name))
        {
            PushActiveFormatting(formatting, element);
        }
        else if (ScopeMarkers.Contains(name))
        {
            // The null marker keeps reconstruction and the adoption agency from reaching
            // formatting opened before this element.
            formatting.Add(null);
        }

        // Set after the element is opened, so the raw text that follows is inserted into it.
        if (HtmlTags.RawText.Contains(name) || HtmlTags.EscapableRawText.Contains(name))
        {
            // A raw-text element keeps its content verbatim until its own end tag;
            // the tokenizer must not interpret it.
            tokenizer.RawTextElement = name;
        }
    }

    /// <summary>Closes the open elements that the start tag implicitly terminates.</summary>
    private static void CloseImplied(string name, List<HtmlNode> open)
    {
        if (HtmlTags.ImplicitlyCloses.TryGetValue(name, out HashSet<string>? closes))
        {
            // Only elements directly on top are closed; the first one not in the set ends the
            // loop. A tag listed here never also closes a paragraph further down.
            while (open.Count > 0 && closes.Contains(open[^1].Name))
            {
                open.RemoveAt(open.Count - 1);
            }

            return;
        }

        if (!HtmlTags.ClosesParagraph.Contains(name))
        {
            return;
        }

        // A block element ends a paragraph that is somewhere up the stack, even
        // when formatting elements are still open inside it.
        for (int i = open.Count - 1; i >= 0; i--)
        {
            // Removing the paragraph takes open formatting elements above it along; they stay in
            // the active list and are reopened before the next text.
            if (open[i].Name == "p")
            {
                open.RemoveRange(i, open.Count - i);
                return;
            }

            // A block element nearer the top stops the search, so a paragraph outside that block
            // stays open.
            if (HtmlTags.IsBlock(open[i].Name))
            {
                return;
            }
        }
    }

    /// <summary>
    /// The current insertion point, and where inside the parent the new element
    /// belongs. An element that the open table context may not contain is kept and
    /// placed before the nearest table — the visible result matches a browser,
    /// and the move is reported as a finding.
    /// </summary>
    private static HtmlNode? CurrentParent(
        List<HtmlNode> open, string name, HtmlFindingCollector findings, out HtmlNode? insertBefore)
    {
        insertBefore = null;
        if (open.Count == 0)
        {
            return null;
        }

        HtmlNode current = open[^1];
        // Outside a table context, or for content a table may hold, the element goes into the
        // innermost open element. Example: <table><tr><div> places the div before the table.
        if (!IsTableContext(current.Name) || IsTableContent(name))
        {
            return current;
        }

        HtmlNode? table = FindNearestTable(open);
        HtmlNode? parent = table?.Parent;
        if (parent is null)
        {
            // Without a table that has a parent, the node stays where it is.
            return current;
        }

        findings.Add(HtmlFindingSeverity.Info, "HTML_FOSTER_PARENTED",
            $"Ein <{name}> stand direkt in einer Tabelle (ohne Zelle) und wurde davor gesetzt — " +
            "so haelt es ein Browser auch.");
        // The moved element is still opened afterwards, so its own content goes into it and not
        // into the table.
        insertBefore = table;
        return parent;
    }

    private static bool IsTableContext(string name) =>
        name is "table" or "thead" or "tbody" or "tfoot" or "tr";

    /// <summary>
    /// Script, style, template and form may stand directly in a table and are never moved out.
    /// </summary>
    private static bool IsTableContent(string name) => name is "table" or "thead"
        or "tbody" or "tfoot" or "style" or "tr" or "td"
        or "th" or "caption" or "col" or "colgroup" or "template"
        or "script" or "form";

    private static HtmlNode? FindNearestTable(List<HtmlNode> open)
    {
        for (int i = open.Count - 1; i >= 0; i--)
        {
            if (open[i].Name == "table")
            {
                return open[i];
            }
        }

        return null;
    }

    /// <summary>
    /// The open elements above <paramref name="index"/> that need their own end tag,
    /// as a readable list; elements with an optional end tag are left out.
    /// </summary>
    private static string UnclosedBetween(List<HtmlNode> open, int index)
    {
        // Example: with open [body, div, span, li] and the div at index 1 the result is "<span>";
        // an empty string means nothing is reported.
        var unclosed = new List<string>();
        for (int i = index + 1; i < open.Count; i++)
        {
            if (!OptionalEndTags.Contains(open[i].Name))
            {
                unclosed.Add($"<{open[i].Name}>");
            }
        }

        return string.Join(", ", unclosed);
    }

    // ------------------------------------------------------------------
    // End tags and misnesting
    // ------------------------------------------------------------------

    private static void HandleEndTag(
        HtmlToken token, List<HtmlNode> open, List<HtmlNode?> formatting,
        HtmlFindingCollector findings, ref int elementCount, int line)
    {
        string name = token.Name;
        // End tags of void elements, for example </br>, are ignored; those elements are never
        // opened.
        if (name.Length == 0 || HtmlTags.IsVoid(name) || name is "body" or "html")
        {
            return;
        }

        if (FormattingElements.Contains(name))
        {
            AdoptionAgency(name, open, formatting, findings, line);
            return;
        }

        // A closing cell, caption or object discards the formatting opened inside it, up to and
        // including its marker, before the stack is popped.
        if (ScopeMarkers.Contains(name) && OpenContainsName(open, name))
        {
            ClearFormattingToLastMarker(formatting);
        }

        // This search passes scope boundaries: an end tag closes the nearest open element of that
        // name, even across a table cell.
        for (int i = open.Count - 1; i >= 0; i--)
        {
            // SVG elements stand under their case-adjusted name (linearGradient); end tag names
            // arrive lowercase.
            if (!string.Equals(open[i].Name, name, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string? unclosed = UnclosedBetween(open, i);
            if (unclosed is { Length: > 0 })
            {
                findings.Add(HtmlFindingSeverity.Info, "HTML_MISNESTED_MARKUP",
                    "Ein Endetag schliesst noch offene Elemente mit. Ueberkreuzte Auszeichnungen werden " +
                    "nicht wiederhergestellt; der Text bleibt vollstaendig, die Auszeichnung kann abweichen.",
                    $"Zeile {line}, </{name}> ({open[i].ElementPath()}) schliesst {unclosed}");
            }

            open.RemoveRange(i, open.Count - i);
            return;
        }

        // Any other end tag without an open match is dropped; only </p> creates something.
        if (name == "p" && open.Count > 0)
        {
            // A </p> without an open paragraph yields an empty paragraph, as in a browser.
            var paragraph = new HtmlNode(HtmlNodeKind.Element, "p", "");
            elementCount++;
            // The empty paragraph is added but not opened, so following content does not go into
            // it.
            open[^1].AddChild(paragraph);
        }
    }

    /// <summary>
    /// Remembers an open formatting element; after the last marker at most three
    /// identical entries are kept, the earliest one is dropped.
    /// </summary>
    private static void PushActiveFormatting(List<HtmlNode?> formatting, HtmlNode element)
    {
        int identical = 0;
        int first = -1;
        // The scan stops at the last marker; first ends at the earliest identical entry.
        for (int i = formatting.Count - 1; i >= 0; i--)
        {
            if (formatting[i] is null)
            {
                break;
            }

            if (SameFormatting(formatting[i]!, element))
            {
                identical++;
                first = i;
            }
        }

        // Example: a fourth <b class="x"> after the marker removes the earliest of three identical
        // entries, so three stay in the list.
        if (identical >= 3 && first >= 0)
        {
            formatting.RemoveAt(first);
        }

        formatting.Add(element);
    }

    /// <summary>
    /// Entries are identical when the name and every attribute match exactly, regardless of
    /// attribute order.
    /// </summary>
    private static bool SameFormatting(HtmlNode a, HtmlNode b)
    {
        if (!string.Equals(a.Name, b.Name, StringComparison.Ordinal)
            || a.Attributes.Count != b.Attributes.Count)
        {
            return false;
        }

        foreach ((string key, string value) in a.Attributes)
        {
            if (!b.Attributes.TryGetValue(key, out string? other)
                || !string.Equals(other, value, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    private static bool OpenContainsName(List<HtmlNode> open, string name)
    {
        for (int i = open.Count - 1; i >= 0; i--)
        {
            if (open[i].Name == name)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>A marker protects formatting opened before an applet or cell.</summary>
    private static void ClearFormattingToLastMarker(List<HtmlNode?> formatting)
    {
        // With no marker in the list, the whole list is cleared.
        while (formatting.Count > 0)
        {
            HtmlNode? element = formatting[^1];
            formatting.RemoveAt(formatting.Count - 1);
            if (element is null)
            {
                return;
            }
        }
    }

    /// <summary>A shallow clone used by reconstruction and the adoption agency.</summary>
    private static HtmlNode CloneFormatting(HtmlNode node)
    {
        // The clone has no children and no parent; only the attributes are copied.
        var clone = new HtmlNode(HtmlNodeKind.Element, node.Name, "");
        foreach ((string key, string value) in node.Attributes)
        {
            clone.Attributes[key] = value;
        }

        return clone;
    }

    /// <summary>
    /// Re-opens the active formatting elements that are no longer open: clones of
    /// each of them, added inside the innermost open element.
    /// </summary>
    private static void ReconstructActiveFormattingElements(
        List<HtmlNode> open, List<HtmlNode?> formatting)
    {
        if (formatting.Count == 0)
        {
            return;
        }

        HtmlNode? last = formatting[^1];
        // Nothing happens when the newest entry is a marker or still open; only a closed tail of
        // the list is rebuilt.
        if (last is null || open.Contains(last))
        {
            return;
        }

        int index = formatting.Count - 1;
        // The walk goes back to just after the last marker or open entry; if it reaches index 0,
        // the first entry is included. Example: with [marker, b, i] and neither open, b is cloned
        // into the current element and i into b.
        while (index > 0)
        {
            index--;
            HtmlNode? entry = formatting[index];
            if (entry is null || open.Contains(entry))
            {
                index++;
                break;
            }
        }

        for (; index < formatting.Count; index++)
        {
            HtmlNode clone = CloneFormatting(formatting[index]!);
            // The text that triggered the reconstruction goes after it — the
            // formatting element was never closed by a matching end tag.
            open[^1].AddChild(clone);
            open.Add(clone);
            // The clone replaces the entry, so the next reconstruction sees it as open and stops
            // there.
            formatting[index] = clone;
        }
    }

    /// <summary>Whether an open element with that name exists without a scope boundary.</summary>
    private static bool HasElementInScope(List<HtmlNode> open, string name)
    {
        // Because html is itself a boundary, the search ends there at the latest.
        for (int i = open.Count - 1; i >= 0; i--)
        {
            if (open[i].Name == name)
            {
                return true;
            }

            if (ScopeBoundaries.Contains(open[i].Name))
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// The adoption agency algorithm (WHATWG, simplified to the parts that can occur
    /// in a fragment): a formatting element may not be left before the special
    /// element that follows it. The elements between them are moved out instead,
    /// each level becoming a clone, so every node keeps its content and nothing is
    /// duplicated — the text is emitted exactly once, in document order.
    /// </summary>
    private static void AdoptionAgency(
        string subject, List<HtmlNode> open, List<HtmlNode?> formatting,
        HtmlFindingCollector findings, int line)
    {
        // A formatting element on top of the stack that is no longer in the active list (cleared
        // at a marker or dropped by the three-entry rule) is simply popped.
        if (open.Count > 0 && open[^1].Name == subject && !formatting.Contains(open[^1]))
        {
            open.RemoveAt(open.Count - 1);
            return;
        }

        // The outer pass runs at most eight times, which bounds the work for badly misnested
        // input; each pass handles one furthest block.
        for (int outerLoop = 0; outerLoop < 8; outerLoop++)
        {
            HtmlNode? formattingElement = null;
            int formattingIndex = -1;
            for (int i = formatting.Count - 1; i >= 0; i--)
            {
                // The search stops at a marker, so formatting opened outside the current cell or
                // object is not found and the generic end-tag path runs instead.
                if (formatting[i] is null)
                {
                    break;
                }

                if (formatting[i]!.Name == subject)
                {
                    formattingElement = formatting[i];
                    formattingIndex = i;
                    break;
                }
            }

            if (formattingElement is null)
            {
                CloseGenericEndTag(subject, open, findings, line);
                return;
            }

            int stackIndex = open.LastIndexOf(formattingElement);
            // The entry's element was already closed, so only the list entry goes; the stack stays
            // unchanged.
            if (stackIndex < 0)
            {
                formatting.RemoveAt(formattingIndex);
                return;
            }

            // An end tag whose element lies behind a scope boundary is ignored entirely.
            if (!HasElementInScope(open, subject))
            {
                return;
            }

            HtmlNode? furthest = null;
            int furthestIndex = -1;
            for (int i = stackIndex + 1; i < open.Count; i++)
            {
                if (SpecialElements.Contains(open[i].Name))
                {
                    furthest = open[i];
                    furthestIndex = i;
                    break;
                }
            }

            // With no special element above it, the formatting element closes together with
            // everything above it. Example: in <b><i>x</b>y the i closes with the b but stays in
            // the active list, so y gets a reopened i clone.
            if (furthest is null)
            {
                open.RemoveRange(stackIndex, open.Count - stackIndex);
                formatting.RemoveAt(formattingIndex);
                return;
            }

            if (outerLoop == 0)
            {
                findings.Add(HtmlFindingSeverity.Info, "HTML_MISNESTED_MARKUP",
                    "Eine Auszeichnung umschliesst einen Block; sie wurde nach WHATWG-Regel umgehaengt. " +
                    "Der Text bleibt vollstaendig.",
                    $"Zeile {line}, </{subject}> ({formattingElement.ElementPath()}) um {furthest.ElementPath()}");
            }

            // The rebuilt level is attached to the element directly below the formatting element
            // on the stack.
            HtmlNode commonAncestor = open[stackIndex - 1];

            // Level building (nextNodeIndex = 3): `node` walks up from the furthest
            // block; stack-only nodes are removed, formatting nodes become clones.
            int bookmark = formattingIndex;
            HtmlNode current = furthest;
            HtmlNode lastNode = furthest;
            int cursor = furthestIndex;
            const int nextNodeIndex = 3;
            // The walk goes up to the formatting element; active entries beyond the third level
            // are dropped from the list instead of being cloned.
            for (int inner = 0; ; inner++)
            {
                cursor--;
                current = open[cursor];
                if (ReferenceEquals(current, formattingElement))
                {
                    break;
                }

                int activeIndex = formatting.IndexOf(current);
                if (inner >= nextNodeIndex && activeIndex >= 0)
                {
                    formatting.RemoveAt(activeIndex);
                    activeIndex = -1;
                }

                // Elements that are not active formatting entries only leave the stack; they stay
                // in the tree where they are.
                if (activeIndex < 0)
                {
                    open.RemoveAt(cursor);
                    continue;
                }

                // An active formatting ancestor is replaced by a clone in both the list and the
                // stack, and the clone takes the level built so far as its child.
                var node = CloneFormatting(current);
                formatting[activeIndex] = node;
                open[cursor] = node;
                current = node;

                // The first clone fixes the bookmark, so the new formatting clone is listed after
                // that clone's entry.
                if (ReferenceEquals(lastNode, furthest))
                {
                    bookmark = activeIndex + 1;
                }

                lastNode.Parent?.RemoveChild(lastNode);
                current.AddChild(lastNode);
                lastNode = current;
            }

            // The completed level follows the common ancestor; the furthest block
            // then receives the new formatting element, and its children follow it.
            lastNode.Parent?.RemoveChild(lastNode);
            commonAncestor.AddChild(lastNode);

            var clone = CloneFormatting(formattingElement);
            // The children are copied first so that removing them does not disturb the
            // enumeration.
            foreach (HtmlNode child in furthest.Children.ToList())
            {
                furthest.RemoveChild(child);
                clone.AddChild(child);
            }

            furthest.AddChild(clone);

            formatting.RemoveAt(formatting.IndexOf(formattingElement));
            // Insert throws for an index past the end, so the bookmark is clamped to the list
            // length after the removal above.
            formatting.Insert(Math.Clamp(bookmark, 0, formatting.Count), clone);

            open.RemoveAt(open.LastIndexOf(formattingElement));
            int host = open.IndexOf(furthest) + 1;
            // The clone goes directly above the furthest block on the stack, matching its new
            // place as that block's only child.
            open.Insert(Math.Clamp(host, 0, open.Count), clone);
        }
    }

    /// <summary>The generic end-tag algorithm: close up to the nearest open match.</summary>
    private static void CloseGenericEndTag(
        string name, List<HtmlNode> open, HtmlFindingCollector findings, int line)
    {
        for (int i = open.Count - 1; i >= 0; i--)
        {
            if (open[i].Name != name)
            {
                continue;
            }

            string? unclosed = UnclosedBetween(open, i);
            if (unclosed is { Length: > 0 })
            {
                findings.Add(HtmlFindingSeverity.Info, "HTML_MISNESTED_MARKUP",
                    "Ein Endetag schliesst noch offene Elemente mit.",
                    $"Zeile {line}, </{name}> ({open[i].ElementPath()}) schliesst {unclosed}");
            }

            open.RemoveRange(i, open.Count - i);
            return;
        }
    }

    private static void InsertText(List<HtmlNode> open, List<HtmlNode?> formatting, string text)
    {
        // Empty text, and text with no open element, is dropped.
        if (open.Count == 0 || text.Length == 0)
        {
            return;
        }

        // Whitespace never reopens formatting, so indentation between block tags creates no empty
        // formatting clones.
        if (!IsWhitespace(text))
        {
            ReconstructActiveFormattingElements(open, formatting);
        }

        HtmlNode current = open[^1];
        var node = new HtmlNode(HtmlNodeKind.Text, string.Empty, text);

        // Text directly in a table context is placed before the table: visible
        // text must not vanish into a row group.
        if (IsTableContext(current.Name) && !IsWhitespace(text))
        {
            HtmlNode? table = FindNearestTable(open);
            HtmlNode? parent = table?.Parent;
            if (parent is not null)
            {
                parent.InsertChildBefore(node, table!);
                return;
            }
        }

        // Whitespace-only text, and text in a table that has no parent, stays in the current
        // element.
        current.AddChild(node);
    }

    // ------------------------------------------------------------------
    // Attributes and small helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// Merges the attributes into the element, honouring the limits. An element
    /// cannot take an attribute twice (WHATWG), so a late duplicate never overwrites
    /// the first value. Attribute values stay exact.
    /// </summary>
    private static void ApplyAttributes(
        HtmlNode element, HtmlToken token, HtmlLimits limits, bool inSvg = false)
    {
        foreach (KeyValuePair<string, string> attribute in token.Attributes)
        {
            // The limit counts attributes the element already has, so merged duplicates of html,
            // head or body share one budget; dropped attributes add no finding.
            if (element.Attributes.Count >= limits.MaxAttributesPerElement)
            {
                // Further attributes are dropped.
                return;
            }

            // SVG names are adjusted before the duplicate check, so viewbox and viewBox count as
            // the same attribute.
            string name = inSvg
                ? HtmlSvgSerializer.AdjustSvgAttributeName(attribute.Key)
                : attribute.Key;
            element.Attributes.TryAdd(name, attribute.Value);
        }
    }

    private static bool HasOpenTable(List<HtmlNode> open)
    {
        for (int i = open.Count - 1; i >= 0; i--)
        {
            if (open[i].Name == "table")
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Adds an implied element (tbody, colgroup) to the parent and opens it.</summary>
    private static HtmlNode InsertImplicit(
        HtmlNode parent, string name, List<HtmlNode> open, ref int elementCount)
    {
        var element = new HtmlNode(HtmlNodeKind.Element, name, "");
        elementCount++;
        parent.AddChild(element);
        open.Add(element);
        return element;
    }

    /// <summary>Appends an empty element without opening it.</summary>
    private static HtmlNode AppendElement(HtmlNode parent, string name, ref int elementCount)
    {
        var element = new HtmlNode(HtmlNodeKind.Element, name, "");
        elementCount++;
        parent.AddChild(element);
        return element;
    }

    /// <summary>Closes the node and everything opened after it.</summary>
    private static void PopThrough(List<HtmlNode> open, HtmlNode node)
    {
        int index = open.LastIndexOf(node);
        if (index >= 0)
        {
            open.RemoveRange(index, open.Count - index);
        }
    }

    private static bool IsIgnorableText(HtmlToken token) =>
        token.Kind == HtmlTokenKind.Text && IsWhitespace(token.Text);

    /// <summary>
    /// An empty string counts as whitespace. char.IsWhiteSpace also accepts Unicode spaces such as
    /// U+00A0, so text made only of them is treated as ignorable.
    /// </summary>
    private static bool IsWhitespace(string text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            if (!char.IsWhiteSpace(text[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Elements whose end tag may be omitted; closing them implicitly is not
    /// reported as misnested markup.
    /// </summary>
    private static readonly HashSet<string> OptionalEndTags = new(StringComparer.Ordinal)
    {
        "html", "head", "body", "li", "dt", "dd",
        "p", "rt", "rp", "optgroup", "option", "colgroup",
        "caption", "thead", "tbody", "tfoot", "tr",
        "td", "th",
    };

    /// <summary>Formatting (inline) elements — their end tags go through the adoption agency.</summary>
    private static readonly HashSet<string> FormattingElements = new(StringComparer.Ordinal)
    {
        "a", "b", "big", "code", "em", "font", "i", "nobr", "s", "small", "strike", "strong",
        "tt", "u",
    };

    /// <summary>
    /// Elements that bound the active formatting list: a cell, a caption, an applet
    /// or an object must not reopen formatting from before itself.
    /// </summary>
    private static readonly HashSet<string> ScopeMarkers = new(StringComparer.Ordinal)
    {
        "td", "th", "caption", "applet", "object", "marquee", "template",
    };

    /// <summary>Special elements for the adoption agency's furthest-block search (WHATWG "special", HTML-relevant subset).</summary>
    private static readonly HashSet<string> SpecialElements = new(StringComparer.Ordinal)
    {
        "address", "article", "aside", "blockquote", "body", "center", "details", "dialog",
        "dd", "div", "dl", "dt", "fieldset", "figcaption", "figure",
        "footer", "form", "h1", "h2", "h3", "h4", "h5", "h6", "header", "hgroup", "hr",
        "html", "li", "main", "menu", "nav", "ol", "p", "pre", "section",
        "summary", "table", "tbody", "td", "tfoot", "th",
        "thead", "tr", "ul", "caption", "col", "colgroup",
        "img", "br",
    };

    /// <summary>Stops the scope search of <see cref="HasElementInScope"/> (the "default" scope).</summary>
    private static readonly HashSet<string> ScopeBoundaries = new(StringComparer.Ordinal)
    {
        "applet", "caption", "html", "table", "td", "th",
        "marquee", "object", "template",
    };

    /// <summary>An orphan <c>td</c>/<c>tr</c> outside a table has nothing to belong to and is dropped.</summary>
    private static readonly HashSet<string> TableOnlyElements = new(StringComparer.Ordinal)
    {
        "caption", "col", "colgroup", "tbody", "td", "tfoot",
        "th", "thead", "tr",
    };

    private enum Mode
    {
        BeforeHtml,
        BeforeHead,
        InHead,
        AfterHead,
        InBody,
    }
}
