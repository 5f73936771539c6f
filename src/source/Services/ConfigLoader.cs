using System.Net.Http;
using System.Text.Json;
using ZalvoRio.Models;

namespace ZalvoRio.Services;

/// <summary>Llegeix la configuració d'una URL http(s) o d'un fitxer local.</summary>
public static class ConfigLoader
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Mai no falla: si no es pot llegir, una configuració buida i un missatge curt amb la URL.</summary>
    public static async Task<(BcConfig Config, string? Error)> LoadAsync(string configUrl)
    {
        try
        {
            string json;
            if (HttpUri(configUrl) is { } http)
            {
                using var client = new HttpClient();
                json = await client.GetStringAsync(http);
            }
            else
                json = File.ReadAllText(Uri.TryCreate(configUrl, UriKind.Absolute, out var file) && file.IsFile ? file.LocalPath : configUrl);
            return (JsonSerializer.Deserialize<BcConfig>(json, Json) ?? throw new JsonException("La configuració és buida"), null);
        }
        catch (Exception ex)
        {
            return (new BcConfig(), $"No s'ha pogut carregar la configuració de {configUrl}: {ex.Message}");
        }
    }

    /// <summary>La pàgina de gestió de les dreceres és la carpeta de la configuració, si és web; per a un fitxer, cap.</summary>
    public static string? GestioUrl(string configUrl) => HttpUri(configUrl) is { } http ? new Uri(http, ".").AbsoluteUri : null;

    private static Uri? HttpUri(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme is "http" or "https" ? u : null;
}
