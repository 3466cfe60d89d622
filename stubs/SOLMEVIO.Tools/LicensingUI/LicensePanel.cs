using System.Drawing;
using System.Windows.Forms;

namespace SOLMEVIO.Tools.LicensingUI;

// Stand-in for the maker's LicensingUI licence screen: the status, the product's notes, a free
// trial by e-mail, activation by key, and the licensing server's answer.
public sealed class LicensePanel : UserControl
{
    private readonly AppLicenseCoreAdapter _adapter;
    private readonly Label _status, _answer = Note("");
    private readonly TextBox _email = new() { Width = 260 }, _key = new() { Width = 260 };

    public event EventHandler? LicenseChanged;

    public LicensePanel(AppLicenseCoreAdapter adapter)
    {
        _adapter = adapter;
        _status = Note(adapter.Core.StatusText());
        var trial = new Button { Text = "Start free trial", AutoSize = true };
        var activate = new Button { Text = "Activate", AutoSize = true };
        trial.Click += async (_, _) => await RunAsync(trial, p => _adapter.Core.StartTrialAsync(_email.Text.Trim(), p));
        activate.Click += async (_, _) => await RunAsync(activate, p => _adapter.Core.ActivateAsync(_key.Text.Trim(), _email.Text.Trim(), p));
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(12) };
        panel.Controls.AddRange(
        [
            _status, Note(adapter.Options.MachineNote),
            Note("E-mail address:"), Row(_email, trial),
            Note("License key (the e-mail address above is sent with it):"), Row(_key, activate),
            _answer, Note(adapter.Options.Disclosure)
        ]);
        Controls.Add(panel);
    }

    private async Task RunAsync(Button button, Func<Action<string>, Task<(bool Ok, string Message)>> call)
    {
        button.Enabled = false;
        try
        {
            // Progress can come from another thread. Invoke waits for it, so it never lands after the answer.
            var (ok, message) = await call(p => Invoke(() => _answer.Text = p));
            _answer.Text = message;
            _status.Text = _adapter.Core.StatusText();
            if (ok) LicenseChanged?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            button.Enabled = true;
        }
    }

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        row.Controls.AddRange(controls);
        return row;
    }

    // Height 0 in MaximumSize leaves the height free, so long texts wrap at 700 px.
    private static Label Note(string t) => new() { Text = t, AutoSize = true, MaximumSize = new Size(700, 0), Margin = new Padding(0, 8, 0, 2) };
}
