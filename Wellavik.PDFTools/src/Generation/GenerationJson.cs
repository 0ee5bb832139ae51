/*
 * Turns a JSON payload into a GenerationRequest by walking a parsed JsonDocument once, from the
 * top down. Parse reads the document settings, data, templates, master pages, pages, invoice and
 * hyphenation options, and hands nested parts to the Read methods; those recurse through
 * ReadObject for drawing objects, table cells, children and master items. Small accessors (String,
 * Number, Decimal, Bool, OptionalBool, Numbers, ValueToString) each read one property and fall
 * back to null, zero or false when the key is missing or has the wrong JSON kind, so loosely typed
 * input mostly yields defaults instead of errors. Every method is static and shares no state, and
 * all values are copied into strings, numbers and new model objects before Parse disposes the
 * document.
 */
using System.Text.Json;

namespace Wellavik.PDFTools.Generation;

/// <summary>Parses the JSON template payload into a neutral generation request.</summary>
public static class GenerationJson
{
    public static GenerationRequest Parse(string json)
    {
        // A null argument throws ArgumentNullException, and malformed JSON makes
        // JsonDocument.Parse throw JsonException, so callers see bad input as an exception rather
        // than as an empty request.
        ArgumentNullException.ThrowIfNull(json);
        // The using disposes the document when Parse returns. This works because no JsonElement is
        // stored in the request: everything is read out into strings, numbers and model objects
        // first.
        using var document = JsonDocument.Parse(json);
        // TryObject checks the root's kind, but the direct root.TryGetProperty calls further down
        // do not, so the root must be a JSON object; on an array or scalar root,
        // JsonElement.TryGetProperty throws InvalidOperationException.
        var root = document.RootElement;
        var request = new GenerationRequest();
        if (TryObject(root, "document", out var doc))
        {
            // String returns null both for a missing key and for a non-string value, so "title": 5
            // leaves Title null rather than "5".
            request.Document.PageSize = String(doc, "pageSize");
            request.Document.Title = String(doc, "title");
            request.Document.Author = String(doc, "author");
            request.Document.Subject = String(doc, "subject");
            request.Document.Creator = String(doc, "creator");
            request.Document.Keywords = String(doc, "keywords");
            // Bool is true only for a literal JSON true, so "xmp": "true" or "xmp": 1 both read as
            // false.
            request.Document.Xmp = Bool(doc, "xmp");
            request.Document.PageMode = String(doc, "pageMode");
            request.Document.Tagged = Bool(doc, "tagged");
            request.Document.Lang = String(doc, "lang");
            request.Document.PdfX = String(doc, "pdfx");
            request.Document.PdfA = String(doc, "pdfa");
            request.Document.PdfUa = String(doc, "pdfua");
            // Trapped keeps three outcomes: JSON booleans become the strings "true" or "false", a
            // string passes through unchanged, and any other kind such as a number or null gives
            // null. Without the key, the property is left as the model initializes it.
            if (doc.TryGetProperty("trapped", out var trapped))
                request.Document.Trapped = trapped.ValueKind switch { JsonValueKind.True => "true", JsonValueKind.False => "false", JsonValueKind.String => trapped.GetString(), _ => null };
            // Number falls back to 0 and the cast truncates toward zero, so "pageRotation": 90.9
            // becomes 90 and a missing key becomes 0.
            request.Document.PageRotation = (int)Number(doc, "pageRotation");
            // OpenAt is created only when "openAt" is an object. Page, x and y each default to 0
            // independently, and the page number is truncated like the rotation above.
            if (doc.TryGetProperty("openAt", out var openAt) && openAt.ValueKind == JsonValueKind.Object)
                request.Document.OpenAt = new GenerationOpenAt { Page = (int)Number(openAt, "page"), X = Number(openAt, "x"), Y = Number(openAt, "y") };
            // Encryption values are copied as raw strings, and each field is null when missing or
            // non-string.
            if (doc.TryGetProperty("encrypt", out var encrypt) && encrypt.ValueKind == JsonValueKind.Object)
                request.Document.Encrypt = new GenerationEncryption { UserPassword = String(encrypt, "userPassword"), OwnerPassword = String(encrypt, "ownerPassword"), Algorithm = String(encrypt, "algorithm") };
            // ProfileComponents defaults to 4 when the key is absent or not a number. GetInt32
            // throws FormatException on a non-integral number such as 3.5, unlike the truncating
            // (int)Number casts used elsewhere.
            if (doc.TryGetProperty("outputIntent", out var oi) && oi.ValueKind == JsonValueKind.Object)
                request.Document.OutputIntent = new GenerationOutputIntent
                {
                    Condition = String(oi, "condition"), Identifier = String(oi, "identifier"),
                    IccProfile = String(oi, "iccProfile"), ProfileUrl = String(oi, "profileUrl"),
                    ProfileChecksum = String(oi, "profileChecksum"), ProfileName = String(oi, "profileName"),
                    ProfileComponents = oi.TryGetProperty("profileComponents", out var pc) && pc.ValueKind == JsonValueKind.Number ? pc.GetInt32() : 4,
                };
            // Bleed and pasteboard are assigned only for numeric values, so a missing key or a
            // string value keeps the model's own default instead of forcing 0.
            if (doc.TryGetProperty("bleedMm", out var bleed) && bleed.ValueKind == JsonValueKind.Number)
                request.Document.BleedMm = bleed.GetDouble();
            if (doc.TryGetProperty("pasteboardMm", out var pasteboard) && pasteboard.ValueKind == JsonValueKind.Number)
                request.Document.PasteboardMm = pasteboard.GetDouble();
            // Each print mark is off unless its key is literally true.
            if (doc.TryGetProperty("printMarks", out var pm) && pm.ValueKind == JsonValueKind.Object)
                request.Document.PrintMarks = new GenerationPrintMarks { CropMarks = Bool(pm, "cropMarks"), RegistrationMarks = Bool(pm, "registrationMarks"), ColorBar = Bool(pm, "colorBar"), PageInformation = Bool(pm, "pageInformation") };
            // Each watermark number falls back on its own: {"text":"Draft"} yields FontSize 48,
            // Opacity 0.3, Rotation 45 and Gray 0.5, while {"opacity":0.1} changes only the
            // opacity.
            if (doc.TryGetProperty("watermark", out var wm) && wm.ValueKind == JsonValueKind.Object)
                request.Document.Watermark = new GenerationWatermark
                {
                    Text = String(wm, "text"),
                    FontSize = wm.TryGetProperty("fontSize", out var wfs) && wfs.ValueKind == JsonValueKind.Number ? wfs.GetDouble() : 48,
                    Opacity = wm.TryGetProperty("opacity", out var wop) && wop.ValueKind == JsonValueKind.Number ? wop.GetDouble() : 0.3,
                    Rotation = wm.TryGetProperty("rotation", out var wr) && wr.ValueKind == JsonValueKind.Number ? wr.GetDouble() : 45,
                    Gray = wm.TryGetProperty("gray", out var wg) && wg.ValueKind == JsonValueKind.Number ? wg.GetDouble() : 0.5,
                };
            // OptionalBool returns null for an absent or non-boolean flag, so "not given" stays
            // distinct from an explicit false. NumCopies likewise stays null unless the value is
            // numeric, and GetInt32 throws on a fractional count.
            if (doc.TryGetProperty("viewerPreferences", out var vp) && vp.ValueKind == JsonValueKind.Object)
                request.Document.ViewerPreferences = new GenerationViewerPreferences
                {
                    HideToolbar = OptionalBool(vp, "hideToolbar"), HideMenubar = OptionalBool(vp, "hideMenubar"),
                    HideWindowUi = OptionalBool(vp, "hideWindowUi"), FitWindow = OptionalBool(vp, "fitWindow"),
                    CenterWindow = OptionalBool(vp, "centerWindow"), DisplayDocTitle = OptionalBool(vp, "displayDocTitle"),
                    Direction = String(vp, "direction"), PrintScaling = String(vp, "printScaling"),
                    Duplex = String(vp, "duplex"),
                    NumCopies = vp.TryGetProperty("numCopies", out var nc) && nc.ValueKind == JsonValueKind.Number ? nc.GetInt32() : null,
                };
            request.Document.MathFont = String(doc, "mathFont");
            // Outline entries are read recursively through ReadOutlineItem and appended in array
            // order. Each entry must be an object, because ReadOutlineItem probes it with an
            // unguarded TryGetProperty.
            if (doc.TryGetProperty("outline", out var outline) && outline.ValueKind == JsonValueKind.Array)
                foreach (var item in outline.EnumerateArray()) request.Document.Outline.Add(ReadOutlineItem(item));
            // StartPage defaults to 0 and StartNumber to 1. Each label entry must be an object,
            // since "startNumber" is probed with an unguarded TryGetProperty, and a fractional
            // startNumber makes GetInt32 throw.
            if (doc.TryGetProperty("pageLabels", out var pageLabels) && pageLabels.ValueKind == JsonValueKind.Array)
                foreach (var item in pageLabels.EnumerateArray())
                    request.Document.PageLabels.Add(new GenerationPageLabel { StartPage = (int)Number(item, "startPage"), Style = String(item, "style"), Prefix = String(item, "prefix"), StartNumber = item.TryGetProperty("startNumber", out var startNumber) && startNumber.ValueKind == JsonValueKind.Number ? startNumber.GetInt32() : 1 });
            // Attachment data stays as the JSON string. A non-object entry still adds an
            // attachment whose fields are all null, because String checks the kind before reading.
            if (doc.TryGetProperty("attachments", out var attachments) && attachments.ValueKind == JsonValueKind.Array)
                foreach (var item in attachments.EnumerateArray())
                    request.Document.Attachments.Add(new GenerationAttachment { Name = String(item, "name"), Data = String(item, "data"), Description = String(item, "description"), MimeType = String(item, "mimeType") });
            // Title falls back to "Index" when the value is missing or not a string. AutoLink
            // stays on unless the value is literally false, so "autoLink": 0 keeps it on, while
            // GroupByLetter stays off unless the value is literally true.
            if (TryObject(doc, "index", out var idx))
            {
                request.Document.Index = new GenerationIndex
                {
                    Title = idx.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()! : "Index",
                    AutoLink = !idx.TryGetProperty("autoLink", out var al) || al.ValueKind != JsonValueKind.False,
                    GroupByLetter = idx.TryGetProperty("groupByLetter", out var gbl) && gbl.ValueKind == JsonValueKind.True,
                };
            }
            // Cover measures are read through Number, so each missing one is 0. The cover's
            // "bleedMm" is read from the cover object and is separate from the document-level
            // bleedMm above.
            if (TryObject(doc, "cover", out var cover))
            {
                request.Document.Cover = new GenerationCover
                {
                    Variant = String(cover, "variant"),
                    TrimSize = String(cover, "trimSize"),
                    SpineWidthMillimeters = Number(cover, "spineWidthMm"),
                    BleedMillimeters = Number(cover, "bleedMm"),
                    FlapWidthMillimeters = Number(cover, "flapWidthMm"),
                };
            }
        }
        // Data values of any JSON kind are flattened to strings by ValueToString. For example,
        // {"total": 12.50, "paid": true} stores "12.50" and "true", with the number kept exactly
        // as written.
        if (TryObject(root, "data", out var data))
            foreach (var property in data.EnumerateObject())
                request.Data[property.Name] = ValueToString(property.Value);
        // Templates, master pages and pages are appended in array order. Each entry must be a JSON
        // object, because the Read methods call TryGetProperty on it directly.
        if (root.TryGetProperty("templates", out var tpls) && tpls.ValueKind == JsonValueKind.Array)
            foreach (var tplEl in tpls.EnumerateArray())
                request.Templates.Add(ReadTemplate(tplEl));
        // DefaultMaster is null when the key is absent or not a string.
        request.DefaultMaster = String(root, "defaultMaster");
        if (root.TryGetProperty("masterPages", out var masters) && masters.ValueKind == JsonValueKind.Array)
            foreach (var masterEl in masters.EnumerateArray())
                request.MasterPages.Add(ReadMaster(masterEl));
        if (root.TryGetProperty("pages", out var pages) && pages.ValueKind == JsonValueKind.Array)
            foreach (var pageEl in pages.EnumerateArray())
                request.Pages.Add(ReadPage(pageEl));
        if (TryObject(root, "invoice", out var invoice))
            request.Invoice = ReadInvoice(invoice);

        // Non-string pattern entries are skipped rather than stringified, so ["ab1c", 5] adds only
        // "ab1c".
        if (root.TryGetProperty("hyphenationPatterns", out var hyphPatterns) && hyphPatterns.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var item in hyphPatterns.EnumerateArray()) if (item.ValueKind == System.Text.Json.JsonValueKind.String) request.HyphenationPatterns.Add(item.GetString() ?? string.Empty);
        // The minimums are assigned only when numeric; GetInt32 throws FormatException for a value
        // such as 2.5.
        if (root.TryGetProperty("hyphenationLeftMin", out var hypLeft) && hypLeft.ValueKind == System.Text.Json.JsonValueKind.Number) request.HyphenationLeftMin = hypLeft.GetInt32();
        if (root.TryGetProperty("hyphenationRightMin", out var hypRight) && hypRight.ValueKind == System.Text.Json.JsonValueKind.Number) request.HyphenationRightMin = hypRight.GetInt32();
        return request;
    }

    /// <summary>
    /// A master's Name falls back to the empty string, never null, while PageSize and BasedOn stay
    /// null when absent.
    /// </summary>
    private static GenerationMaster ReadMaster(JsonElement el)
    {
        var master = new GenerationMaster
        {
            Name = String(el, "name") ?? string.Empty,
            PageSize = String(el, "pageSize"),
            BasedOn = String(el, "basedOn"),
            Spread = Bool(el, "spread"),
        };
        // Each item element carries both its own name and the drawing-object fields, so the same
        // element feeds both the Name lookup and ReadObject. Items must therefore be JSON objects.
        if (el.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            foreach (var item in items.EnumerateArray())
                master.Items.Add(new GenerationMasterItem { Name = String(item, "name") ?? string.Empty, Object = ReadObject(item) });
        return master;
    }

    /// <summary>
    /// pageEl must be a JSON object, because the collection keys below are probed with
    /// TryGetProperty directly.
    /// </summary>
    private static GenerationPage ReadPage(JsonElement pageEl)
    {
        var page = new GenerationPage
        {
            PageSize = String(pageEl, "pageSize"),
            Master = String(pageEl, "master"),
            Spread = Bool(pageEl, "spread"),
        };
        if (pageEl.TryGetProperty("objects", out var objects) && objects.ValueKind == JsonValueKind.Array)
            foreach (var objEl in objects.EnumerateArray())
                page.Objects.Add(ReadObject(objEl));
        // Only string entries are kept, so ["logo", 3, "footer"] becomes ["logo", "footer"]. The
        // list is assigned only when the key holds an array.
        if (pageEl.TryGetProperty("hideMasterItems", out var hidden) && hidden.ValueKind == JsonValueKind.Array)
            page.HideMasterItems = hidden.EnumerateArray()
                .Where(h => h.ValueKind == JsonValueKind.String)
                .Select(h => h.GetString()!)
                .ToList();
        // Override items are read the same way as master items, a name plus the object fields from
        // one element. Non-object entries are filtered out before ReadObject, so they cannot make
        // it throw.
        if (pageEl.TryGetProperty("overrideMasterItems", out var overrideItems) && overrideItems.ValueKind == JsonValueKind.Array)
            page.OverrideMasterItems = overrideItems.EnumerateArray()
                .Where(o => o.ValueKind == JsonValueKind.Object)
                .Select(o => new GenerationMasterItem { Name = String(o, "name") ?? string.Empty, Object = ReadObject(o) })
                .ToList();
        return page;
    }

    /// <summary>
    /// A template name falls back to the empty string. A parameter's Default is null when missing
    /// or not a string, so "no default" and "empty default" stay distinguishable.
    /// </summary>
    private static GenerationTemplate ReadTemplate(JsonElement el)
    {
        var tpl = new GenerationTemplate { Name = String(el, "name") ?? string.Empty };
        if (el.TryGetProperty("parameters", out var parameters) && parameters.ValueKind == JsonValueKind.Array)
            foreach (var parameter in parameters.EnumerateArray())
                tpl.Parameters.Add(new GenerationParameter { Name = String(parameter, "name") ?? string.Empty, Default = String(parameter, "default") });
        if (el.TryGetProperty("objects", out var objects) && objects.ValueKind == JsonValueKind.Array)
            foreach (var objEl in objects.EnumerateArray())
                tpl.Objects.Add(ReadObject(objEl));
        return tpl;
    }

    /// <summary>
    /// Reads one drawing object. The method calls itself for table cell contents and children, and
    /// ReadMaster and ReadPage also use it for master and override items, so one element shape
    /// serves all of them.
    /// </summary>
    private static GenerationObject ReadObject(JsonElement el)
    {
        // Scalars fall back to 0, null or false, with these exceptions: Type defaults to "text",
        // ReferencePage to 1, and LineWidth and Opacity to 1.0. The unguarded TryGetProperty calls
        // here require el to be a JSON object.
        var o = new GenerationObject
        {
            Type = String(el, "type") ?? "text",
            X = Number(el, "x"), Y = Number(el, "y"),
            Width = Number(el, "width"), Height = Number(el, "height"),
            Text = String(el, "text"), FontSize = Number(el, "fontSize"), Align = String(el, "align"),
            FontFamily = String(el, "fontFamily"), Bold = Bool(el, "bold"), Italic = Bool(el, "italic"),
            LineHeight = Number(el, "lineHeight"), ParagraphSpacing = Number(el, "paragraphSpacing"),
            Color = Numbers(el, "color"), Dash = String(el, "dash"),
            ReferenceFile = String(el, "referenceFile"),
            ReferencePage = el.TryGetProperty("referencePage", out var rp) && rp.ValueKind == JsonValueKind.Number ? rp.GetInt32() : 1,
            Fill = Numbers(el, "fill"), Stroke = Numbers(el, "stroke"),
            LineWidth = el.TryGetProperty("lineWidth", out var lw) && lw.ValueKind == JsonValueKind.Number ? lw.GetDouble() : 1.0,
            Opacity = el.TryGetProperty("opacity", out var op) && op.ValueKind == JsonValueKind.Number ? op.GetDouble() : 1.0,
            Rotation = Number(el, "rotation"), Template = String(el, "template"), FrameName = String(el, "frameName"), LinkTo = String(el, "linkTo"), Url = String(el, "url"), Anchor = String(el, "anchor"), JumpTo = String(el, "jumpTo"),
            ImageData = String(el, "imageData"), Fit = String(el, "fit"),
            RelativeTo = String(el, "relativeTo"), Placement = String(el, "placement"), Gap = Number(el, "gap"),
        };
        // Arguments use ordinal, case-sensitive keys, so "Name" and "name" stay separate entries.
        // Each value is stringified by ValueToString, and a repeated key keeps its last value
        // through the indexer.
        if (el.TryGetProperty("arguments", out var args) && args.ValueKind == JsonValueKind.Object)
        {
            o.Arguments = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var argument in args.EnumerateObject()) o.Arguments[argument.Name] = ValueToString(argument.Value);
        }
        // The steps are 0 when absent, like every other Number read.
        o.StepX = Number(el, "stepX");
        o.StepY = Number(el, "stepY");
        // A record entry that is not an object still adds an empty dictionary, so the record list
        // keeps the same length and positions as the JSON array.
        if (el.TryGetProperty("records", out var records) && records.ValueKind == JsonValueKind.Array)
        {
            o.Records = [];
            foreach (var recordEl in records.EnumerateArray())
            {
                var record = new Dictionary<string, string>(StringComparer.Ordinal);
                if (recordEl.ValueKind == JsonValueKind.Object)
                    foreach (var recordField in recordEl.EnumerateObject()) record[recordField.Name] = ValueToString(recordField.Value);
                o.Records.Add(record);
            }
        }
        // Numbers returns null for an empty or all-non-numeric array, so Columns becomes null
        // rather than an empty list in that case.
        o.Columns = Numbers(el, "columns")?.ToList();
        // The header row count is truncated, so 1.9 gives 1.
        o.HeaderRows = (int)Number(el, "headerRows");
        o.Border = Numbers(el, "border");
        o.HeaderBackground = Numbers(el, "headerBackground");
        // A row that is not an object, or that lacks a "cells" array, is still added as an empty
        // row, which keeps row positions aligned. Cells themselves must be objects, because
        // ReadGradient probes them with an unguarded TryGetProperty.
        if (el.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
        {
            o.TableRows = [];
            foreach (var rowEl in rows.EnumerateArray())
            {
                var r = new GenerationTableRow();
                if (rowEl.ValueKind == JsonValueKind.Object && rowEl.TryGetProperty("cells", out var cells) && cells.ValueKind == JsonValueKind.Array)
                    foreach (var cellEl in cells.EnumerateArray())
                    {
                        // Each of the four borders comes from ReadLine and is null when its key is
                        // absent, so unset sides stay distinguishable from zero-width lines.
                        var c = new GenerationCell
                        {
                            Text = String(cellEl, "text"), FontSize = Number(cellEl, "fontSize"),
                            Align = String(cellEl, "align"), Background = Numbers(cellEl, "background"),
                            Color = Numbers(cellEl, "color"),
                            BackgroundGradient = ReadGradient(cellEl, "backgroundGradient"),
                            BackgroundImageData = String(cellEl, "backgroundImageData"),
                            BackgroundImageFit = String(cellEl, "backgroundImageFit"),
                            BorderTop = ReadLine(cellEl, "borderTop"), BorderRight = ReadLine(cellEl, "borderRight"),
                            BorderBottom = ReadLine(cellEl, "borderBottom"), BorderLeft = ReadLine(cellEl, "borderLeft"),
                        };
                        // Cell contents go back through ReadObject, so a cell can hold any object
                        // type, including another table.
                        if (cellEl.TryGetProperty("objects", out var cellObjects) && cellObjects.ValueKind == JsonValueKind.Array)
                        {
                            c.Objects = [];
                            foreach (var objEl in cellObjects.EnumerateArray())
                                c.Objects.Add(ReadObject(objEl));
                        }
                        r.Cells.Add(c);
                    }
                o.TableRows.Add(r);
            }
        }
        // Children are read recursively, so recursion depth follows the nesting depth of the JSON.
        if (el.TryGetProperty("children", out var children) && children.ValueKind == JsonValueKind.Array)
        {
            o.Children = [];
            foreach (var childEl in children.EnumerateArray())
                o.Children.Add(ReadObject(childEl));
        }
        // Both resize modes are null unless "groupResize" is an object holding string values.
        if (el.TryGetProperty("groupResize", out var gr) && gr.ValueKind == JsonValueKind.Object)
        {
            o.GroupResizeHorizontal = String(gr, "horizontal");
            o.GroupResizeVertical = String(gr, "vertical");
        }
        // List items of any JSON kind become strings, so [1, "a", true, null] gives "1", "a",
        // "true" and "".
        if (el.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            o.Items = [];
            foreach (var item in items.EnumerateArray()) o.Items.Add(ValueToString(item));
        }
        o.Marker = String(el, "marker");
        // MarkerWidth is assigned only for a numeric value, so the model's own default stays
        // otherwise.
        if (el.TryGetProperty("markerWidth", out var mw) && mw.ValueKind == JsonValueKind.Number) o.MarkerWidth = mw.GetDouble();
        o.Indent = Number(el, "indent");
        o.IndexTerm = String(el, "indexTerm");
        o.IndexSubTerm = String(el, "indexSubTerm");
        o.IndexSortKey = String(el, "indexSortKey");
        o.SvgContent = String(el, "svgContent");
        o.Latex = String(el, "latex");
        // Display is true only for a literal JSON true.
        o.Display = el.TryGetProperty("display", out var display) && display.ValueKind == JsonValueKind.True;
        o.Role = String(el, "role");
        o.FillGradient = ReadGradient(el, "fillGradient");
        o.Symbology = String(el, "symbology");
        o.SwissCross = Bool(el, "swissCross");
        o.Background = Numbers(el, "background");
        o.BackgroundTransparent = Bool(el, "backgroundTransparent");
        o.ModuleSize = Number(el, "moduleSize");
        // QuietZone is three-state through OptionalBool. QuietZoneModules stays null unless
        // numeric and throws FormatException on a fractional value.
        o.QuietZone = OptionalBool(el, "quietZone");
        o.QuietZoneModules = el.TryGetProperty("quietZoneModules", out var qzm) && qzm.ValueKind == JsonValueKind.Number ? qzm.GetInt32() : null;
        o.BarcodeText = Bool(el, "barcodeText");
        o.GuardBars = OptionalBool(el, "guardBars");
        o.BackgroundGradient = ReadGradient(el, "backgroundGradient");
        o.ModuleShape = String(el, "moduleShape");
        o.CenterShape = String(el, "centerShape");
        o.CenterShapeColor = Numbers(el, "centerShapeColor");
        o.CenterShapeSize = Number(el, "centerShapeSize");
        o.CenterImageSize = Number(el, "centerImageSize");
        o.CenterImageSeparator = OptionalBool(el, "centerImageSeparator");
        o.Iban = String(el, "iban");
        o.Amount = Number(el, "amount");
        o.Currency = String(el, "currency");
        o.ReferenceType = String(el, "referenceType");
        o.Reference = String(el, "reference");
        o.Message = String(el, "message");
        o.BillingInfo = String(el, "billingInfo");
        // The JSON key is "language", stored in QrLanguage.
        o.QrLanguage = String(el, "language");
        // Creditor and Debtor are null unless their keys hold objects.
        o.Creditor = ReadAddress(el, "creditor");
        o.Debtor = ReadAddress(el, "debtor");
        // MaxLen is truncated and is 0 when missing. Each boolean flag is true only for a literal
        // JSON true.
        if (el.TryGetProperty("field", out var field) && field.ValueKind == JsonValueKind.Object)
        {
            o.Field = new GenerationFormField
            {
                Kind = String(field, "kind"), Name = String(field, "name"), Value = String(field, "value"),
                Multiline = Bool(field, "multiline"), MaxLen = (int)Number(field, "maxLen"),
                Password = Bool(field, "password"), ReadOnly = Bool(field, "readOnly"),
                Required = Bool(field, "required"), FontSize = Number(field, "fontSize"),
                Checked = Bool(field, "checked"), OnValue = String(field, "onValue"),
                Editable = Bool(field, "editable"), MultiSelect = Bool(field, "multiSelect"),
                Sort = Bool(field, "sort"), Caption = String(field, "caption"), Action = String(field, "action"),
                Url = String(field, "url"), BackgroundColor = Numbers(field, "backgroundColor"),
                BorderColor = Numbers(field, "borderColor"), BorderWidth = Number(field, "borderWidth"),
            };
            // Non-string choices are dropped, so ["A", 2, "B"] becomes ["A", "B"].
            if (field.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array)
                o.Field.Choices = choices.EnumerateArray()
                    .Where(c => c.ValueKind == JsonValueKind.String)
                    .Select(c => c.GetString()!)
                    .ToList();
            // Non-object options are dropped, and each option's missing coordinates or sizes read
            // as 0.
            if (field.TryGetProperty("options", out var options) && options.ValueKind == JsonValueKind.Array)
                o.Field.Options = options.EnumerateArray()
                    .Where(op => op.ValueKind == JsonValueKind.Object)
                    .Select(op => new GenerationRadioOption
                    {
                        Value = String(op, "value"), X = Number(op, "x"), Y = Number(op, "y"),
                        Width = Number(op, "width"), Height = Number(op, "height"),
                    })
                    .ToList();
        }
        // Every helper used here checks the element's kind, so a non-object run entry still adds a
        // run with null text, false styles and zero size.
        if (el.TryGetProperty("runs", out var runs) && runs.ValueKind == JsonValueKind.Array)
        {
            o.Runs = [];
            foreach (var runEl in runs.EnumerateArray())
                o.Runs.Add(new GenerationRun
                {
                    Text = String(runEl, "text"), Bold = Bool(runEl, "bold"), Italic = Bool(runEl, "italic"),
                    FontSize = Number(runEl, "fontSize"), Color = Numbers(runEl, "color"),
                });
        }
        // The insets default to 0, and Mode and Side stay null when absent.
        if (el.TryGetProperty("textWrap", out var textWrap) && textWrap.ValueKind == JsonValueKind.Object)
        {
            o.TextWrap = new GenerationTextWrap
            {
                Mode = String(textWrap, "mode"),
                Side = String(textWrap, "side"),
                InsetLeft = Number(textWrap, "insetLeft"),
                InsetRight = Number(textWrap, "insetRight"),
                InsetTop = Number(textWrap, "insetTop"),
                InsetBottom = Number(textWrap, "insetBottom"),
            };
        }
        return o;
    }

    /// <summary>
    /// Amounts are read through Decimal, which keeps decimal precision: "unitPrice": 19.99 becomes
    /// exactly 19.99m instead of the nearest double.
    /// </summary>
    private static GenerationInvoice ReadInvoice(JsonElement el)
    {
        var invoice = new GenerationInvoice
        {
            Number = String(el, "number"), Date = String(el, "date"),
            ServiceDate = String(el, "serviceDate"), ServiceDateEnd = String(el, "serviceDateEnd"),
            CustomerReference = String(el, "customerReference"), Currency = String(el, "currency"),
            VatMode = String(el, "vatMode"), Rounding = String(el, "rounding"),
            IntroText = String(el, "introText"), ClosingText = String(el, "closingText"),
            Seller = ReadParty(el, "seller"), Buyer = ReadParty(el, "buyer"),
        };
        // Line fields are read with kind-checking helpers, so a non-object line still adds a line
        // with null text and zero amounts.
        if (el.TryGetProperty("lines", out var lines) && lines.ValueKind == JsonValueKind.Array)
            foreach (var line in lines.EnumerateArray())
                invoice.Lines.Add(new GenerationInvoiceLine
                {
                    Description = String(line, "description"), Quantity = Decimal(line, "quantity"),
                    UnitPrice = Decimal(line, "unitPrice"), VatRatePercent = Decimal(line, "vatRatePercent"),
                    Unit = String(line, "unit"), DiscountPercent = Decimal(line, "discountPercent"),
                });
        // Discount is assigned only when "discount" is an object; both percent and amount default
        // to 0m.
        if (TryObject(el, "discount", out var discount))
            invoice.Discount = new GenerationInvoiceDiscount
            {
                Percent = Decimal(discount, "percent"), Amount = Decimal(discount, "amount"),
                Label = String(discount, "label"),
            };
        // Days is truncated, so 14.7 becomes 14, and it is 0 when missing.
        if (el.TryGetProperty("paymentTerms", out var terms) && terms.ValueKind == JsonValueKind.Array)
            foreach (var term in terms.EnumerateArray())
                invoice.PaymentTerms.Add(new GenerationInvoicePaymentTerm
                {
                    DiscountPercent = Decimal(term, "discountPercent"), Days = (int)Number(term, "days"),
                });
        // WithBillingInformation stays true unless the value is literally false, so a missing key
        // or "no" keeps it on.
        if (TryObject(el, "payment", out var payment))
            invoice.Payment = new GenerationInvoicePayment
            {
                Iban = String(payment, "iban"), ReferenceType = String(payment, "referenceType"),
                Reference = String(payment, "reference"),
                WithBillingInformation = !payment.TryGetProperty("withBillingInformation", out var withBilling) || withBilling.ValueKind != JsonValueKind.False,
            };
        return invoice;
    }

    /// <summary>
    /// Returns null when the key is missing or not an object, so Seller or Buyer can be null on the
    /// invoice.
    /// </summary>
    private static GenerationInvoiceParty? ReadParty(JsonElement parent, string name)
    {
        if (!TryObject(parent, name, out var party))
            return null;
        var result = new GenerationInvoiceParty
        {
            Name = String(party, "name"), Street = String(party, "street"),
            HouseNumber = String(party, "houseNumber"), PostalCode = String(party, "postalCode"),
            Town = String(party, "town"), Country = String(party, "country"),
            VatNumber = String(party, "vatNumber"),
        };
        // Only string contact lines are kept, in array order.
        if (party.TryGetProperty("contactLines", out var contactLines) && contactLines.ValueKind == JsonValueKind.Array)
            foreach (var line in contactLines.EnumerateArray())
                if (line.ValueKind == JsonValueKind.String) result.ContactLines.Add(line.GetString() ?? string.Empty);
        return result;
    }

    /// <summary>
    /// Follows the same null rule as ReadParty, but checks the parent's kind inline rather than
    /// through TryObject.
    /// </summary>
    private static GenerationAddress? ReadAddress(JsonElement parent, string name)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.Object)
            return null;
        return new GenerationAddress
        {
            Name = String(element, "name"), Street = String(element, "street"),
            HouseNumber = String(element, "houseNumber"), PostalCode = String(element, "postalCode"),
            Town = String(element, "town"), Country = String(element, "country"),
        };
    }

    /// <summary>
    /// Reads one outline entry and its descendants recursively. Open defaults to true, and only a
    /// literal false closes an entry. Page is truncated and defaults to 0.
    /// </summary>
    private static GenerationOutlineItem ReadOutlineItem(JsonElement el)
    {
        var item = new GenerationOutlineItem
        {
            Title = String(el, "title"),
            Page = (int)Number(el, "page"),
            X = Number(el, "x"),
            Y = Number(el, "y"),
            Open = !el.TryGetProperty("open", out var o) || o.ValueKind != JsonValueKind.False,
        };
        if (el.TryGetProperty("children", out var children) && children.ValueKind == JsonValueKind.Array)
            foreach (var child in children.EnumerateArray())
                item.Children.Add(ReadOutlineItem(child));
        return item;
    }

    /// <summary>
    /// The out parameter must be assigned on every path, so failure sets it to default. Callers
    /// must use the value only when the method returns true.
    /// </summary>
    private static bool TryObject(JsonElement parent, string name, out JsonElement value)
    {
        if (parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.Object)
            return true;
        value = default;
        return false;
    }

    /// <summary>
    /// Returns null for a non-object parent, a missing key, or any non-string value, and never
    /// converts numbers or booleans to text.
    /// </summary>
    private static string? String(JsonElement parent, string name) =>
        parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// el must be a JSON object, because TryGetProperty is called on it directly. With every key
    /// missing, the gradient runs from (0,0) to (1,0) with centre (0.5,0.5) and radius 0.5. The
    /// JSON keys "cx" and "cy" fill CenterX and CenterY.
    /// </summary>
    private static GenerationGradient? ReadGradient(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var gElement) || gElement.ValueKind != JsonValueKind.Object)
            return null;
        var gradient = new GenerationGradient
        {
            Type = String(gElement, "type"), X0 = Number(gElement, "x0"), Y0 = Number(gElement, "y0"),
            X1 = gElement.TryGetProperty("x1", out var x1) && x1.ValueKind == JsonValueKind.Number ? x1.GetDouble() : 1, Y1 = Number(gElement, "y1"),
            CenterX = gElement.TryGetProperty("cx", out var cx) && cx.ValueKind == JsonValueKind.Number ? cx.GetDouble() : 0.5,
            CenterY = gElement.TryGetProperty("cy", out var cy) && cy.ValueKind == JsonValueKind.Number ? cy.GetDouble() : 0.5,
            Radius = gElement.TryGetProperty("radius", out var r) && r.ValueKind == JsonValueKind.Number ? r.GetDouble() : 0.5,
        };
        // Stops are added in array order without sorting, and each stop's missing offset reads as
        // 0.
        if (gElement.TryGetProperty("stops", out var stops) && stops.ValueKind == JsonValueKind.Array)
            foreach (var s in stops.EnumerateArray())
                gradient.Stops.Add(new GenerationGradientStop { Offset = Number(s, "offset"), Color = Numbers(s, "color") });
        return gradient;
    }

    /// <summary>
    /// el must be a JSON object. Returns null unless the key holds an object; otherwise width
    /// defaults to 0 and color and dash to null.
    /// </summary>
    private static GenerationLine? ReadLine(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var lineElement) || lineElement.ValueKind != JsonValueKind.Object)
            return null;
        return new GenerationLine { Width = Number(lineElement, "width"), Color = Numbers(lineElement, "color"), Dash = String(lineElement, "dash") };
    }

    /// <summary>
    /// Returns 0 for a non-object parent, a missing key, or a non-number value such as "12".
    /// </summary>
    private static double Number(JsonElement parent, string name) =>
        parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            ? value.GetDouble()
            : 0;

    /// <summary>
    /// TryGetDecimal fails for numbers outside the decimal range, such as 1e30, and those read as
    /// 0m just like missing values.
    /// </summary>
    private static decimal Decimal(JsonElement parent, string name) =>
        parent.ValueKind == JsonValueKind.Object
            && parent.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetDecimal(out var decimalValue)
                ? decimalValue
                : 0m;

    /// <summary>
    /// Only a literal true counts, so the strings "true" and 1 both read as false.
    /// </summary>
    private static bool Bool(JsonElement parent, string name) =>
        parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// A three-state read: true or false for JSON booleans, and null for a missing key, a
    /// non-object parent or any other kind.
    /// </summary>
    private static bool? OptionalBool(JsonElement parent, string name) =>
        parent.ValueKind == JsonValueKind.Object
        && parent.TryGetProperty(name, out var value)
        && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.ValueKind == JsonValueKind.True
            : null;

    /// <summary>
    /// Non-numeric entries are skipped, so [1, "x", 0.5] gives [1, 0.5]. An empty array, or one
    /// with no numbers, returns null rather than an empty array.
    /// </summary>
    private static double[]? Numbers(JsonElement parent, string name)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array)
            return null;
        var list = new List<double>();
        foreach (var item in value.EnumerateArray())
            if (item.ValueKind == JsonValueKind.Number) list.Add(item.GetDouble());
        return list.Count > 0 ? [.. list] : null;
    }

    /// <summary>
    /// Strings come back unquoted, numbers as their source text, so 1.50 stays "1.50" and 1e3 stays
    /// "1e3". Booleans become lowercase words and null becomes the empty string, while objects and
    /// arrays keep their raw JSON text.
    /// </summary>
    private static string ValueToString(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? string.Empty,
        JsonValueKind.Number => value.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Null => string.Empty,
        _ => value.GetRawText(),
    };
}
