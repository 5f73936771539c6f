using System.Reflection;
using ZalvoRio;

namespace NorthwindBC.Tests;

public class MainFormTests
{
    [Fact]
    public void Start_ServesTheBarAndOpensBc()
    {
        using var shell = new Shell(Shell.Example);
        Assert.Equal(Shell.BcUrl, shell.Bc.Source);
        var served = false;
        shell.Bar.NavigationCompleted += (_, e) => served = e.IsSuccess;
        shell.Bar.Navigate("https://northwind-bc.example/toolbar.html");
        Assert.True(served);
        shell.Bc.SetTitleFromPage("Clients");
        Assert.Equal("Northwind BC - Clients", shell.Form.Text);

        var path = Path.GetTempFileName();
        File.WriteAllText(path, """{"bcUrl":"http://businesscentral.dynamics.com/"}""");
        using var http = new Shell(path);
        Assert.Equal(Shell.Fallback, http.Bc.Source);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ trencat")]
    public void ConfigFailure_FallsBackAndSaysSo(string? text)
    {
        var path = Path.GetTempFileName();
        if (text is null) File.Delete(path); else File.WriteAllText(path, text);
        var logged = Shell.Logged("Config");
        using var shell = new Shell(path);
        Assert.Equal(Shell.Fallback, shell.Bc.Source);
        Assert.Equal("No s'han pogut carregar les dreceres", shell.BarMessage);
        Assert.Equal(logged + 1, Shell.Logged("Config"));
    }

    [Fact]
    public void Shortcuts_FollowTheBcPage()
    {
        using var shell = new Shell(Shell.Example);
        shell.Page("&page=21");
        Assert.Equal("tiles", shell.BarState.GetProperty("state").GetString());
        var groups = shell.BarState.GetProperty("groups").EnumerateArray().ToList();
        Assert.Equal(["Tramuntana", "IRIS"], groups.Select(g => g.GetProperty("tool").GetString()));
        Assert.Equal(["#0a7d5a", "#6b3fa0"], groups.Select(g => g.GetProperty("color").GetString()));
        Assert.Equal("https://tramuntana.example/clients/10000", groups[0].GetProperty("items")[0].GetProperty("url").GetString());

        shell.Page("&page=99");
        Assert.Equal("No hi ha dreceres per a aquesta pàgina", shell.BarMessage);
        shell.Page("", "Business Central");
        Assert.StartsWith("Obre una secció de Business Central", shell.BarMessage);
    }

    [Fact]
    public void Open_OnlyAShownUrl()
    {
        using var shell = new Shell(Shell.Example);
        shell.Page("&page=21");
        var logged = Shell.Logged("OpenExternal");   // sota Mono, Process.Start d'una URL falla i es registra
        shell.Bar.SendFromPage("""{"type":"open","url":"https://tramuntana.example/clients/10000"}""");
        shell.Bar.SendFromPage("""{"type":"open","url":"https://tramuntana.example/altres"}""");
        Assert.Equal(logged + 1, Shell.Logged("OpenExternal"));
    }

    [Fact]
    public void More_MenuByTool()
    {
        using var shell = new Shell(Shell.Example);
        shell.Page("&page=21");
        shell.Bar.SendFromPage("""{"type":"more","urls":["https://tramuntana.example/clients","https://iris.example/incidencies?client=10000"],"x":900,"y":34}""");
        var field = typeof(MainForm).GetField("_moreMenu", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Shell.Until(() => field.GetValue(shell.Form) is not null);
        var menu = (ContextMenuStrip)field.GetValue(shell.Form)!;
        Assert.Equal(["Tramuntana", "Llistat de clients", "", "IRIS", "Incidències"], menu.Items.Cast<ToolStripItem>().Select(i => i.Text));

        var logged = Shell.Logged("OpenExternal");
        menu.Items[4].PerformClick();
        Assert.Equal(logged + 1, Shell.Logged("OpenExternal"));
    }

    [Fact]
    public void Info_ShowsTheBcPage()
    {
        using var shell = new Shell(Shell.Example);
        shell.Page("&page=21");
        Control[]? shown = null;
        using var timer = new System.Windows.Forms.Timer { Interval = 50, Enabled = true };   // el diàleg és modal: el llegeix i el tanca el temporitzador
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<PageInfoDialog>().FirstOrDefault() is not { } dialog) return;
            timer.Stop();
            shown = dialog.Controls[0].Controls.Cast<Control>().ToArray();
            dialog.Close();
        };
        shell.Bar.SendFromPage("""{"type":"info"}""");
        Shell.Until(() => shown is not null);
        Assert.Equal(["21", "Clients", "3", "10000"], shown!.OfType<TextBox>().Take(4).Select(t => t.Text));
        Assert.Empty(shown!.OfType<LinkLabel>());
    }

    [Fact]
    public void Guard_KeepsBcAndBarOnTheirHosts()
    {
        using var shell = new Shell(Shell.Example);
        var logged = Shell.Logged("OpenExternal");
        shell.Bc.Navigate("https://intrus.example/");
        shell.Bc.Navigate("mailto:compres@northwind.example");
        shell.Bc.OpenWindowFromPage("https://intrus.example/finestra");
        shell.Bar.Navigate(Shell.BcUrl);
        Assert.Equal(Shell.BcUrl, shell.Bc.Source);
        Assert.Equal("https://northwind-bc.example/toolbar.html", shell.Bar.Source);
        Assert.Empty(Application.OpenForms.OfType<PopupForm>());
        Assert.Equal(logged + 3, Shell.Logged("OpenExternal"));
    }

    [Fact]
    public void Popup_SignInComesBackToBc()
    {
        using var shell = new Shell(Shell.Example);
        var popup = OpenLogin(shell);
        popup.View.CoreWebView2.Navigate(Shell.BcUrl + "&page=22");
        Shell.Until(() => popup.IsDisposed);
        Assert.Equal(Shell.BcUrl + "&page=22", shell.Bc.Source);

        // Tancada després del login sense tornar al client: la principal torna a bcUrl
        shell.Bc.Navigate("https://login.microsoftonline.com/common/reprocess");
        popup = OpenLogin(shell);
        popup.View.CoreWebView2.CloseFromPage();
        Shell.Until(() => popup.IsDisposed);
        Assert.Equal(Shell.BcUrl, shell.Bc.Source);
    }

    private static PopupForm OpenLogin(Shell shell)
    {
        shell.Bc.OpenWindowFromPage("https://login.microsoftonline.com/common/oauth2/authorize");
        return Application.OpenForms.OfType<PopupForm>().Single();
    }
}
