/*
 * Reads a styles part from a DOCX zip archive and turns it into style lookups and a catalog of
 * character and paragraph styles. Create parses the part into StyleDefinition records keyed by
 * style id, plus the document-wide default run and paragraph properties. It then calls
 * Consolidate, which registers each definition in the StyleCatalog. Resolve and ResolveParagraph
 * build a priority list of property elements: inline or paragraph properties first, then each
 * style chain from Lineage, then the document defaults. For most settings the first element that
 * supplies a value wins.
 */
using System.IO.Compression;
using System.Xml;
using AlnoTo.Fonts;
using AlnoTo.Layout;

namespace AlnoTo.Layout.Office.Docx;

public static partial class DocxReader
{
    private sealed partial class StyleDefinition
    {
        public string StyleId = string.Empty;
        public string Name = string.Empty;
        /// <summary>
        /// Create applies the same StringTable.UK() fallback when the type attribute is missing, so
        /// an untyped style goes through the same Consolidate branch as that type.
        /// </summary>
        public string Type = StringTable.UK();
        /// <summary>
        /// Parent style id that Lineage follows; an id with no definition ends the chain there.
        /// </summary>
        public string? BasedOn;
        public XmlElement? RunProperties;
        public XmlElement? ParagraphProperties;
    }

    private sealed class StyleContext
    {
        /// <summary>
        /// Together with the visited set in Lineage, this cap stops endless walks through cyclic or
        /// very deep BasedOn chains.
        /// </summary>
        private const int MaximumInheritanceDepth = 24;
        /// <summary>
        /// Ordinal comparison, so style ids match case-sensitively and exactly.
        /// </summary>
        private readonly Dictionary<string, StyleDefinition> _Definitions = new(StringComparer.Ordinal);
        private readonly StyleCatalog _Styles=new();

        /// <summary>
        /// Consulted last by Resolve, after the inline properties and both style chains.
        /// </summary>
        public XmlElement? DocumentDefaultRunProperties { get; private set; }

        public XmlElement? DocumentDefaultParagraphProperties { get; private set; }

        public StyleCatalog Catalog => _Styles;

        public bool HasDefinitions => _Definitions.Count > 0;

        public string? GetName(string? styleId)
        {
            // Returns null both for a null id and for an id with no definition.
            return styleId is not null && _Definitions.TryGetValue(styleId, out StyleDefinition? definition) ? definition.Name : null;
        }

        /// <summary>
        /// Any failure to find or read the part yields an empty context whose HasDefinitions is
        /// false, rather than an exception.
        /// </summary>
        public static StyleContext Create(ZipArchive archive)
        {
            StyleContext context = new();
            ZipArchiveEntry? entry = Entry(archive, StringTable.tg());
            if (entry is null)
            {
                return context;
            }

            XmlElement? root;
            try
            {
                root = LoadXml(entry).DocumentElement;
            }
            catch (Exception exception) when (exception is XmlException or InvalidOperationException or IOException or InvalidDataException)
            {
                return context;
            }

            if (root is null)
            {
                return context;
            }

            foreach (XmlElement styleElement in Elements(root))
            {
                string name = LocalName(styleElement);
                if (name == StringTable.tH())
                {
                    context.DocumentDefaultRunProperties = Child(Child(styleElement, StringTable.aEf()), StringTable.Sd());
                    context.DocumentDefaultParagraphProperties = Child(Child(styleElement, StringTable.th()), StringTable.SB());
                    continue;
                }

                if (name != StringTable.BT())
                {
                    continue;
                }

                // Elements without an id attribute are skipped, and a repeated id overwrites the
                // earlier definition.
                string? styleId = Attribute(styleElement, StringTable.aEG());
                if (styleId is not null)
                {
                    context._Definitions[styleId] = new StyleDefinition
                    {
                        StyleId = styleId,
                        Name=Attribute(Child(styleElement, StringTable.bN()), StringTable.Cb()) ?? styleId, 
                        Type = Attribute(styleElement, StringTable.Ci()) ?? StringTable.UK(),
                        BasedOn = Attribute(Child(styleElement, StringTable.aEg()), StringTable.Cb()),
                        RunProperties = Child(styleElement, StringTable.Sd()),
                        ParagraphProperties = Child(styleElement, StringTable.SB())
                    };
                }
            }

            // Runs only after every definition is loaded, so BasedOn lookups succeed whatever
            // order the styles appear in.
            context.Consolidate();
            return context;
        }

        /// <summary>
        /// Yields the named style first and then its ancestors. It stops at a null or unknown id,
        /// at a repeated id, or after 24 steps; for A based on B based on A, it yields A then B.
        /// </summary>
        private IEnumerable<StyleDefinition> Lineage(string? styleId)
        {
            HashSet<string> visited = new(StringComparer.Ordinal);
            string? identifier = styleId;
            for (int depth = 0; depth < MaximumInheritanceDepth && identifier is not null && visited.Add(identifier); depth++)
            {
                if (!_Definitions.TryGetValue(identifier, out StyleDefinition? definition))
                {
                    yield break;
                }

                yield return definition;
                identifier = definition.BasedOn;
            }
        }

        public RunFormatting Resolve(string? paragraphStyle, string? characterStyle, XmlElement? inline)
        {
            // Inline formatting comes first so it overrides styles. The character style chain is
            // checked before the paragraph style chain, and the document defaults come last.
            List<XmlElement?> propertyElements = [inline];
            propertyElements.AddRange(Lineage(characterStyle).Select(static definition => definition.RunProperties));
            propertyElements.AddRange(Lineage(paragraphStyle).Select(static definition => definition.RunProperties));
            propertyElements.Add(DocumentDefaultRunProperties);
            double? size = null;
            IReadOnlyList<double>? color = null;
            string? fontFamily = null;
            int verticalPosition = 0;
            foreach (XmlElement? element in propertyElements)
            {
                if (element is not null)
                {
                    // Each ??= keeps the value from the highest-priority element that supplies one
                    // and ignores the rest.
                    size ??= GetPoints(element);
                    color ??= GetColor(element);
                    fontFamily ??= Attribute(Child(element, StringTable.sP()), StringTable.sp());
                    // Zero means both 'not found yet' and the neutral value, so an element mapping
                    // to 0 does not stop a lower-priority element from setting 1 or -1.
                    if (verticalPosition == 0)
                    {
                        string? vertical = Attribute(Child(element, StringTable.aEH()), StringTable.Cb());
                        if (vertical is not null)
                        {
                            verticalPosition = vertical == StringTable.aEh() ? 1 : vertical == StringTable.aEI() ? -1 : 0;
                        }
                    }
                }
            }

            // Size falls back to 11 when no element gives one, and the fourth flag is true if
            // either of its two properties resolves true.
            return new RunFormatting(HasFlag(StringTable.CU()), HasFlag(StringTable.jS()), HasFlag(StringTable.sJ()), HasFlag(StringTable.aEi()) || HasFlag(StringTable.aEJ()), HasFlag(StringTable.aEj()), HasFlag(StringTable.aEK()), verticalPosition, color, size ?? 11, fontFamily);

            // The first element that contains the property decides it, even when its value is
            // false, so an inline false overrides a style's true.
            bool HasFlag(string property)
            {
                foreach (XmlElement? properties in propertyElements)
                {
                    if (properties is not null && Child(properties, property) is not null)
                    {
                        return GetBoolean(properties, property);
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Character styles play no part here; only the paragraph's own properties, its style chain
        /// and the document defaults are consulted.
        /// </summary>
        public ParagraphFormatting ResolveParagraph(string? paragraphStyle, XmlElement? paragraph)
        {
            List<XmlElement?> propertyElements = [paragraph];
            propertyElements.AddRange(Lineage(paragraphStyle).Select(static definition => definition.ParagraphProperties));
            propertyElements.Add(DocumentDefaultParagraphProperties);
            TextAlignment? alignment = null;
            double? before = null;
            double? after = null;
            double? hanging = null;
            double? indent = null;
            bool autoIndent = false;
            foreach (XmlElement? element in propertyElements)
            {
                if (element is not null)
                {
                    alignment ??= GetAlignment(element);
                    XmlElement? spacing = Child(element, StringTable.tI());
                    // The first attribute name is preferred, and the second is read only when the
                    // first is absent in that same element.
                    before ??= GetPoints(Attribute(spacing, StringTable.Bo()) ?? Attribute(spacing, StringTable.sv()));
                    after ??= GetPoints(Attribute(spacing, StringTable.BP()) ?? Attribute(spacing, StringTable.sV()));
                    // The first attribute is taken as-is, otherwise the second is negated; if
                    // GetPoints yields 18 from the second, hanging becomes -18.
                    hanging ??= GetPoints(Attribute(spacing, StringTable.tJ())) is { } startingEdge ? startingEdge : GetPoints(Attribute(spacing, StringTable.ti())) is { } leftHanging ? -leftHanging : null;
                    XmlElement? indentationElement = Child(element, StringTable.sA());
                    indent ??= GetPoints(Attribute(indentationElement, StringTable.tj()));
                    // Unlike the first-wins fields, this flag is ORed across the whole chain, so a
                    // positive value anywhere turns it on.
                    bool adjustWithDocumentGrid = GetPoints(Attribute(indentationElement, StringTable.tK())) is > 0;
                    autoIndent = autoIndent || adjustWithDocumentGrid;
                }
            }

            // Before, after and indent are clamped to zero or more, but hanging may stay negative;
            // alignment uses the type default when nothing sets it.
            return new ParagraphFormatting(alignment ?? default, Math.Max(0, before ?? 0), Math.Max(0, after ?? 0), hanging ?? 0, Math.Max(0, indent ?? 0), autoIndent);
        }

        public static bool HasParagraphStart(XmlElement? paragraph)
        {
            // True when the element has at least one of four kinds of property child.
            return paragraph is not null && Elements(paragraph).Any(static child => LocalName(child) is var name && (name == StringTable.tk() || name == StringTable.tI() || name == StringTable.sA() || name == StringTable.Sd()));
        }

        private void Consolidate()
        {
            foreach (StyleDefinition definition in _Definitions.Values)
            {
                // Only definitions of the two types compared below are registered; all others are
                // skipped.
                string key = definition.Type;
                if (key == StringTable.UK() || key == StringTable.tR())
                {
                    // The id goes in as the paragraph or the character style argument to match its
                    // type, so Resolve walks this style's own chain.
                    RunFormatting runStyle = Resolve(definition.Type == StringTable.UK() ? definition.StyleId : null, definition.Type == StringTable.tR() ? definition.StyleId : null, null);
                    XmlElement? properties = definition.RunProperties;
                    // Set when the style's own run properties contain any of three property
                    // children; it controls whether Font is stored.
                    bool explicitFormatting = properties is not null && (Child(properties, StringTable.CU()) is not null || Child(properties, StringTable.jS()) is not null || Child(properties, StringTable.sP()) is not null);

                    // The catalog is keyed by style Name, so the parent id is turned into the
                    // parent's Name; it is null when the parent is unknown.
                    string? basedOn = definition.BasedOn is not null && _Definitions.TryGetValue(definition.BasedOn, out StyleDefinition? value) ? value.Name : null;
                    // The font is chosen from the fully resolved color, bold and italic, including
                    // values inherited through the chain.
                    StandardFont font = Standard14FamilyMap.Map(runStyle.Color, runStyle.Bold, runStyle.Italic);
                    if (definition.Type == StringTable.tR())
                    {
                        // A character style records only values present in its own run properties
                        // and leaves everything else at default, to inherit from BasedOn.
                        _Styles.DefineCharacterStyle(definition.Name, new CharacterStyle
                        {
                            BasedOn = basedOn,
                            Font = explicitFormatting ? font : default(StyleValue<StandardFont>),
                            FontSize = GetPoints(properties) is { } size ? size : default(StyleValue<double>),
                            Color = GetColor(properties) is { } color ? StyleValue<IReadOnlyList<double>>.Set(color) : default,
                            Underline = properties is not null && Child(properties, StringTable.sJ()) is not null ? true : default(StyleValue<bool>),
                            Casing = properties is not null && Child(properties, StringTable.aEj()) is not null ? (GetBoolean(properties, StringTable.aEj()) ? TextCase.Uppercase : TextCase.None) : default(StyleValue<TextCase>),
                            EmbeddedFont = default, FontName = default, HorizontalScaling = default, OpenTypeFeatures = default, RenderMode = default, Rise = default, SmallCapsScale = default, Tracking = default
                        });
                    }
                    else
                    {
                        // Fully resolved values are used only as fallbacks for styles that have no
                        // parent.
                        ParagraphFormatting resolvedParameters = ResolveParagraph(definition.StyleId, null);
                        XmlElement? indentation = definition.ParagraphProperties;

                        // Root styles get resolved values or zeros, so every field is defined.
                        // Derived styles leave fields they do not set themselves at default, to
                        // inherit from the parent.
                        _Styles.DefineParagraphStyle(definition.Name, new ParagraphStyle
                        {
                            BasedOn = basedOn,
                            Font = basedOn is null || explicitFormatting ? font : default(StyleValue<StandardFont>),
                            FontSize = GetPoints(properties) is { } size ? size : basedOn is not null ? default(StyleValue<double>) : runStyle.Size,
                            Color = GetColor(properties) is { } color ? StyleValue<IReadOnlyList<double>>.Set(color) : default,
                            Alignment = indentation is not null && GetAlignment(indentation) is { } alignment ? alignment : basedOn is not null ? default(StyleValue<TextAlignment>) : resolvedParameters.Alignment,
                            LeftIndent = indentation is not null && Child(indentation, StringTable.tI()) is not null ? resolvedParameters.LeftIndent : basedOn is not null ? default(StyleValue<double>) : 0d,
                            RightIndent = indentation is not null && Child(indentation, StringTable.tI()) is not null ? resolvedParameters.RightIndent : basedOn is not null ? default(StyleValue<double>) : 0d,
                            FirstLineIndent = indentation is not null && Child(indentation, StringTable.tI()) is not null ? resolvedParameters.FirstLineIndent : basedOn is not null ? default(StyleValue<double>) : 0d,
                            Underline = default, Casing = default, EmbeddedFont = default, FontName = default, HorizontalScaling = default, OpenTypeFeatures = default, RenderMode = default, Rise = default, SmallCapsScale = default, Tracking = default,
                            GrepStyles = default, KeepTogether = default, KeepWithNext = default, List = default, NestedStyles = default, NextStyle = default
                        });
                    }
                }
            }
        }
    }
}
