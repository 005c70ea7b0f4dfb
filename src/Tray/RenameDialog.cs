/*
 * Asks for a device's new name, filled with the current one. An empty name gives the device its
 * original name back.
 */
namespace BlueBat.Tray;

internal sealed class RenameDialog : Form
{
    private readonly TextBox _name = new() { Dock = DockStyle.Top };

    /// <summary>The entered name, trimmed.</summary>
    public string Value => _name.Text.Trim();

    public RenameDialog(string original, string current)
    {
        Text = "Rename device";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(320, 96);
        Padding = new Padding(10);
        _name.Text = current;

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(150, 60) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(235, 60) };
        var hint = new Label { Text = $"Leave empty to use \u201C{original}\u201D.", Dock = DockStyle.Top, Height = 22 };
        Controls.AddRange([ok, cancel, _name, hint]);
        AcceptButton = ok;
        CancelButton = cancel;
    }
}
