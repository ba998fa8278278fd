using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using DisplayOS.App;
using DisplayOS.App.Native;
using DisplayOS.Core;

namespace DisplayOS;

/// <summary>
/// Teste de quadros: cobre a tela escolhida e avança uma faixa a cada quadro que a placa de vídeo
/// entrega, contando os quadros que a tela pulou. Esc fecha.
/// </summary>
internal sealed class FrameTest : Form
{
    private const int Columns = 16;
    private readonly MonitorInfo _mon;
    private readonly CancellationTokenSource _stop = new();
    private long _frames;
    private long _skipped;
    private string? _error;

    public FrameTest(MonitorInfo mon)
    {
        _mon = mon;
        Text = "DisplayOS · Teste de quadros";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = new Rectangle(mon.X, mon.Y, Math.Max(1, mon.Width), Math.Max(1, mon.Height));
        TopMost = true;
        ShowInTaskbar = false;
        BackColor = Theme.Side;
        ForeColor = Theme.Text;
        DoubleBuffered = true;
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        Shown += (_, _) => Start();
        FormClosed += (_, _) => _stop.Cancel();
    }

    private void Start()
    {
        // A gap longer than one and a half refresh periods means the screen skipped frames.
        var period = Stopwatch.Frequency / Math.Max(1.0, _mon.Hz);
        var clock = Stopwatch.StartNew();
        long last = 0;
        new Thread(() =>
        {
            var error = VBlankMeter.Loop(_mon.GdiName, () =>
            {
                var now = clock.ElapsedTicks;
                var gap = last == 0 ? 1 : (now - last) / period;
                if (gap > 1.5) Interlocked.Add(ref _skipped, (long)Math.Round(gap) - 1);
                last = now;
                Interlocked.Increment(ref _frames);
                Repaint();
            }, _stop.Token);
            if (error != null) { _error = error; Repaint(); }
        }) { IsBackground = true, Name = "DisplayOS.Quadros" }.Start();
    }

    private void Repaint()
    {
        try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(Invalidate)); }
        catch (InvalidOperationException) { }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var frames = Interlocked.Read(ref _frames);
        // One column per frame: an even sweep means every frame arrived, a jump is a skipped one.
        var w = Math.Max(1, ClientSize.Width / Columns);
        using (var bar = new SolidBrush(Theme.Accent))
            e.Graphics.FillRectangle(bar, (int)(frames % Columns) * w, 0, w, ClientSize.Height);
        var text = _error != null
            ? $"Não deu para acompanhar esta tela: {_error}\n\nEsc fecha."
            : $"{_mon.Name} · {_mon.Hz:0.##} Hz\n\nQuadros: {frames} · pulados: {Interlocked.Read(ref _skipped)}\n\nEsc fecha.";
        TextRenderer.DrawText(e.Graphics, text, Theme.Bold, ClientRectangle, Theme.Text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _stop.Cancel(); _stop.Dispose(); }
        base.Dispose(disposing);
    }
}
