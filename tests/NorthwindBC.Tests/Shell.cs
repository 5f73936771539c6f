using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using ZalvoRio;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorthwindBC.Tests;

/// <summary>MainForm com la munta el programa, a la vista sota Xvfb; el substitut de WebView2 fa de pàgines.</summary>
public sealed class Shell : IDisposable
{
    public const string BcUrl = "https://businesscentral.dynamics.com/northwind/Production?company=Northwind";
    public const string Fallback = "https://businesscentral.dynamics.com/";
    public static readonly string Example = Path.Combine(AppContext.BaseDirectory, "config.json");

    public MainForm Form { get; }

    public Shell(string configPath)
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Form = new MainForm(configPath);
        Form.Show();
        Until(() => Bc?.Source != "about:blank");
        Bar.SendFromPage("""{"type":"ready"}""");
    }

    public CoreWebView2 Bar => View(DockStyle.Top);
    public CoreWebView2 Bc => View(DockStyle.Fill);
    private CoreWebView2 View(DockStyle dock) => Form.Controls.OfType<WebView2>().Single(v => v.Dock == dock).CoreWebView2;

    public JsonElement BarState => JsonDocument.Parse(Bar.LastMessageToPage!).RootElement;
    public string? BarMessage => BarState.GetProperty("message").GetString();

    /// <summary>BC navega a la pàgina i en posa el títol.</summary>
    public void Page(string query, string title = "Fitxa client - 10000 · Adatum")
    {
        Bc.Navigate(BcUrl + query);
        Bc.SetTitleFromPage(title);
    }

    /// <summary>Les línies del registre d'errors amb aquest context.</summary>
    public static int Logged(string context)
    {
        var log = Path.Combine(Program.AppDir, "error.log");
        return File.Exists(log) ? File.ReadAllLines(log).Count(l => l.Contains($"[{context}]")) : 0;
    }

    public static void Until(Func<bool> done)
    {
        for (var end = DateTime.Now.AddSeconds(5); !done() && DateTime.Now < end; Thread.Sleep(10)) Application.DoEvents();
        Assert.True(done());
    }

    public void Dispose() => Form.Dispose();
}
