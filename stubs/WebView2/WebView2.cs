// Stand-in for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms): the Edge
// WebView2 runtime is not on these machines and the real control dies under Mono on its first
// paint. It renders no page: it shows, as plain text, the current address and the scripts the
// app has run in the page. Each line on standard input is posted to the app as a web message.
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2? CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get; set; } = Color.White;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            if (CoreWebView2 != null) return Task.CompletedTask;
            CoreWebView2 = new CoreWebView2(this);
            CoreWebView2.Changed += () => { try { BeginInvoke(new Action(Invalidate)); } catch { } };
            var input = new Thread(() =>
            {
                try
                {
                    for (string? line; (line = Console.In.ReadLine()) != null;)
                    {
                        var msg = line.Trim();
                        if (msg.Length > 0) BeginInvoke(new Action(() => CoreWebView2.PostFromPage(msg)));
                    }
                }
                catch { }
            }) { IsBackground = true };
            input.Start();
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.Clear(BackColor);
            if (CoreWebView2 == null) return;
            TextRenderer.DrawText(e.Graphics, CoreWebView2.Transcript(), Font, ClientRectangle, Color.White,
                TextFormatFlags.WordBreak | TextFormatFlags.Left | TextFormatFlags.Top);
        }
    }
}
