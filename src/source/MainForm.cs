using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using ZalvoRio.Models;
using ZalvoRio.Services;

namespace ZalvoRio;

public sealed class MainForm: Form
{
    private const int BarHeight = 34;
    private const string BarOrigin = "https://northwind-bc.example/";
    private const string FallbackBcUrl = "https://businesscentral.dynamics.com/";
    private const string TitlePrefix = "Northwind BC";

    private static readonly string[] DefaultAllowedHosts =
        [ "*.dynamics.com", "*.microsoftonline.com", "*.microsoft.com",
          "*.live.com", "*.msauth.net", "*.msftauth.net", "*.windows.net" ];

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    private static readonly Regex LandingPage = new(@"\.(htm|html|aspx|ashx)$", RegexOptions.IgnoreCase);

    // Paràmetres d'una resposta d'OAuth/OIDC: si apareixen a la URL, encara és una resposta de login, no un client BC
    private static readonly string[] AuthResponseKeys = [ "code", "id_token", "access_token", "error" ];

    private readonly string _configUrl;
    private readonly WebView2 _bar;
    private readonly WebView2 _bc;
    private readonly Dictionary<string, string> _barFiles = new(StringComparer.OrdinalIgnoreCase);
    private CoreWebView2Environment? _env;

    private BcConfig _cfg = new();
    private ShortcutResolver _resolver = new(new BcConfig());
    private Uri _bcUri = new(FallbackBcUrl);
    private List<string> _allowedHosts = [ .. DefaultAllowedHosts ];

    private List<ToolbarGroup> _groups = [];
    private BarState _barState = new("loading");
    private bool _barReady;
    private readonly Dictionary<string, Bitmap> _swatches = [];
    private ContextMenuStrip? _moreMenu;
    private bool _navigating = true;
    private string? _configError;

    public MainForm(string configUrl)
    {
        _configUrl = configUrl;

        Text = TitlePrefix;
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Color.FromArgb(243, 243, 243);
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(LogicalToDeviceUnits(1280), LogicalToDeviceUnits(820));
        MinimumSize = new Size(LogicalToDeviceUnits(640), LogicalToDeviceUnits(360));
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { /* sense icona si no es pot extreure */ }

        _bc = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.White };
        _bar = new WebView2 { Dock = DockStyle.Top, Height = LogicalToDeviceUnits(BarHeight), DefaultBackgroundColor = BackColor };
        Controls.Add(_bc);
        Controls.Add(_bar);

        foreach (var res in Assembly.GetExecutingAssembly().GetManifestResourceNames())
            _barFiles[res.Replace('\\', '/')] = res;

        Load += async (_, _) => await InitAsync();
    }

#if MONO
    // El Windows Forms de Mono no té LogicalToDeviceUnits ni OnDpiChanged: no hi escala res
    private new int LogicalToDeviceUnits(int value) => value;
#else
    /// <summary>La barra segueix el DPI d'aquesta finestra: 34 px lògics són 51 px físics a un 150%.</summary>
    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        _bar.Height = LogicalToDeviceUnits(BarHeight);
    }
#endif

    // ------------------------------------------------------------------ inici
    private async Task InitAsync()
    {
        try
        {
            _env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.AppDir, "WebView2"));
            await _bar.EnsureCoreWebView2Async(_env);
            await _bc.EnsureCoreWebView2Async(_env);
        }
        catch (Exception ex)
        {
            Program.LogException(ex, "WebView2");
            MessageBox.Show(this, "No s'ha pogut iniciar el component Microsoft Edge WebView2.\n\nInstal·la el «WebView2 Runtime» de Microsoft i torna-ho a provar.\n\n" + ex.Message,
                "NORTHWIND BUSINESS CENTRAL · Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }

        SetupBar();
        SetupBc();

        var loaded = await ConfigLoader.LoadAsync(_configUrl);
        _cfg = loaded.Config;
        _configError = loaded.Error;
        if (loaded.Error is not null)
            Program.LogException(new Exception(loaded.Error), "Config");
        _resolver = new ShortcutResolver(_cfg);

        _bcUri = Uri.TryCreate(_cfg.BcUrl, UriKind.Absolute, out var u) && u.Scheme == "https"
            ? u : new Uri(FallbackBcUrl);
        _allowedHosts = _cfg.AllowedHosts.Count > 0 ? [ .. _cfg.AllowedHosts ] : [ .. DefaultAllowedHosts ];
        _allowedHosts.Add(_bcUri.Host);

        _bc.CoreWebView2.Navigate(_bcUri.AbsoluteUri);
    }

    // --------------------------------------------------------------- la barra
    // La barra és una pàgina pròpia del domini https://northwind-bc.example, servida des dels recursos incrustats amb WebResourceRequested.
    private void SetupBar()
    {
        var core = _bar.CoreWebView2;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsSwipeNavigationEnabled = false;

        core.AddWebResourceRequestedFilter(BarOrigin + "*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) =>
        {
            var path = new Uri(e.Request.Uri).AbsolutePath.TrimStart('/');
            if (!_barFiles.TryGetValue("toolbar/" + path, out var res)) return;
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(res);
            e.Response = core.Environment.CreateWebResourceResponse(
                stream, 200, "OK",
                "Content-Type: " + ContentType(path) + "\r\nAccess-Control-Allow-Origin: *");
        };

        // Res surt de la barra: qualsevol navegació fora del seu origen es cancel·la
        core.NavigationStarting += (_, e) =>
        {
            if (!e.Uri.StartsWith(BarOrigin, StringComparison.OrdinalIgnoreCase)) e.Cancel = true;
        };
        core.NewWindowRequested += (_, e) => e.Handled = true;

        core.WebMessageReceived += (_, e) =>
        {
            try
            {
                using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                switch (doc.RootElement.GetProperty("type").GetString())
                {
                    // La barra només rep el seu estat un cop és a punt de pintar-lo
                    case "ready":
                        _barReady = true;
                        PushBar();
                        break;

                    // Només s'obre una url que formi part de la configuració: la barra no es considera una font fiable per navegar
                    case "open":
                        {
                            var url = doc.RootElement.GetProperty("url").GetString();
                            if (url is not null && _groups.Any(g => g.Items.Any(i => i.Url == url))) OpenExternal(url);
                            break;
                        }
                    // «més» obre un menú natiu: el submenú de la barra (una pàgina dins la finestra) es tallaria als seus límits
                    case "more":
                        {
                            var urls = doc.RootElement.GetProperty("urls").EnumerateArray()
                                .Select(u => u.GetString()).OfType<string>().ToHashSet();
                            var point = new Point(
                                doc.RootElement.GetProperty("x").GetInt32(),
                                doc.RootElement.GetProperty("y").GetInt32());
                            BeginInvoke(() => ShowMore(urls, point));
                            break;
                        }
                    case "info":
                        BeginInvoke(ShowPageInfo);
                        break;
                }
            }
            catch (Exception ex)
            {
                Program.LogException(ex, "Barra");
            }
        };

        core.Navigate(BarOrigin + "toolbar.html");
    }

    private void SetBar(BarState state)
    {
        _barState = state;
        _moreMenu?.Close();
        PushBar();
    }

    /// <summary>Menú amb les dreceres que no caben a la barra, agrupades per eina.</summary>
    private void ShowMore(HashSet<string> urls, Point barPoint)
    {
        if (IsDisposed) return;
        _moreMenu?.Dispose();
        var menu = new ContextMenuStrip { ShowItemToolTips = true };

        foreach (var group in _groups)
        {
            var items = group.Items.Where(i => urls.Contains(i.Url)).ToList();
            if (items.Count == 0) continue;

            if (menu.Items.Count > 0) menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripLabel(string.IsNullOrEmpty(group.Tool) ? "Altres" : group.Tool)
            {
                Image = string.IsNullOrEmpty(group.Color) ? null : Swatch(group.Color),
                Font = new Font(menu.Font, FontStyle.Bold),
                ForeColor = Color.FromArgb(90, 90, 90)
            });
            foreach (var item in items)
            {
                var entry = new ToolStripMenuItem(item.Label) { ToolTipText = string.IsNullOrWhiteSpace(item.Hover) ? null : item.Hover };
                entry.Click += (_, _) => OpenExternal(item.Url);
                menu.Items.Add(entry);
            }
        }

        if (menu.Items.Count == 0) { menu.Dispose(); return; }
        _moreMenu = menu;
        menu.Show(_bar.PointToScreen(barPoint), ToolStripDropDownDirection.BelowLeft);
    }

    /// <summary>El quadradet de color que acompanya cada eina del menú; es desen per color.</summary>
    private Bitmap Swatch(string hex)
    {
        if (_swatches.TryGetValue(hex, out var bmp)) return bmp;
        bmp = new Bitmap(16, 16);
        using (var g = Graphics.FromImage(bmp))
        using (var brush = new SolidBrush(ColorTranslator.FromHtml(hex)))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = new GraphicsPath();
            path.AddArc(2, 2, 6, 6, 180, 90); path.AddArc(8, 2, 6, 6, 270, 90);
            path.AddArc(8, 8, 6, 6, 0, 90); path.AddArc(2, 8, 6, 6, 90, 90);
            path.CloseFigure();
            g.FillPath(brush, path);
        }
        return _swatches[hex] = bmp;
    }

    private void PushBar()
    {
        if (!_barReady) return;
        var payload = new { state = _barState.State, groups = _barState.Groups, message = _barState.Message, page = CurrentPage() };
        _bar.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(payload, Json));
    }

    private void RefreshShortcuts()
    {
        if (_navigating) { SetBar(new("loading")); return; }

        Uri.TryCreate(_bc.CoreWebView2.Source, UriKind.Absolute, out var uri);
        _groups = _resolver.Resolve(uri, _bc.CoreWebView2.DocumentTitle);

        if (_groups.Count > 0)
            SetBar(new("tiles", _groups));
        else if (_configError is not null && _cfg.Sections.Count == 0)
            SetBar(new("empty", Message: "No s'han pogut carregar les dreceres"));
        else if (ShortcutResolver.PageId(uri) is null)
            SetBar(new("empty", Message: "Obre una secció de Business Central i sortiran aquí dreceres rellevants de Tramuntana, NEXE, Logística, IRIS…"));
        else
            SetBar(new("empty", Message: "No hi ha dreceres per a aquesta pàgina"));
    }

    /// <summary>El que es mostra al quadre d'informació, des de la mateixa pàgina que resol les dreceres.</summary>
    private PageInfo CurrentPage()
    {
        var core = _bc.CoreWebView2;
        var url = core?.Source ?? "";
        Uri.TryCreate(url, UriKind.Absolute, out var uri);
        var page = ShortcutResolver.PageId(uri);
        var section = _resolver.FindSection(page);
        var record = ShortcutResolver.RecordFromTitle(core?.DocumentTitle);
        return new PageInfo(
            page,
            url,
            core?.DocumentTitle ?? "",
            record,
            section is null ? null : string.IsNullOrWhiteSpace(section.Name) ? "(sense nom)" : section.Name,
            section?.Shortcuts.Count ?? 0);
    }

    /// <summary>Quadre amb les dades de la pàgina activa.</summary>
    private void ShowPageInfo()
    {
        if (IsDisposed) return;
        var anchor = PointToScreen(new Point(ClientSize.Width - LogicalToDeviceUnits(8), _bar.Bottom + LogicalToDeviceUnits(4)));
        using var dialog = new PageInfoDialog(CurrentPage(), ConfigLoader.GestioUrl(_configUrl), anchor, OpenExternal);
        dialog.ShowDialog(this);
    }

    // --------------------------------------------------------- Business Central
    private void SetupBc()
    {
        var core = _bc.CoreWebView2;

        core.NavigationStarting += (_, e) =>
        {
            if (!IsAllowed(e.Uri))
            {
                e.Cancel = true;
                OpenExternal(e.Uri);   // office365:, mailto:, enllaços del llistat…
                return;
            }
            _navigating = true;
            RefreshShortcuts();
        };
        core.NavigationCompleted += (_, _) => { _navigating = false; RefreshShortcuts(); };
        core.SourceChanged += (_, _) => RefreshShortcuts();
        core.DocumentTitleChanged += (_, _) => { Text = WindowTitle(core.DocumentTitle); RefreshShortcuts(); };

        core.NewWindowRequested += OnNewWindowRequested;
    }

    /// <summary>El títol de la finestra és el de la pestanya, amb el nom de l'aplicació al davant.</summary>
    private static string WindowTitle(string? page) =>
        string.IsNullOrWhiteSpace(page) ? TitlePrefix : $"{TitlePrefix} - {page}";

    private async void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        if (!IsAllowed(e.Uri)) { e.Handled = true; OpenExternal(e.Uri); return; }
        if (_env is null) return;

        var deferral = e.GetDeferral();
        PopupForm? popup = null;
        try
        {
            // El contingut s'ha de crear amb el mateix entorn que la finestra principal
            popup = new PopupForm(Bounds, e.WindowFeatures, LogicalToDeviceUnits);
            popup.Show();
            await popup.View.EnsureCoreWebView2Async(_env);
            SetupPopup(popup);
            e.NewWindow = popup.View.CoreWebView2;
            e.Handled = true;
        }
        catch (Exception ex)
        {
            Program.LogException(ex, "Popup");
            if (popup is not null && !popup.IsDisposed) popup.Close();
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// <summary>Una emergent és sobretot la finestra del login: quan torna al client de BC es tanca i la finestra principal hi navega.</summary>
    private void SetupPopup(PopupForm popup)
    {
        var core = popup.View.CoreWebView2;

        core.NewWindowRequested += OnNewWindowRequested;   // cadenes d'OAuth
        core.WindowCloseRequested += (_, _) => BeginInvoke(popup.Close);
        core.DocumentTitleChanged += (_, _) => popup.Text = WindowTitle(core.DocumentTitle);

        core.NavigationStarting += (_, e) =>
        {
            if (!IsAllowed(e.Uri)) { e.Cancel = true; OpenExternal(e.Uri); return; }
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) && IsLoginHost(u.Host)) popup.SawLogin = true;
        };

        core.NavigationCompleted += (_, e) =>
        {
            if (!popup.SawLogin || !e.IsSuccess || popup.LoginHandled) return;
            if (!Uri.TryCreate(core.Source, UriKind.Absolute, out var u) || !IsBcClient(u)) return;

            popup.LoginHandled = true;   // no tornar a fer-ho des del camí del tancament
            BeginInvoke(() =>
            {
                popup.Close();
                _bc.CoreWebView2.Navigate(u.AbsoluteUri);
                Activate();
            });
        };

        // Si l'emergent es tanca després del login sense haver tornat al client, la finestra principal torna a la URL de BC
        popup.FormClosed += (_, _) =>
        {
            if (!popup.SawLogin || popup.LoginHandled || IsDisposed) return;
            if (!Uri.TryCreate(_bc.CoreWebView2.Source, UriKind.Absolute, out var u) || !u.Host.Equals(_bcUri.Host, StringComparison.OrdinalIgnoreCase))
                _bc.CoreWebView2.Navigate(_bcUri.AbsoluteUri);
        };
    }

    private static bool IsLoginHost(string host) =>
        host.EndsWith("microsoftonline.com", StringComparison.OrdinalIgnoreCase)
        || host.Equals("login.live.com", StringComparison.OrdinalIgnoreCase)
        || host.Equals("login.microsoft.com", StringComparison.OrdinalIgnoreCase)
        || host.Equals("login.windows.net", StringComparison.OrdinalIgnoreCase);

    private bool IsBcClient(Uri u)
    {
        if (u.Scheme != "https" || !u.Host.Equals(_bcUri.Host, StringComparison.OrdinalIgnoreCase)) return false;
        // Microsoft pot tancar el login amb un Redirect Page de nom propi
        if (LandingPage.IsMatch(u.AbsolutePath)) return false;
        var query = HttpUtility.ParseQueryString(u.Query);
        var fragment = HttpUtility.ParseQueryString(u.Fragment.TrimStart('#'));
        return !AuthResponseKeys.Any(k => query[k] is not null || fragment[k] is not null);
    }

    // --------------------------------------------------------------- utilitats
    private bool IsAllowed(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u)) return false;
        if (u.Scheme is "about" or "data" or "blob") return true;
        if (u.Scheme != "https") return false;
        var host = u.Host;
        return _allowedHosts.Any(p => p.StartsWith("*.")
            ? host.EndsWith(p[1..], StringComparison.OrdinalIgnoreCase) || host.Equals(p[2..], StringComparison.OrdinalIgnoreCase)
            : host.Equals(p, StringComparison.OrdinalIgnoreCase));
    }

    private static void OpenExternal(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)
            || u.Scheme is not ("https" or "http" or "mailto")) return;
        try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) { Program.LogException(ex, "OpenExternal"); }
    }

    private static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".woff2" => "font/woff2",
        ".svg" => "image/svg+xml",
        _ => "application/octet-stream"
    };

    private sealed record BarState(string State, List<ToolbarGroup>? Groups = null, string? Message = null);
}
