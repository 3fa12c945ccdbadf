/*
 * Parses a menu XML document into groups of entries, each title stored per language code, and
 * resolves a display label for a file path in a requested language. Parse builds one MenuGroup per
 * titleItem and fills it with the subItem entries of every subMenu whose parentId equals that
 * titleItem's id. SectionTitle then looks an entry up by file and picks a label through Label's
 * language fallback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace AlriZo;

internal sealed class MenuModel
{
    internal static MenuModel Parse(string xml)
    {
        using var text = new StringReader(xml);
        // Prohibit DTD processing so the parser never depends on a DOCTYPE or
        // external entity.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1_000_000 };
        using var reader = XmlReader.Create(text, settings);
        var document = XDocument.Load(reader);
        var model = new MenuModel();
        // Descendants searches the whole tree, so titleItem elements may sit at any depth; one
        // without an id still yields a group, only with no items.
        foreach (var title in document.Descendants("titleItem"))
        {
            var id = (string?)title.Attribute("id");
            var group = new MenuGroup { Titles = Translations(title) };
            if (id != null)
            {
                // Several subMenus with the same parentId all feed one group; a subItem with no
                // file element gets an empty File.
                foreach (var item in document.Descendants("subMenu").Where(m => (string?)m.Attribute("parentId") == id).Elements("subItem"))
                    group.Items.Add(new MenuEntry
                    {
                        File = ((string?)item.Element("file") ?? "").Trim(),
                        Titles = Translations(item)
                    });
            }
            model.Groups.Add(group);
        }
        if (model.Groups.Count == 0) throw new FormatException("SWF menü verisinde titleItem bulunamadı.");
        return model;
    }

    /// <summary>
    /// Always returns all four language keys; a missing element maps to an empty string, which
    /// Label skips.
    /// </summary>
    private static Dictionary<string, string> Translations(XElement element) =>
        new[] { "tr", "en", "ru", "es" }.ToDictionary(l => l, l => ((string?)element.Element(l) ?? "").Trim());

    internal static string Label(Dictionary<string, string> titles, string language, string fallback = "")
    {
        // Example: language "ru" with an empty ru value and a filled en value returns en; if
        // nothing is filled, the caller's fallback is returned.
        foreach (var candidate in new[] { language, "en", "tr", "ru", "es" })
            if (titles.TryGetValue(candidate, out var value) && !string.IsNullOrWhiteSpace(value)) return value;
        return fallback;
    }

    internal List<MenuGroup> Groups { get; } = [];

    internal string SectionTitle(string file, string language)
    {
        // Only the first entry whose file matches, ignoring case, is used; with no match the bare
        // file name without extension is shown.
        foreach (var entry in Groups.SelectMany(g => g.Items))
            if (string.Equals(entry.File, file, StringComparison.OrdinalIgnoreCase)) return Label(entry.Titles, language, Path.GetFileNameWithoutExtension(file));
        return Path.GetFileNameWithoutExtension(file);
    }
}

internal sealed class MenuGroup
{
    internal Dictionary<string, string> Titles { get; init; } = new();
    internal List<MenuEntry> Items { get; } = [];
}

internal sealed class MenuEntry
{
    internal Dictionary<string, string> Titles { get; init; } = new();
    internal string File { get; init; } = "";
}
