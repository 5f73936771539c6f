using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ZalvoRio;

/// <summary>Finestra emergent de BC (sobretot el login); MainForm li dona el contingut amb el seu mateix entorn.</summary>
public sealed class PopupForm: Form
{
    public WebView2 View { get; } = new() { Dock = DockStyle.Fill };

    /// <summary>L'emergent ha passat pel login de Microsoft.</summary>
    public bool SawLogin { get; set; }

    /// <summary>La tornada al client de BC ja s'ha fet arribar a la finestra principal.</summary>
    public bool LoginHandled { get; set; }

    public PopupForm(Rectangle ownerBounds, CoreWebView2WindowFeatures features, Func<int, int> scale)
    {
        Text = "Northwind BC";
        AutoScaleMode = AutoScaleMode.None;
        StartPosition = FormStartPosition.Manual;
        ClientSize = features.HasSize
            ? new Size(scale((int)features.Width), scale((int)features.Height))
            : new Size(scale(520), scale(640));
        Location = features.HasPosition
            ? new Point((int)features.Left, (int)features.Top)
            : new Point(ownerBounds.Left + (ownerBounds.Width - Width) / 2, ownerBounds.Top + (ownerBounds.Height - Height) / 2);
        Controls.Add(View);
    }
}
