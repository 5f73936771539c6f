using ZalvoRio.Models;

namespace ZalvoRio;

/// <summary>Quadre amb les dades de la pàgina activa, amb la cantonada superior dreta a <c>anchor</c>.</summary>
public sealed class PageInfoDialog: Form
{
    public PageInfoDialog(PageInfo info, string? gestioUrl, Point anchor, Action<string> open)
    {
        Text = "Informació de la pàgina";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(12) };
        var bold = new Font(Font, FontStyle.Bold);
        void Row(string label, string? value)
        {
            grid.Controls.Add(new Label { Text = label, AutoSize = true, Font = bold });
            grid.Controls.Add(new TextBox { Text = value ?? "(cap)", ReadOnly = true, BorderStyle = BorderStyle.None, Width = 420 });
        }
        Row("Pàgina", info.Page?.ToString());
        Row("Secció", info.Section);
        Row("Dreceres", info.Shortcuts.ToString());
        Row("Registre", info.Record);
        Row("Títol", info.Title);
        Row("URL", info.Url);

        if (gestioUrl is not null)
        {
            var link = new LinkLabel { Text = "Gestiona les dreceres", AutoSize = true };
            link.LinkClicked += (_, _) => open(gestioUrl);
            grid.Controls.Add(link);
            grid.SetColumnSpan(link, 2);
        }

        var close = new Button { Text = "Tanca", DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Right };
        grid.Controls.Add(close, 1, 7);
        CancelButton = close;
        Controls.Add(grid);

        Load += (_, _) => Location = new Point(anchor.X - Width, anchor.Y);
    }
}
