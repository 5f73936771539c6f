// SUBSTITUT de Microsoft Edge WebView2 per a Mono (el real necessita Windows): cap navegador, només els membres que crida
// el projecte, amb les signatures del paquet real. Navigate() fa passar els esdeveniments sense xarxa; el costat de la pàgina
// el juguen els tests (SendFromPage...). El control pinta l'adreça, el títol i el darrer missatge.
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }

    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
            Task.FromResult(new CoreWebView2Environment());

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) =>
            new(content, statusCode, reasonPhrase, headers);
    }

    public sealed class CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
    {
        public Stream Content { get; } = content;
        public int StatusCode { get; } = statusCode;
        public string ReasonPhrase { get; } = reasonPhrase;
        public string Headers { get; } = headers;
    }

    public sealed class CoreWebView2WebResourceRequest(string uri) { public string Uri { get; } = uri; }

    public sealed class CoreWebView2WebResourceRequestedEventArgs(string uri)
    {
        public CoreWebView2WebResourceRequest Request { get; } = new(uri);
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs(string uri)
    {
        public string Uri { get; } = uri;
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess) { public bool IsSuccess { get; } = isSuccess; }

    public sealed class CoreWebView2SourceChangedEventArgs;

    public sealed class CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson) { public string WebMessageAsJson { get; } = webMessageAsJson; }

    public sealed class CoreWebView2WindowFeatures
    {
        public bool HasPosition { get; init; }
        public bool HasSize { get; init; }
        public uint Left { get; init; }
        public uint Top { get; init; }
        public uint Width { get; init; }
        public uint Height { get; init; }
    }

    public sealed class CoreWebView2Deferral(Action complete) { public void Complete() => complete(); }

    public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri)
    {
        internal bool Deferred { get; private set; }
        public string Uri { get; } = uri;
        public bool Handled { get; set; }
        public CoreWebView2? NewWindow { get; set; }
        public CoreWebView2WindowFeatures WindowFeatures { get; } = new();

        public CoreWebView2Deferral GetDeferral()
        {
            Deferred = true;
            return new(() => NewWindow?.Navigate(Uri));
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
    }

    public sealed class CoreWebView2
    {
        private readonly List<Regex> _filters = [];
        private readonly Action _changed;

        internal CoreWebView2(CoreWebView2Environment environment, Action changed)
        {
            Environment = environment;
            _changed = changed;
        }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";

        /// <summary>El darrer missatge enviat a la pàgina: el que rebria el seu script.</summary>
        public string? LastMessageToPage { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;
        public event EventHandler<object>? DocumentTitleChanged;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<object>? WindowCloseRequested;

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) =>
            _filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase));

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;

            var success = true;   // sense xarxa: fora dels filtres, la pàgina es carrega buida
            if (_filters.Any(f => f.IsMatch(uri)))
            {
                var request = new CoreWebView2WebResourceRequestedEventArgs(uri);
                WebResourceRequested?.Invoke(this, request);
                success = request.Response?.StatusCode == 200;
            }
            Source = uri;
            SourceChanged?.Invoke(this, new());
            NavigationCompleted?.Invoke(this, new(success));
            _changed();
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            LastMessageToPage = webMessageAsJson;
            _changed();
        }

        // ------------------------------------------------ el costat de la pàgina
        public void SendFromPage(string json) => WebMessageReceived?.Invoke(this, new(json));

        public void SetTitleFromPage(string title)
        {
            DocumentTitle = title;
            DocumentTitleChanged?.Invoke(this, title);
            _changed();
        }

        /// <summary>window.open: si el qui el rep ha pres un ajornament, la finestra nova navega quan el completa.</summary>
        public void OpenWindowFromPage(string uri)
        {
            var e = new CoreWebView2NewWindowRequestedEventArgs(uri);
            NewWindowRequested?.Invoke(this, e);
            if (!e.Deferred) e.NewWindow?.Navigate(uri);
        }

        public void CloseFromPage() => WindowCloseRequested?.Invoke(this, this);
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            if (CoreWebView2 is null) CoreWebView2 = new CoreWebView2(environment ?? new CoreWebView2Environment(), Invalidate);
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (CoreWebView2 is { } core)
                TextRenderer.DrawText(e.Graphics, $"{core.Source}\n{core.DocumentTitle}\n{core.LastMessageToPage}",
                    Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }
    }
}
