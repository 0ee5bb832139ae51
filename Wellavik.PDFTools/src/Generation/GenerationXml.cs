/*
 * Turns an XML generation request into a populated GenerationRequest object graph. Parse loads the
 * whole text with DTDs prohibited. It fills document settings, default master, data values,
 * templates, master pages, pages, invoice and hyphenation from optional child elements of the
 * root, so a missing section leaves the request's initial values in place. Objects are read by the
 * recursive ReadObject, which also handles table cells, group children and cell contents. The
 * small Attr, NumberAttr, NumbersAttr and XmlBool helpers supply the shared conventions: missing
 * or unparseable numbers become 0, and flags are true only for a case-insensitive "true".
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace Wellavik.PDFTools.Generation;

/// <summary>
/// Liest die XML-Beschreibung einer Generierungsanforderung: Dokumenteinstellungen, Daten,
/// Vorlagen, Masterseiten, Seiten, Rechnung und Silbentrennung.
/// </summary>
public static class GenerationXml
{
    /// <summary>Liest eine Anforderung aus einem XML-Text.</summary>
    public static GenerationRequest Parse(string xml)
    {
        // A null argument throws ArgumentNullException before any reader is created. An empty or
        // malformed text instead surfaces as an XmlException from the loader.
        ArgumentNullException.ThrowIfNull(xml);
        // DTD-Verarbeitung sperren (XXE-Schutz): externe Entities sind hier für PDF-Generierung
        // nicht nötig und dürfen nicht von außen einschleusbar sein.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersFromEntities = 0,
        };
        // The reader is disposed when Parse returns; XDocument.Load consumes it completely, so
        // nothing later depends on it staying open.
        using var reader = XmlReader.Create(new StringReader(xml), settings);
        // The null check on Root guarantees every later lookup runs against a real element, so the
        // remaining code can call root.Element freely.
        var root = XDocument.Load(reader).Root
            ?? throw new XmlException("Das XML hat kein Wurzelelement.");
        var request = new GenerationRequest();

        // The whole document section is optional. When it is absent, none of the assignments below
        // run and request.Document keeps what GenerationRequest gave it.
        var document = root.Element("document");
        if (document is not null)
        {
            request.Document.PageSize = Attr(document, "pageSize");
            request.Document.Title = Attr(document, "title");
            request.Document.Author = Attr(document, "author");
            request.Document.Subject = Attr(document, "subject");
            request.Document.Creator = Attr(document, "creator");
            request.Document.Keywords = Attr(document, "keywords");
            // Only a case-insensitive "true" enables XMP. A missing attribute, "1" or "yes" all
            // give false.
            request.Document.Xmp = string.Equals(Attr(document, "xmp"), "true", StringComparison.OrdinalIgnoreCase);
            request.Document.PageMode = Attr(document, "pageMode");
            request.Document.Tagged = string.Equals(Attr(document, "tagged"), "true", StringComparison.OrdinalIgnoreCase);
            request.Document.Lang = Attr(document, "lang");
            request.Document.PdfX = Attr(document, "pdfx");
            request.Document.PdfA = Attr(document, "pdfa");
            request.Document.PdfUa = Attr(document, "pdfua");
            request.Document.Trapped = Attr(document, "trapped");
            // NumberAttr yields 0 for a missing or unparseable value, and the int cast truncates
            // toward zero, so pageRotation="90.7" becomes 90.
            request.Document.PageRotation = (int)NumberAttr(document, "pageRotation");

            var openAt = document.Element("openAt");
            if (openAt is not null)
            {
                // Each coordinate defaults to 0 when absent, so an empty openAt element means page
                // 0 at position 0,0.
                request.Document.OpenAt = new GenerationOpenAt
                {
                    Page = (int)NumberAttr(openAt, "page"),
                    X = NumberAttr(openAt, "x"),
                    Y = NumberAttr(openAt, "y"),
                };
            }

            // Unlike NumberAttr, this TryParse only assigns on success. A missing or invalid
            // bleedMm leaves the existing BleedMm value instead of forcing 0.
            if (double.TryParse(Attr(document, "bleedMm"), CultureInfo.InvariantCulture, out var docBleedMm))
            {
                request.Document.BleedMm = docBleedMm;
            }
            if (double.TryParse(Attr(document, "pasteboardMm"), CultureInfo.InvariantCulture, out var docPasteboardMm))
            {
                request.Document.PasteboardMm = docPasteboardMm;
            }
            var docPrintMarks = document.Element("printMarks");
            if (docPrintMarks is not null)
            {
                // Each mark is off unless its attribute is a case-insensitive "true".
                request.Document.PrintMarks = new GenerationPrintMarks
                {
                    CropMarks = XmlBool(Attr(docPrintMarks, "cropMarks")),
                    RegistrationMarks = XmlBool(Attr(docPrintMarks, "registrationMarks")),
                    ColorBar = XmlBool(Attr(docPrintMarks, "colorBar")),
                    PageInformation = XmlBool(Attr(docPrintMarks, "pageInformation")),
                };
            }
            var watermark = document.Element("watermark");
            if (watermark is not null)
            {
                // The text attribute wins over the element's text content. The defaults 48, 0.3,
                // 45 and 0.5 apply only when an attribute is absent; a present but unparseable
                // value such as opacity="abc" goes through NumberAttr and gives 0.
                request.Document.Watermark = new GenerationWatermark
                {
                    Text = Attr(watermark, "text") ?? watermark.Value,
                    FontSize = Attr(watermark, "fontSize") is null ? 48d : NumberAttr(watermark, "fontSize"),
                    Opacity = Attr(watermark, "opacity") is null ? 0.3 : NumberAttr(watermark, "opacity"),
                    Rotation = Attr(watermark, "rotation") is null ? 45d : NumberAttr(watermark, "rotation"),
                    Gray = Attr(watermark, "gray") is null ? 0.5 : NumberAttr(watermark, "gray"),
                };
            }
            var viewerPrefs = document.Element("viewerPreferences");
            if (viewerPrefs is not null)
            {
                // The flags are tri-state: absent gives null, "true" in any case gives true, and
                // any other text gives false. NumCopies must be a plain integer, so "2.0" or a
                // missing value leaves it null.
                request.Document.ViewerPreferences = new GenerationViewerPreferences
                {
                    HideToolbar = XmlOptionalBool(Attr(viewerPrefs, "hideToolbar")),
                    HideMenubar = XmlOptionalBool(Attr(viewerPrefs, "hideMenubar")),
                    HideWindowUi = XmlOptionalBool(Attr(viewerPrefs, "hideWindowUi")),
                    FitWindow = XmlOptionalBool(Attr(viewerPrefs, "fitWindow")),
                    CenterWindow = XmlOptionalBool(Attr(viewerPrefs, "centerWindow")),
                    DisplayDocTitle = XmlOptionalBool(Attr(viewerPrefs, "displayDocTitle")),
                    Direction = Attr(viewerPrefs, "direction"),
                    PrintScaling = Attr(viewerPrefs, "printScaling"),
                    Duplex = Attr(viewerPrefs, "duplex"),
                    NumCopies = int.TryParse(Attr(viewerPrefs, "numCopies"), CultureInfo.InvariantCulture, out var copies) ? copies : null,
                };
            }
            // The encryption settings are copied verbatim as strings; no password or algorithm
            // name is checked here.
            var doc = document.Element("encrypt");
            if (doc is not null)
            {
                request.Document.Encrypt = new GenerationEncryption
                {
                    UserPassword = Attr(doc, "userPassword"),
                    OwnerPassword = Attr(doc, "ownerPassword"),
                    Algorithm = Attr(doc, "algorithm"),
                };
            }
            var intent = document.Element("outputIntent");
            if (intent is not null)
            {
                // For the ICC profile, a child iccProfile element takes precedence over the
                // attribute of the same name. ProfileComponents defaults to 4 only when the
                // attribute is missing; a present but unparseable value gives 0.
                request.Document.OutputIntent = new GenerationOutputIntent
                {
                    Condition = Attr(intent, "condition"),
                    Identifier = Attr(intent, "identifier"),
                    IccProfile = intent.Element("iccProfile")?.Value ?? Attr(intent, "iccProfile"),
                    ProfileUrl = Attr(intent, "profileUrl"),
                    ProfileChecksum = Attr(intent, "profileChecksum"),
                    ProfileName = Attr(intent, "profileName"),
                    ProfileComponents = HasAttr(intent, "profileComponents") ? (int)NumberAttr(intent, "profileComponents") : 4,
                };
            }
            var mathFont = document.Element("mathFont");
            if (mathFont is not null)
            {
                // The element's full text is taken without trimming.
                request.Document.MathFont = mathFont.Value;
            }
            var outline = document.Element("outline");
            if (outline is not null)
            {
                // Only direct item children are top-level entries; deeper levels are collected by
                // the recursion in ReadOutlineItem.
                foreach (var item in outline.Elements("item"))
                {
                    request.Document.Outline.Add(ReadOutlineItem(item));
                }
            }
            var pageLabels = document.Element("pageLabels");
            if (pageLabels is not null)
            {
                foreach (var lbl in pageLabels.Elements("label"))
                {
                    // A missing startPage gives 0 and a missing startNumber gives 1. Labels are
                    // appended in document order without sorting.
                    request.Document.PageLabels.Add(new GenerationPageLabel
                    {
                        StartPage = (int)NumberAttr(lbl, "startPage"),
                        Style = Attr(lbl, "style"),
                        Prefix = Attr(lbl, "prefix"),
                        StartNumber = HasAttr(lbl, "startNumber") ? (int)NumberAttr(lbl, "startNumber") : 1,
                    });
                }
            }
            var attachments = document.Element("attachments");
            if (attachments is not null)
            {
                foreach (var att in attachments.Elements("attachment"))
                {
                    // The data child element is preferred over a data attribute, so large payloads
                    // can be placed in element text.
                    request.Document.Attachments.Add(new GenerationAttachment
                    {
                        Name = Attr(att, "name"),
                        Data = att.Element("data")?.Value ?? Attr(att, "data"),
                        Description = Attr(att, "description"),
                        MimeType = Attr(att, "mimeType"),
                    });
                }
            }
            var index = document.Element("index");
            if (index is not null)
            {
                // The defaults are asymmetric. AutoLink stays true unless the attribute is exactly
                // "false" (any case), so "no" still enables it. GroupByLetter is off unless
                // "true". The title falls back to "Index".
                request.Document.Index = new GenerationIndex
                {
                    Title = Attr(index, "title") ?? "Index",
                    AutoLink = !string.Equals(Attr(index, "autoLink"), "false", StringComparison.OrdinalIgnoreCase),
                    GroupByLetter = string.Equals(Attr(index, "groupByLetter"), "true", StringComparison.OrdinalIgnoreCase),
                };
            }
            var cover = document.Element("cover");
            if (cover is not null)
            {
                // All three dimensions default to 0 when missing or unparseable.
                request.Document.Cover = new GenerationCover
                {
                    Variant = Attr(cover, "variant"),
                    TrimSize = Attr(cover, "trimSize"),
                    SpineWidthMillimeters = NumberAttr(cover, "spineWidthMm"),
                    BleedMillimeters = NumberAttr(cover, "bleedMm"),
                    FlapWidthMillimeters = NumberAttr(cover, "flapWidthMm"),
                };
            }
        }

        // The attribute on the root is checked first; otherwise the trimmed text of a
        // defaultMaster element is used, and null when both are absent. This lookup sits outside
        // the document block, so it works without a document section.
        request.DefaultMaster = Attr(root, "defaultMaster") ?? root.Element("defaultMaster")?.Value.Trim();

        var data = root.Element("data");
        if (data is not null)
        {
            // Values without a name attribute are skipped. A repeated name overwrites the earlier
            // entry through the indexer, so the last occurrence wins. Values are stored untrimmed.
            foreach (var value in data.Elements("value"))
            {
                var name = Attr(value, "name");
                if (name is not null)
                {
                    request.Data[name] = value.Value;
                }
            }
        }

        // A missing container element is replaced by an empty sequence, so the collections stay as
        // initialized. Items keep document order.
        foreach (var el in root.Element("templates")?.Elements("template") ?? Enumerable.Empty<XElement>())
        {
            request.Templates.Add(ReadTemplate(el));
        }
        foreach (var el in root.Element("masterPages")?.Elements("master") ?? Enumerable.Empty<XElement>())
        {
            request.MasterPages.Add(ReadMaster(el));
        }
        // Page order in the XML becomes page order in the request.
        foreach (var el in root.Element("pages")?.Elements("page") ?? Enumerable.Empty<XElement>())
        {
            request.Pages.Add(ReadPage(el));
        }

        var invoice = root.Element("invoice");
        if (invoice is not null)
        {
            request.Invoice = ReadInvoice(invoice);
        }

        var hyphenation = root.Element("hyphenation");
        if (hyphenation is not null)
        {
            // Both limits are assigned only when they parse as integers; anything else leaves the
            // request's existing values. Unlike the rest of the parser, these calls pass no
            // culture.
            if (int.TryParse(Attr(hyphenation, "leftMin"), out var left)) request.HyphenationLeftMin = left;
            if (int.TryParse(Attr(hyphenation, "rightMin"), out var right)) request.HyphenationRightMin = right;
            foreach (var pattern in hyphenation.Elements("pattern"))
            {
                // Pattern texts are added raw and in order, without trimming or validation.
                request.HyphenationPatterns.Add(pattern.Value);
            }
        }
        return request;
    }

    private static GenerationTemplate ReadTemplate(XElement el)
    {
        // A template without a name gets an empty string rather than null. A parameter's Default
        // stays null when its attribute is absent.
        var template = new GenerationTemplate { Name = Attr(el, "name") ?? string.Empty };
        foreach (var parameter in el.Element("parameters")?.Elements("parameter") ?? Enumerable.Empty<XElement>())
        {
            template.Parameters.Add(new GenerationParameter { Name = Attr(parameter, "name") ?? string.Empty, Default = Attr(parameter, "default") });
        }
        // Every child element of objects is read, whatever its element name. The name only decides
        // the default type in ReadObject.
        foreach (var obj in el.Element("objects")?.Elements() ?? Enumerable.Empty<XElement>())
        {
            template.Objects.Add(ReadObject(obj));
        }
        return template;
    }

    private static GenerationMaster ReadMaster(XElement el)
    {
        // Spread is false both when the attribute is missing and when it is anything other than
        // "true".
        var master = new GenerationMaster
        {
            Name = Attr(el, "name") ?? string.Empty,
            PageSize = Attr(el, "pageSize"),
            BasedOn = Attr(el, "basedOn"),
            Spread = XmlOptionalBool(Attr(el, "spread")) ?? false,
        };
        foreach (var item in el.Elements("item"))
        {
            // Each item element doubles as the object definition: its own attributes and children
            // are read by ReadObject, and its name is kept beside the object for hiding or
            // overriding on pages.
            master.Items.Add(new GenerationMasterItem { Name = Attr(item, "name") ?? string.Empty, Object = ReadObject(item) });
        }
        return master;
    }

    private static GenerationPage ReadPage(XElement el)
    {
        var page = new GenerationPage
        {
            PageSize = Attr(el, "pageSize"),
            Master = Attr(el, "master"),
            Spread = XmlOptionalBool(Attr(el, "spread")) ?? false,
        };
        // Only object, partial and repeat children become page objects. Siblings such as
        // hideMasterItems and overrideMasterItems are skipped here and read separately below.
        foreach (var obj in el.Elements())
        {
            var name = obj.Name.LocalName;
            if (name is "object" or "partial" or "repeat")
            {
                page.Objects.Add(ReadObject(obj));
            }
        }
        var hide = el.Element("hideMasterItems");
        if (hide is not null)
        {
            // Entries without a name, or with an empty one, are dropped, so the list holds only
            // usable names.
            page.HideMasterItems = hide.Elements("item")
                .Select(it => Attr(it, "name") ?? string.Empty)
                .Where(n => n.Length > 0)
                .ToList();
        }
        var over = el.Element("overrideMasterItems");
        if (over is not null)
        {
            // Unlike the hide list, empty names are not filtered here; an item without a name is
            // kept with Name set to an empty string.
            page.OverrideMasterItems = over.Elements("item")
                .Select(it => new GenerationMasterItem { Name = Attr(it, "name") ?? string.Empty, Object = ReadObject(it) })
                .ToList();
        }
        return page;
    }

    private static GenerationObject ReadObject(XElement el)
    {
        // An explicit type attribute always wins. Otherwise partial and repeat elements keep their
        // element name as type and everything else becomes "text", so <object x="10"/> is a text
        // object.
        var type = Attr(el, "type") ?? el.Name.LocalName switch { "partial" => "partial", "repeat" => "repeat", _ => "text" };
        // Numeric attributes default to 0 when missing or unparseable, except LineWidth, Opacity
        // and ReferencePage, which default to 1 only when the attribute is absent. Color lists
        // come from NumbersAttr, so color="1 0 0" becomes [1, 0, 0]. For ImageData, the attribute
        // wins over trimmed element text.
        var obj = new GenerationObject
        {
            Type = type,
            X = NumberAttr(el, "x"),
            Y = NumberAttr(el, "y"),
            Width = NumberAttr(el, "width"),
            Height = NumberAttr(el, "height"),
            Text = Attr(el, "text"),
            FontSize = NumberAttr(el, "fontSize"),
            Align = Attr(el, "align"),
            FontFamily = Attr(el, "fontFamily"),
            Bold = XmlBool(Attr(el, "bold")),
            Italic = XmlBool(Attr(el, "italic")),
            LineHeight = NumberAttr(el, "lineHeight"),
            ParagraphSpacing = NumberAttr(el, "paragraphSpacing"),
            Color = NumbersAttr(el, "color"),
            Dash = Attr(el, "dash"),
            ReferenceFile = Attr(el, "referenceFile"),
            Fill = NumbersAttr(el, "fill"),
            Stroke = NumbersAttr(el, "stroke"),
            LineWidth = HasAttr(el, "lineWidth") ? NumberAttr(el, "lineWidth") : 1,
            Opacity = HasAttr(el, "opacity") ? NumberAttr(el, "opacity") : 1,
            Rotation = NumberAttr(el, "rotation"),
            Template = Attr(el, "template"),
            ReferencePage = HasAttr(el, "referencePage") ? (int)NumberAttr(el, "referencePage") : 1,
            FrameName = Attr(el, "frameName"),
            LinkTo = Attr(el, "linkTo"),
            Url = Attr(el, "url"),
            Anchor = Attr(el, "anchor"),
            JumpTo = Attr(el, "jumpTo"),
            ImageData = Attr(el, "imageData") ?? el.Element("imageData")?.Value.Trim(),
            Fit = Attr(el, "fit"),
            RelativeTo = Attr(el, "relativeTo"),
            Placement = Attr(el, "placement"),
            Gap = NumberAttr(el, "gap"),
        };
        var arguments = el.Element("arguments");
        if (arguments is not null)
        {
            // Argument names are compared ordinally, so they are case-sensitive. The dictionary is
            // created only when an arguments element exists, and a repeated name keeps the last
            // value.
            obj.Arguments = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var arg in arguments.Elements("arg"))
            {
                var name = Attr(arg, "name");
                if (name is not null)
                {
                    obj.Arguments[name] = arg.Value;
                }
            }
        }
        // Both step distances default to 0 when missing or unparseable.
        obj.StepX = NumberAttr(el, "stepX");
        obj.StepY = NumberAttr(el, "stepY");
        var records = el.Element("records");
        if (records is not null)
        {
            // Datensätze aus records/record mit value-Elementen.
            obj.Records = new List<Dictionary<string, string>>();
            // Each record gets its own dictionary, so an empty record still adds an entry and
            // keeps the record count equal to the number of record elements.
            foreach (var rec in records.Elements("record"))
            {
                var fields = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var value in rec.Elements("value"))
                {
                    var name = Attr(value, "name");
                    if (name is not null)
                    {
                        fields[name] = value.Value;
                    }
                }
                obj.Records.Add(fields);
            }
        }
        // A columns attribute takes precedence; otherwise the text of a columns element is split
        // by SplitNumbers, which also accepts line breaks and tabs. columns="100, 50;50" yields
        // [100, 50, 50]. Null results when neither source gives a number.
        obj.Columns = NumbersAttr(el, "columns") is not null ? NumbersAttr(el, "columns")!.ToList() : SplitNumbers(el.Element("columns")?.Value)?.ToList();
        // HeaderRows is only assigned when the attribute parses as an integer, so an absent
        // attribute keeps the object's own value.
        if (int.TryParse(Attr(el, "headerRows"), out var headerRows))
        {
            obj.HeaderRows = headerRows;
        }
        // Tabellenrahmen und Hintergrund der Kopfzeilen.
        obj.Border = NumbersAttr(el, "border");
        // Like Border, the header background is an optional number list, null when absent.
        obj.HeaderBackground = NumbersAttr(el, "headerBackground");
        var tableRows = el.Element("rows");
        if (tableRows is not null)
        {
            obj.TableRows = new List<GenerationTableRow>();
            foreach (var rowEl in tableRows.Elements("row"))
            {
                var row = new GenerationTableRow();
                foreach (var cellEl in rowEl.Elements("cell"))
                {
                    // Cell text comes from the text attribute. Without it, a cell that has an
                    // objects child gets null. Otherwise only the cell's direct text nodes are
                    // joined and trimmed, which includes CDATA but skips text inside child
                    // elements: <cell> Sum <borderTop/></cell> gives "Sum". The background image
                    // element wins over the attribute and is not trimmed.
                    var cell = new GenerationCell
                    {
                        Text = Attr(cellEl, "text") ?? (cellEl.Elements("objects").Any() ? null : string.Concat(cellEl.Nodes().OfType<XText>().Select(t => t.Value)).Trim()),
                        FontSize = NumberAttr(cellEl, "fontSize"),
                        Align = Attr(cellEl, "align"),
                        Background = NumbersAttr(cellEl, "background"),
                        Color = NumbersAttr(cellEl, "color"),
                        BackgroundGradient = ReadGradient(cellEl, "backgroundGradient"),
                        BackgroundImageData = cellEl.Element("backgroundImageData")?.Value ?? Attr(cellEl, "backgroundImageData"),
                        BackgroundImageFit = Attr(cellEl, "backgroundImageFit"),
                        BorderTop = ReadLine(cellEl, "borderTop"),
                        BorderRight = ReadLine(cellEl, "borderRight"),
                        BorderBottom = ReadLine(cellEl, "borderBottom"),
                        BorderLeft = ReadLine(cellEl, "borderLeft"),
                    };
                    // Beliebige Objekte in der Zelle, Inhalt aus objects.
                    var cellObjects = cellEl.Element("objects");
                    // Each child of objects is read recursively through ReadObject, so a cell can
                    // itself hold tables or groups.
                    if (cellObjects is not null)
                    {
                        cell.Objects = new List<GenerationObject>();
                        foreach (var contained in cellObjects.Elements())
                        {
                            cell.Objects.Add(ReadObject(contained));
                        }
                    }
                    // Cells and rows are appended in document order; rows with differing cell
                    // counts are kept as they are.
                    row.Cells.Add(cell);
                }
                obj.TableRows.Add(row);
            }
        }
        var children = el.Element("children");
        if (children is not null)
        {
            // Children are parsed with the same recursive ReadObject, so groups can nest to any
            // depth the XML has.
            obj.Children = new List<GenerationObject>();
            foreach (var child in children.Elements())
            {
                obj.Children.Add(ReadObject(child));
            }
        }
        // Skalierungsmodus des Gruppenobjekts.
        obj.GroupResizeHorizontal = Attr(el, "groupResizeHorizontal");
        // Both resize modes are kept as raw strings and are null when absent.
        obj.GroupResizeVertical = Attr(el, "groupResizeVertical");
        var list = el.Element("items");
        if (list is not null)
        {
            // List item texts are stored untrimmed and in document order.
            obj.Items = new List<string>();
            foreach (var value in list.Elements("item"))
            {
                obj.Items.Add(value.Value);
            }
        }
        obj.Marker = Attr(el, "marker");
        // MarkerWidth is only set when the attribute exists, so an absent attribute keeps whatever
        // the object already holds instead of 0. A present but unparseable value gives 0.
        if (HasAttr(el, "markerWidth"))
        {
            obj.MarkerWidth = NumberAttr(el, "markerWidth");
        }
        obj.Indent = NumberAttr(el, "indent");
        obj.IndexTerm = Attr(el, "indexTerm");
        obj.IndexSubTerm = Attr(el, "indexSubTerm");
        obj.IndexSortKey = Attr(el, "indexSortKey");
        // Eingebettete SVG-Grafik im <svgContent>-Element: Kindelemente werden als Markup
        // übernommen, sonst der Textinhalt.
        var svgContent = el.Element("svgContent");
        if (svgContent is not null)
        {
            // Child elements are re-serialized through ToString and concatenated, which keeps
            // their markup; loose text between them is dropped. Without child elements, the
            // element's text value is used instead.
            obj.SvgContent = svgContent.HasElements
                ? string.Concat(svgContent.Elements().Select(c => c.ToString()))
                : svgContent.Value;
        }
        // Formel als LaTeX-Quelltext im <latex>-Element.
        var latex = el.Element("latex");
        // The LaTeX source is kept untrimmed, and Latex stays unset when the element is missing.
        if (latex is not null) obj.Latex = latex.Value;
        // Display is true only for a case-insensitive "true".
        obj.Display = string.Equals(Attr(el, "display"), "true", StringComparison.OrdinalIgnoreCase);
        // Kennung für jede Objektart.
        obj.Role = Attr(el, "role");
        // Farbverlauf als Kind-Element.
        obj.FillGradient = ReadGradient(el, "fillGradient");
        // Barcode-Parameter.
        obj.Symbology = Attr(el, "symbology");
        // SwissCross, like BarcodeText below, is off unless the attribute is a case-insensitive
        // "true".
        obj.SwissCross = string.Equals(Attr(el, "swissCross"), "true", StringComparison.OrdinalIgnoreCase);
        obj.Background = NumbersAttr(el, "background");
        obj.BackgroundTransparent = XmlBool(Attr(el, "backgroundTransparent"));
        obj.ModuleSize = NumberAttr(el, "moduleSize");
        // QuietZone is tri-state. An absent attribute gives null, "true" gives true, and any other
        // present value gives false.
        obj.QuietZone = HasAttr(el, "quietZone") ? XmlBool(Attr(el, "quietZone")) : null;
        // An absent attribute gives null; a present but unparseable value gives 0 through
        // NumberAttr.
        obj.QuietZoneModules = HasAttr(el, "quietZoneModules") ? (int)NumberAttr(el, "quietZoneModules") : null;
        obj.BarcodeText = string.Equals(Attr(el, "barcodeText"), "true", StringComparison.OrdinalIgnoreCase);
        // GuardBars follows the same tri-state pattern as QuietZone.
        obj.GuardBars = HasAttr(el, "guardBars") ? XmlBool(Attr(el, "guardBars")) : null;
        obj.BackgroundGradient = ReadGradient(el, "backgroundGradient");
        obj.ModuleShape = Attr(el, "moduleShape");
        obj.CenterShape = Attr(el, "centerShape");
        obj.CenterShapeColor = NumbersAttr(el, "centerShapeColor");
        obj.CenterShapeSize = NumberAttr(el, "centerShapeSize");
        obj.CenterImageSize = NumberAttr(el, "centerImageSize");
        // CenterImageSeparator also stays null unless the attribute is present.
        obj.CenterImageSeparator = HasAttr(el, "centerImageSeparator") ? XmlBool(Attr(el, "centerImageSeparator")) : null;
        obj.Iban = Attr(el, "iban");
        // Amount is assigned only on a successful parse, so a missing or invalid amount leaves the
        // property untouched rather than setting 0.
        if (double.TryParse(Attr(el, "amount"), NumberStyles.Float, CultureInfo.InvariantCulture, out var amount))
        {
            obj.Amount = amount;
        }
        obj.Currency = Attr(el, "currency");
        obj.ReferenceType = Attr(el, "referenceType");
        obj.Reference = Attr(el, "reference");
        // For the message and the billing info, the attribute wins over trimmed element text.
        obj.Message = Attr(el, "message") ?? el.Element("message")?.Value.Trim();
        obj.BillingInfo = Attr(el, "billingInfo") ?? el.Element("billingInfo")?.Value.Trim();
        // The object's language comes from the plain language attribute.
        obj.QrLanguage = Attr(el, "language");
        // ReadAddress returns null for a missing element, so creditor and debtor stay null when
        // not given.
        obj.Creditor = ReadAddress(el.Element("creditor"));
        obj.Debtor = ReadAddress(el.Element("debtor"));
        var field = el.Element("field");
        if (field is not null)
        {
            // MaxLen and the numeric sizes fall back to 0, and every boolean defaults to false
            // unless it is "true".
            obj.Field = new GenerationFormField
            {
                Kind = Attr(field, "kind"),
                Name = Attr(field, "name"),
                Value = Attr(field, "value"),
                Multiline = XmlBool(Attr(field, "multiline")),
                MaxLen = (int)NumberAttr(field, "maxLen"),
                Password = XmlBool(Attr(field, "password")),
                ReadOnly = XmlBool(Attr(field, "readOnly")),
                Required = XmlBool(Attr(field, "required")),
                FontSize = NumberAttr(field, "fontSize"),
                Checked = XmlBool(Attr(field, "checked")),
                OnValue = Attr(field, "onValue"),
                Editable = XmlBool(Attr(field, "editable")),
                MultiSelect = XmlBool(Attr(field, "multiSelect")),
                Sort = XmlBool(Attr(field, "sort")),
                Caption = Attr(field, "caption"),
                Action = Attr(field, "action"),
                Url = Attr(field, "url"),
                BackgroundColor = NumbersAttr(field, "backgroundColor"),
                BorderColor = NumbersAttr(field, "borderColor"),
                BorderWidth = NumberAttr(field, "borderWidth"),
            };
            var choices = field.Element("choices");
            if (choices is not null)
            {
                // A choice's value attribute wins over its text content; an empty value attribute
                // counts as present and yields "".
                obj.Field.Choices = choices.Elements("choice").Select(c => Attr(c, "value") ?? c.Value).ToList();
            }
            var options = field.Element("options");
            if (options is not null)
            {
                // The radio options' geometry defaults to 0 per attribute, and Value is null when
                // the value attribute is missing.
                obj.Field.Options = options.Elements("option").Select(op => new GenerationRadioOption
                {
                    Value = Attr(op, "value"),
                    X = NumberAttr(op, "x"),
                    Y = NumberAttr(op, "y"),
                    Width = NumberAttr(op, "width"),
                    Height = NumberAttr(op, "height"),
                }).ToList();
            }
        }
        var runs = el.Element("runs");
        if (runs is not null)
        {
            obj.Runs = new List<GenerationRun>();
            foreach (var run in runs.Elements("run"))
            {
                // Run text comes from the attribute, or from the untrimmed element value, so
                // spaces at the edges of a run survive.
                obj.Runs.Add(new GenerationRun
                {
                    Text = Attr(run, "text") ?? run.Value,
                    Bold = XmlBool(Attr(run, "bold")),
                    Italic = XmlBool(Attr(run, "italic")),
                    FontSize = NumberAttr(run, "fontSize"),
                    Color = NumbersAttr(run, "color"),
                });
            }
        }
        var textWrap = el.Element("textWrap");
        if (textWrap is not null)
        {
            // Mode and Side are kept as raw strings, and each inset defaults to 0.
            obj.TextWrap = new GenerationTextWrap
            {
                Mode = Attr(textWrap, "mode"),
                Side = Attr(textWrap, "side"),
                InsetLeft = NumberAttr(textWrap, "insetLeft"),
                InsetRight = NumberAttr(textWrap, "insetRight"),
                InsetTop = NumberAttr(textWrap, "insetTop"),
                InsetBottom = NumberAttr(textWrap, "insetBottom"),
            };
        }
        return obj;
    }

    private static GenerationInvoice ReadInvoice(XElement el)
    {
        // Dates, currency and modes are kept as unparsed strings. Intro and closing texts prefer
        // the attribute over trimmed element text. Seller and buyer are null when their elements
        // are missing.
        var invoice = new GenerationInvoice
        {
            Number = Attr(el, "number"),
            Date = Attr(el, "date"),
            ServiceDate = Attr(el, "serviceDate"),
            ServiceDateEnd = Attr(el, "serviceDateEnd"),
            CustomerReference = Attr(el, "customerReference"),
            IntroText = Attr(el, "introText") ?? el.Element("introText")?.Value.Trim(),
            ClosingText = Attr(el, "closingText") ?? el.Element("closingText")?.Value.Trim(),
            Currency = Attr(el, "currency"),
            VatMode = Attr(el, "vatMode"),
            Rounding = Attr(el, "rounding"),
            Seller = ReadParty(el.Element("seller")),
            Buyer = ReadParty(el.Element("buyer")),
        };
        foreach (var line in el.Element("lines")?.Elements("line") ?? Enumerable.Empty<XElement>())
        {
            // Money and rates are read as decimal through DecimalAttr, so missing or invalid
            // values become 0; quantity="19,5" fails to parse and gives 0.
            invoice.Lines.Add(new GenerationInvoiceLine
            {
                Description = Attr(line, "description") ?? line.Value.Trim(),
                Quantity = DecimalAttr(line, "quantity"),
                UnitPrice = DecimalAttr(line, "unitPrice"),
                VatRatePercent = DecimalAttr(line, "vatRatePercent"),
                Unit = Attr(line, "unit"),
                DiscountPercent = DecimalAttr(line, "discountPercent"),
            });
        }
        var discount = el.Element("discount");
        if (discount is not null)
        {
            invoice.Discount = new GenerationInvoiceDiscount
            {
                Percent = DecimalAttr(discount, "percent"),
                Amount = DecimalAttr(discount, "amount"),
                Label = Attr(discount, "label"),
            };
        }
        foreach (var term in el.Element("paymentTerms")?.Elements("term") ?? Enumerable.Empty<XElement>())
        {
            // The cast from decimal to int drops the fraction ("14.9" becomes 14) and throws
            // OverflowException for values outside the int range.
            invoice.PaymentTerms.Add(new GenerationInvoicePaymentTerm
            {
                DiscountPercent = DecimalAttr(term, "discountPercent"),
                Days = (int)DecimalAttr(term, "days"),
            });
        }
        var payment = el.Element("payment");
        if (payment is not null)
        {
            // WithBillingInformation stays true unless the attribute is exactly "false" in any
            // case.
            invoice.Payment = new GenerationInvoicePayment
            {
                Iban = Attr(payment, "iban"),
                ReferenceType = Attr(payment, "referenceType"),
                Reference = Attr(payment, "reference"),
                WithBillingInformation = !string.Equals(Attr(payment, "withBillingInformation"), "false", StringComparison.OrdinalIgnoreCase),
            };
        }
        return invoice;
    }

    private static GenerationInvoiceParty? ReadParty(XElement? el)
    {
        // A missing party element gives null, so callers can tell an absent seller or buyer from
        // an empty one.
        if (el is null)
        {
            return null;
        }
        var party = new GenerationInvoiceParty
        {
            Name = Attr(el, "name") ?? el.Element("name")?.Value.Trim(),
            Street = Attr(el, "street"),
            HouseNumber = Attr(el, "houseNumber"),
            PostalCode = Attr(el, "postalCode"),
            Town = Attr(el, "town"),
            Country = Attr(el, "country"),
            VatNumber = Attr(el, "vatNumber"),
        };
        // Contact lines are trimmed and kept in document order.
        foreach (var line in el.Elements("contactLine"))
        {
            party.ContactLines.Add(line.Value.Trim());
        }
        return party;
    }

    /// <summary>
    /// This uses NumberStyles.Float with the invariant culture, so a dot is the only decimal
    /// separator and no grouping separators are allowed. Missing or invalid text yields 0.
    /// </summary>
    private static decimal DecimalAttr(XElement el, string name) =>
        decimal.TryParse(el.Attribute(name)?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : decimal.Zero;

    /// <summary>
    /// Each field takes the attribute first and otherwise the trimmed child element of the same
    /// name, so the two forms can be mixed within one address.
    /// </summary>
    private static GenerationAddress? ReadAddress(XElement? el)
    {
        if (el is null)
        {
            return null;
        }
        return new GenerationAddress
        {
            Name = Attr(el, "name") ?? el.Element("name")?.Value.Trim(),
            Street = Attr(el, "street") ?? el.Element("street")?.Value.Trim(),
            HouseNumber = Attr(el, "houseNumber") ?? el.Element("houseNumber")?.Value.Trim(),
            PostalCode = Attr(el, "postalCode") ?? el.Element("postalCode")?.Value.Trim(),
            Town = Attr(el, "town") ?? el.Element("town")?.Value.Trim(),
            Country = Attr(el, "country") ?? el.Element("country")?.Value.Trim(),
        };
    }

    /// <summary>Zerlegt einen Zahlentext (durch Leerraum, Komma oder Semikolon getrennt) in Werte.</summary>
    private static double[]? SplitNumbers(string? raw)
    {
        // Blank or whitespace-only input gives null rather than an empty array.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        var values = new List<double>();
        // Besides space, comma and semicolon, this accepts line breaks and tabs, for values
        // written as element text over several lines.
        foreach (var part in raw.Split(new[] { ' ', ',', ';', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Tokens that are not numbers are skipped silently, so "0.1;0.2 x" gives [0.1, 0.2].
            if (double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                values.Add(number);
            }
        }
        // When every token fails to parse, the result is null, matching the blank case.
        return values.Count > 0 ? values.ToArray() : null;
    }

    /// <summary>Liest einen Lesezeichen-Ast (mit Kindern) aus dem <c>outline</c>-Baum.</summary>
    private static GenerationOutlineItem ReadOutlineItem(XElement el)
    {
        // Page and coordinates default to 0. Open is true unless the attribute is "false", so
        // entries start expanded by default.
        var item = new GenerationOutlineItem
        {
            Title = Attr(el, "title"),
            Page = (int)NumberAttr(el, "page"),
            X = NumberAttr(el, "x"),
            Y = NumberAttr(el, "y"),
            Open = !string.Equals(Attr(el, "open"), "false", StringComparison.OrdinalIgnoreCase),
        };
        // Recursion over nested item elements builds the tree; depth follows the XML.
        foreach (var child in el.Elements("item"))
        {
            item.Children.Add(ReadOutlineItem(child));
        }
        return item;
    }

    /// <summary>
    /// A missing attribute gives null, but an empty one gives "". An empty attribute therefore
    /// still wins over element fallbacks in the ?? chains above.
    /// </summary>
    private static string? Attr(XElement el, string name) => el.Attribute(name)?.Value;

    private static GenerationGradient? ReadGradient(XElement el, string name)
    {
        var g = el.Element(name);
        if (g is null)
        {
            return null;
        }
        // The defaults x1 = 1 and cx = cy = radius = 0.5, with x0, y0 and y1 at 0, produce a
        // horizontal axis from 0 to 1 and a circle centered in a unit box when nothing is
        // specified.
        var gradient = new GenerationGradient
        {
            Type = Attr(g, "type"),
            X0 = NumberAttr(g, "x0"),
            Y0 = NumberAttr(g, "y0"),
            X1 = HasAttr(g, "x1") ? NumberAttr(g, "x1") : 1,
            Y1 = NumberAttr(g, "y1"),
            CenterX = HasAttr(g, "cx") ? NumberAttr(g, "cx") : 0.5,
            CenterY = HasAttr(g, "cy") ? NumberAttr(g, "cy") : 0.5,
            Radius = HasAttr(g, "radius") ? NumberAttr(g, "radius") : 0.5,
        };
        foreach (var stop in g.Elements("stop"))
        {
            // A stop's color attribute is preferred; otherwise the stop's text is split as a
            // number list. The offset defaults to 0.
            gradient.Stops.Add(new GenerationGradientStop
            {
                Offset = NumberAttr(stop, "offset"),
                Color = NumbersAttr(stop, "color") ?? SplitNumbers(stop.Value),
            });
        }
        return gradient;
    }

    private static GenerationLine? ReadLine(XElement el, string name)
    {
        var line = el.Element(name);
        // A missing border element gives null. A present one with no width gets width 0.
        return line is null ? null : new GenerationLine
        {
            Width = NumberAttr(line, "width"),
            Color = NumbersAttr(line, "color"),
            Dash = Attr(line, "dash"),
        };
    }

    /// <summary>
    /// This checks presence only, so lineWidth="" counts as present and then reads as 0 through
    /// NumberAttr.
    /// </summary>
    private static bool HasAttr(XElement el, string name) => el.Attribute(name) is not null;

    /// <summary>
    /// Null and any text other than a case-insensitive "true" give false.
    /// </summary>
    private static bool XmlBool(string? value) => string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>Liest einen optionalen Wahrheitswert; fehlt der Wert, ergibt sich null.</summary>
    private static bool? XmlOptionalBool(string? value) => value is null ? null : string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Parsing uses NumberStyles.Float with the invariant culture, so "1e3" gives 1000, while "1,5"
    /// fails and, like a missing attribute, gives 0.
    /// </summary>
    private static double NumberAttr(XElement el, string name) =>
        double.TryParse(el.Attribute(name)?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;

    /// <summary>
    /// The value is split on space, comma and semicolon with entries trimmed, so "255, 0;0" gives
    /// [255, 0, 0]. Unparseable tokens are skipped.
    /// </summary>
    private static double[]? NumbersAttr(XElement el, string name)
    {
        var raw = Attr(el, name);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        var values = new List<double>();
        foreach (var part in raw.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                values.Add(value);
            }
        }
        // When no token parses, the result is null, so callers can treat "no usable numbers" the
        // same as a missing attribute.
        return values.Count > 0 ? values.ToArray() : null;
    }
}
