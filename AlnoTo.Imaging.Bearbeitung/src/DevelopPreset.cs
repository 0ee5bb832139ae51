namespace AlnoTo.Imaging.Bearbeitung;

using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

/// <summary>
/// A named, reusable <see cref="DevelopRecipe"/>: one photo's development
/// result, packaged for applying unchanged to any other photo.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Build"/> embeds the preset's name and optional group into the
/// recipe's XMP packet; <see cref="Parse"/> reads the recipe through
/// <see cref="DevelopRecipeXmp"/> exactly as from any other packet, and accepts
/// the name and group either as attributes or as elements. Where presets are
/// stored is up to the caller.
/// </para>
/// </remarks>
/// <param name="Name">The preset's name.</param>
/// <param name="Recipe">The development the preset applies.</param>
/// <param name="Group">The preset's optional group.</param>
public sealed record DevelopPreset(string Name, DevelopRecipe Recipe, string Group = null!)
{
    private static readonly XNamespace PresetNamespace =
        "http://ns.AlnoTo.Imaging.Bearbeitung.Toamhansen/1.0/";
    private static readonly XNamespace MetaNamespace = "adobe:ns:meta/";

    /// <summary>
    /// Encodes <paramref name="preset"/> into a standalone XMP packet text,
    /// readable back by <see cref="Parse"/>.
    /// </summary>
    public static string Build(DevelopPreset preset)
    {
        System.ArgumentNullException.ThrowIfNull(preset);

        // Parse rejects a blank name, so one is refused here too and every built packet reads
        // back.
        if (string.IsNullOrWhiteSpace(preset.Name))
        {
            throw new ArgumentException(
                "A preset's name must not be blank.", nameof(preset));
        }

        // The preset's own properties go first into the recipe's description.
        XDocument packet = XDocument.Parse(DevelopRecipeXmp.Build(preset.Recipe));
        // First throws if the recipe packet has no Description element.
        XElement description = packet.Descendants(MetaNamespace + "Description").First();

        // Each AddFirst goes in front of the previous one, so the final order is group, then name,
        // then this marker.
        description.AddFirst(new XElement(PresetNamespace + "preset", "01"));
        description.AddFirst(new XElement(PresetNamespace + "presetName",
            new XElement(MetaNamespace + "CameraRawSettings",
                new XElement(MetaNamespace + "rdf", new XAttribute(XNamespace.Xml + "li", "x-default"),
                preset.Name))));

        // A blank group is left out entirely, and Parse turns a missing or blank group into null.
        if (!string.IsNullOrWhiteSpace(preset.Group))
        {
            description.AddFirst(new XElement(PresetNamespace + "presetGroup", preset.Group));
        }

        return $"<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n{packet.Root}\n<?xpacket end=\"w\"?>";
    }

    /// <summary>
    /// Decodes a preset packet written by <see cref="Build"/>: the underlying
    /// recipe through <see cref="DevelopRecipeXmp"/> exactly as any other
    /// packet is read, plus the preset's own name and optional group from
    /// either attribute or element form.
    /// </summary>
    /// <param name="packet">The XMP packet text.</param>
    public static DevelopPreset Parse(string packet)
    {
        System.ArgumentNullException.ThrowIfNull(packet);

        // The recipe is read first, so a faulty recipe is reported before a missing name. The text
        // is then parsed a second time below.
        DevelopRecipe recipe = DevelopRecipeXmp.Parse(packet);

        // With DTDs prohibited, a DOCTYPE makes the load throw, and that is reported as
        // InvalidDataException.
        XmlReaderSettings settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
        };

        XDocument document;

        try
        {
            using StringReader reader = new StringReader(packet);
            using XmlReader xmlReader = XmlReader.Create(reader, settings);
            document = XDocument.Load(xmlReader);
        }
        catch (XmlException exception)
        {
            throw new System.IO.InvalidDataException(
                "The develop preset packet is not well-formed XML.", exception);
        }

        string? name = null;
        string? group = null;
        // The first Description carrying each property wins; later ones never replace it.
        foreach (XElement description in document.Descendants(MetaNamespace + "Description"))
        {
            name ??= ReadProperty(description, "presetName");
            group ??= ReadProperty(description, "presetGroup");
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            throw new System.IO.InvalidDataException("The develop preset carries no preset name.");
        }

        return new DevelopPreset(name, recipe, string.IsNullOrWhiteSpace(group) ? null! : group);
    }

    private static string? ReadProperty(XElement description, string localName)
    {
        // The attribute form takes precedence over the element form and is returned untrimmed.
        XAttribute? attribute = description.Attribute(PresetNamespace + localName);
        if (attribute != null)
        {
            return attribute.Value;
        }

        XElement? element = description.Element(PresetNamespace + localName);
        if (element == null)
        {
            return null;
        }

        // The name element nests its text in an item, while the group element holds its text
        // directly; the fallback covers the latter.
        XElement? item = element.Descendants(MetaNamespace + "rdf").FirstOrDefault();
        return (item?.Value ?? element.Value).Trim();
    }
}
