using System.Web;
using ZalvoRio.Models;

namespace ZalvoRio.Services;

/// <summary>Troba les dreceres de la pàgina de BC a partir de la seva URL i el seu títol.</summary>
public sealed class ShortcutResolver(BcConfig config)
{
    /// <summary>L'id de la pàgina és el paràmetre «page» de la URL de BC.</summary>
    public static int? PageId(Uri? uri) =>
        uri is not null && int.TryParse(HttpUtility.ParseQueryString(uri.Query)["page"], out var page) ? page : null;

    /// <summary>BC titula una fitxa «Fitxa client - 10000 · Adatum»: el registre és «10000».</summary>
    public static string? RecordFromTitle(string? title)
    {
        var dash = title?.IndexOf(" - ", StringComparison.Ordinal) ?? -1;
        if (dash < 0) return null;
        var record = title![(dash + 3)..];
        var dot = record.IndexOf(" · ", StringComparison.Ordinal);
        return (dot < 0 ? record : record[..dot]).Trim();
    }

    public BcSection? FindSection(int? page) =>
        page is null ? null : config.Sections.FirstOrDefault(s => s.Pages.Contains(page.Value));

    /// <summary>Les dreceres de la secció agrupades per eina, amb {record} substituït; sense registre, les que el necessiten no hi són.</summary>
    public List<ToolbarGroup> Resolve(Uri? uri, string? title)
    {
        var section = FindSection(PageId(uri));
        if (section is null) return [];
        var record = RecordFromTitle(title);
        return section.Shortcuts
            .GroupBy(s => s.Tool)
            .Select(g => new ToolbarGroup(
                g.Key,
                g.Select(s => s.Color).FirstOrDefault(c => !string.IsNullOrEmpty(c)),
                g.Where(s => !string.IsNullOrEmpty(record) || !s.Url.Contains("{record}"))
                    .Select(s => s with { Url = s.Url.Replace("{record}", Uri.EscapeDataString(record ?? "")) })
                    .ToList()))
            .Where(g => g.Items.Count > 0)
            .ToList();
    }
}
