using System.Xml;
using System.Xml.Linq;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Eine Entwicklungseinstellung zum Anwenden auf mehrere Bilder:
/// ein <see cref="DevelopRecipe"/> mit einem Namen darueber, mit dem sie sich in einer
/// Auswahl wiederfinden laesst.
/// </summary>
/// <remarks>
/// Eine Vorgabe ist XMP — das Paket aus <see cref="DevelopRecipeXmp"/>, ergaenzt um
/// <c>crs:Name</c>, <c>crs:PresetType</c> und optional <c>crs:Cluster</c> im
/// Namensraum der Camera-Raw-Einstellungen.
/// </remarks>
/// <param name="Name">Anzeigename der Vorgabe.</param>
/// <param name="Recipe">Die aufgezeichnete Entwicklung.</param>
/// <param name="Group">
/// Optionale Gruppe, unter der die Vorgabe aufgelistet wird (Lightroom:
/// <c>crs:Cluster</c>).
/// </param>
public sealed record DevelopPreset(string Name, DevelopRecipe Recipe, string? Group = null)
{
    // XMP-Namensraeume der Camera-Raw-Einstellungen und von RDF.
    private static readonly XNamespace Crs = "http://ns.adobe.com/camera-raw-settings/1.0/";
    private static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";

    /// <summary>XMP-Paket der Vorgabe (siehe den Typkommentar).</summary>
    /// <exception cref="ArgumentNullException"/>
    /// <exception cref="ArgumentException">Die Vorgabe hat keinen Namen.</exception>
    public static string Build(DevelopPreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        if (string.IsNullOrWhiteSpace(preset.Name))
            throw new ArgumentException("Eine Vorgabe ohne Namen waere in keiner Liste wiederzufinden.", nameof(preset));

        // The recipe packet is serialized and parsed back, and First throws if it holds no
        // rdf:Description.
        XDocument document = XDocument.Parse(DevelopRecipeXmp.Build(preset.Recipe));
        XElement description = document.Descendants(Rdf + "Description").First();
        // AddFirst prepends, so the written order is Cluster, Name, PresetType, then the recipe's
        // own entries.
        description.AddFirst(new XElement(Crs + "PresetType", "Normal"));
        // The name is a language alternative with a single x-default item, and Parse reads its
        // first rdf:li.
        description.AddFirst(new XElement(Crs + "Name", new XElement(Rdf + "Alt",
            new XElement(Rdf + "li", new XAttribute(XNamespace.Xml + "lang", "x-default"), preset.Name))));
        // A blank group is left out, matching Parse, which turns a blank group into null.
        if (!string.IsNullOrWhiteSpace(preset.Group))
            description.AddFirst(new XElement(Crs + "Cluster", preset.Group));
        // Only the root element is written, so no XML declaration appears inside the packet
        // wrapper.
        return "<?xpacket begin=\"\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n"
            + document.Root!.ToString(SaveOptions.None)
            + "\n<?xpacket end=\"w\"?>";
    }

    /// <summary>
    /// Liest eine Vorgabe aus ihrem XMP-Paket (siehe <see cref="Build(DevelopPreset)"/>).
    /// Ein Paket ohne <c>crs:Name</c> ist ein Sidecar, keine Vorgabe.
    /// </summary>
    /// <exception cref="ArgumentNullException"/>
    /// <exception cref="InvalidDataException">
    /// Das Paket ist kein gueltiges XML (<see cref="XmlException"/> ist umgewickelt) oder
    /// traegt keinen Namen.
    /// </exception>
    public static DevelopPreset Parse(string packet)
    {
        ArgumentNullException.ThrowIfNull(packet);
        // The recipe is read first, so its errors surface before any name check.
        DevelopRecipe recipe = DevelopRecipeXmp.Parse(packet);

        // A DOCTYPE makes Load throw an XmlException, which is rethrown below as
        // InvalidDataException.
        XmlReaderSettings settings = new()
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
        };
        XDocument document;
        try
        {
            using StringReader input = new(packet);
            using XmlReader reader = XmlReader.Create(input, settings);
            document = XDocument.Load(reader);
        }
        catch (XmlException exception)
        {
            throw new InvalidDataException("Die Vorgabe ist kein gueltiges XML.", exception);
        }

        // Name und Gruppe koennen als Attribut oder als Kindelement einer rdf:Description
        // stehen; der erste Fund gilt.
        string? name = null;
        string? group = null;
        foreach (XElement block in document.Descendants(Rdf + "Description"))
        {
            // An empty value still counts as found. A later block then cannot replace it, and the
            // name check below fails.
            name ??= TextOf(block, "Name");
            group ??= TextOf(block, "Cluster");
        }
        if (string.IsNullOrWhiteSpace(name))
            throw new InvalidDataException("Das Paket traegt keinen crs:Name — es ist ein gewoehnliches Sidecar, keine Vorgabe.");
        return new DevelopPreset(name, recipe, string.IsNullOrWhiteSpace(group) ? null : group);
    }

    // Wert aus dem Attribut crs:<localName> oder aus dem gleichnamigen Element,
    // bei einer rdf-Liste aus deren erstem rdf:li.
    private static string? TextOf(XElement block, string localName)
    {
        // An attribute takes precedence over an element of the same name and is returned
        // untrimmed.
        XAttribute? attribute = block.Attribute(Crs + localName);
        if (attribute is not null)
            return attribute.Value;
        XElement? element = block.Element(Crs + localName);
        if (element is null)
            return null;
        // Only the first rdf:li is used, whatever its language. Without a list, the whole element
        // text is taken.
        string? item = element.Descendants(Rdf + "li").FirstOrDefault()?.Value;
        return (item ?? element.Value).Trim();
    }
}
