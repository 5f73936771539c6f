namespace ZalvoRio.Models;

/// <summary>La configuració: la URL de BC, els hosts permesos i les dreceres de cada secció.</summary>
public sealed class BcConfig
{
    public string? BcUrl { get; set; }
    public List<string> AllowedHosts { get; set; } = [];
    public List<BcSection> Sections { get; set; } = [];
}

/// <summary>Un grup de pàgines de BC (per id de pàgina) amb les seves dreceres.</summary>
public sealed class BcSection
{
    public string? Name { get; set; }
    public List<int> Pages { get; set; } = [];
    public List<BcShortcut> Shortcuts { get; set; } = [];
}

/// <summary>Una drecera a una altra eina; {record} a la URL és el registre de la pàgina.</summary>
public sealed record BcShortcut
{
    public string Tool { get; init; } = "";
    public string? Color { get; init; }
    public string Label { get; init; } = "";
    public string Url { get; init; } = "";
    public string? Hover { get; init; }
}
