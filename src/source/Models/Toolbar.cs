namespace ZalvoRio.Models;

/// <summary>Les dreceres d'una eina a la barra, amb el color de l'eina.</summary>
public sealed record ToolbarGroup(string Tool, string? Color, List<BcShortcut> Items);

/// <summary>Les dades de la pàgina de BC activa.</summary>
public sealed record PageInfo(int? Page, string Url, string Title, string? Record, string? Section, int Shortcuts);
