// Stand-in for Microsoft's WebView2 control (Microsoft.Web.WebView2.WinForms), which Mono on Linux
// can't host. It shows no page: it paints the address it holds and, where a handler answered the
// request, that response's status and reason.
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
	public class WebView2 : Control {
		public WebView2() {
			ResizeRedraw = true;
		}

		public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
		public CoreWebView2 CoreWebView2 { get; private set; }
		public bool CanGoBack => CoreWebView2 != null && CoreWebView2.CanGoBack;
		public bool CanGoForward => CoreWebView2 != null && CoreWebView2.CanGoForward;

		public Task EnsureCoreWebView2Async(CoreWebView2Environment environment, CoreWebView2ControllerOptions controllerOptions) {
			CoreWebView2 = new CoreWebView2(environment, controllerOptions, Invalidate);
			return Task.CompletedTask;
		}

		public void GoBack() {
			CoreWebView2.Go(-1);
		}

		public void GoForward() {
			CoreWebView2.Go(1);
		}

		public void Reload() {
			CoreWebView2.Reload();
		}

		protected override void OnPaint(PaintEventArgs e) {
			base.OnPaint(e);
			if (CoreWebView2 == null) return;
			var response = CoreWebView2.Response;
			string text = CoreWebView2.Source + (response == null ? "" : "\n" + response.StatusCode + " " + response.ReasonPhrase);
			TextRenderer.DrawText(e.Graphics, text, Font, ClientRectangle, ForeColor,
				TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
		}
	}
}
