using ZalvoRio.Models;
using ZalvoRio.Services;

namespace NorthwindBC.Tests;

public class RuleTests
{
    [Theory]
    [InlineData("https://bc.example/?company=Northwind&page=21", 21)]
    [InlineData("https://bc.example/?company=Northwind", null)]
    public void PageId(string url, int? page) => Assert.Equal(page, ShortcutResolver.PageId(new Uri(url)));

    [Theory]
    [InlineData("Fitxa client - 10000 · Adatum", "10000")]
    [InlineData("Comanda venda - 101005", "101005")]
    [InlineData("Clients", null)]
    public void RecordFromTitle(string? title, string? record) => Assert.Equal(record, ShortcutResolver.RecordFromTitle(title));

    [Fact]
    public void Record_IsEscapedAndRequired()
    {
        var resolver = new ShortcutResolver(new BcConfig { Sections = [ new BcSection { Pages = [21], Shortcuts = [
            new BcShortcut { Tool = "T", Url = "https://t.example/{record}" }, new BcShortcut { Tool = "T", Url = "https://t.example/" } ] } ] });
        var page = new Uri("https://bc.example/?page=21");
        Assert.Equal("https://t.example/A%2FB%201", resolver.Resolve(page, "Fitxa - A/B 1")[0].Items[0].Url);
        Assert.Equal(["https://t.example/"], resolver.Resolve(page, "Clients")[0].Items.Select(i => i.Url));
    }

    [Theory]
    [InlineData("https://intranet.example/dreceres/config.json", "https://intranet.example/dreceres/")]
    [InlineData("/etc/northwind/config.json", null)]
    public void GestioUrl(string configUrl, string? gestio) => Assert.Equal(gestio, ConfigLoader.GestioUrl(configUrl));
}
