using System.Drawing;
using System.Windows.Forms;
using DisplayOS.App;

namespace DisplayOS;

/// <summary>
/// Pergunta se a mudança de tela fica. Counts down and closes as "revert" (not OK) at zero; only
/// the keep button answers OK.
/// </summary>
internal sealed class ConfirmChangeDialog : Form
{
    private readonly Label _count = new() { Dock = DockStyle.Top, Height = 40, Font = Theme.Bold, ForeColor = Theme.Accent };
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    private int _left;

    public ConfirmChangeDialog(int seconds, List<string> problems)
    {
        _left = Math.Max(1, seconds);
        Text = "DisplayOS";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = MinimizeBox = false;
        TopMost = true;
        ClientSize = new Size(460, 220);
        BackColor = Theme.Side;
        ForeColor = Theme.Text;
        Font = Theme.Body;
        Padding = new Padding(16);

        var text = new Label
        {
            Dock = DockStyle.Fill,
            Text = "A tela mudou. Está tudo bem?" + (problems.Count > 0 ? "\n\n" + string.Join("\n", problems) : "")
        };
        var keep = new Button { Text = "Manter", DialogResult = DialogResult.OK, Width = 120, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = Theme.Card };
        var back = new Button { Text = "Voltar agora", DialogResult = DialogResult.Cancel, Width = 140, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = Theme.Card };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft };
        bar.Controls.Add(keep);
        bar.Controls.Add(back);
        Controls.Add(text);
        Controls.Add(_count);
        Controls.Add(bar);
        // Enter would keep a screen the user may not see, so the default button is the revert.
        AcceptButton = back;
        CancelButton = back;

        ShowCount();
        _timer.Tick += (_, _) =>
        {
            if (--_left > 0) { ShowCount(); return; }
            _timer.Stop();
            DialogResult = DialogResult.Cancel;
        };
        Shown += (_, _) => _timer.Start();
        FormClosed += (_, _) => _timer.Stop();
    }

    private void ShowCount() => _count.Text = $"Voltando à configuração anterior em {_left} s…";

    protected override void Dispose(bool disposing)
    {
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}
