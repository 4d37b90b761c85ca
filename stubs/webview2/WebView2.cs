// Stand-in for Microsoft's WebView2 WinForms control under Mono, which lacks the user32 painting
// calls and the Edge runtime that the real control needs. It only paints the address it would load.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Uri source;

        public Uri Source
        {
            get { return source; }
            set { source = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            TextRenderer.DrawText(e.Graphics, "WebView2: " + source, Font, ClientRectangle, ForeColor);
        }
    }
}
