// Stand-in for Microsoft.Web.WebView2.WinForms: a control that hosts the stand-in browser core and
// shows the address and the page title as text; a right click shows the core's context menu.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment argument is ignored in this stub. WebView2 creates the core from the
        /// given environment.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 ??= new CoreWebView2(Invalidate);
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (CoreWebView2 == null) return;
            TextRenderer.DrawText(e.Graphics, CoreWebView2.DocumentTitle + Environment.NewLine + CoreWebView2.Source,
                Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Right && CoreWebView2 != null)
                ShowContextMenu(e.Location);
        }

        public void ShowContextMenu(Point location)
        {
            var menu = new ContextMenuStrip();
            foreach (var item in CoreWebView2.RequestContextMenu())
            {
                if (item.Kind == CoreWebView2ContextMenuItemKind.Separator)
                {
                    menu.Items.Add(new ToolStripSeparator());
                    continue;
                }
                var menuItem = new ToolStripMenuItem(item.Label) { Image = item.Icon == null ? null : Image.FromStream(item.Icon) };
                menuItem.Click += (_, _) => item.Select();
                menu.Items.Add(menuItem);
            }
            menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
            menu.Show(this, location);
        }
    }
}
