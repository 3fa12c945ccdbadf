/*
 * Tests MenuModel on its own, with no window. Parse turns menu XML into title groups that hold
 * their items, Label picks a text by language in a fixed order, and SectionTitle finds a section's
 * name from its file.
 */
namespace AlriZo.Tests;

public class MenuModelTests
{
    [Fact]
    public void Parse_JoinsItemsToTheirTitleByIdWithTrimmedTranslations()
    {
        // Title a takes subMenu a, the title with no id gets an empty group, and subMenu b matches
        // no title and is dropped.
        var model = MenuModel.Parse("<m><titleItem id='a'><tr> Bölüm </tr><en>Part</en></titleItem><titleItem><tr>Boş</tr></titleItem>" +
            "<subMenu parentId='a'><subItem><file> x.swf </file><ru> Икс </ru></subItem><subItem><file>line</file></subItem></subMenu>" +
            "<subMenu parentId='b'><subItem><file>y.swf</file></subItem></subMenu></m>");
        Assert.Equal(2, model.Groups.Count);
        // Titles has an entry for each language, with missing ones stored as empty strings; texts
        // are trimmed.
        Assert.Equal(["Bölüm", "Part", "", ""], model.Groups[0].Titles.Values);
        Assert.Equal(["x.swf", "line"], model.Groups[0].Items.Select(i => i.File));
        Assert.Equal("Икс", model.Groups[0].Items[0].Titles["ru"]);
        Assert.Empty(model.Groups[1].Items);
    }

    [Fact]
    public void Parse_RefusesXmlWithoutTitlesAndWithADtd()
    {
        // Menu XML with no titleItem throws a FormatException, and a DTD is refused by the XML
        // reader before any entity can expand.
        Assert.Throws<FormatException>(() => MenuModel.Parse("<m><subMenu parentId='a'/></m>"));
        Assert.Throws<System.Xml.XmlException>(() => MenuModel.Parse("<!DOCTYPE m [<!ENTITY e 'x'>]><m><titleItem><tr>&e;</tr></titleItem></m>"));
    }

    [Fact]
    public void Label_FallsBackFromTheLanguageToEnTrRuEsThenTheFallback()
    {
        var titles = new Dictionary<string, string> { ["tr"] = "T", ["en"] = " ", ["ru"] = "R", ["es"] = "E" };
        Assert.Equal("E", MenuModel.Label(titles, "es"));
        // A blank " " counts as empty, so for de the lookup skips en and lands on tr; once tr is
        // emptied too, en falls through to ru.
        Assert.Equal("T", MenuModel.Label(titles, "de"));
        titles["tr"] = "";
        Assert.Equal("R", MenuModel.Label(titles, "en"));
        Assert.Equal("-", MenuModel.Label(new Dictionary<string, string> { ["tr"] = "" }, "tr", "-"));
    }

    [Fact]
    public void SectionTitle_MatchesTheFileIgnoringCaseElseItsName()
    {
        var model = MenuModel.Parse("<m><titleItem id='1'/><subMenu parentId='1'><subItem><file>Cover.SWF</file><en>Cover</en><tr>Kapak</tr></subItem></subMenu></m>");
        Assert.Equal("Kapak", model.SectionTitle("cover.swf", "tr"));
        Assert.Equal("Cover", model.SectionTitle("cover.swf", "ru"));
        // When no file matches, the result is the file name without .swf.
        Assert.Equal("index", model.SectionTitle("index.swf", "tr"));
    }
}
