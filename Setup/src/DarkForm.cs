using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>A native dark Windows form.</summary>
internal class DarkForm : Form {
	[DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
	private static extern int DwmSetWindowAttribute(
		IntPtr window, int attribute, ref int value, int size);

	protected static readonly Color Surface = Color.FromArgb(20, 21, 23);
	protected static readonly Color Chrome = Color.FromArgb(31, 32, 35);
	protected static readonly Color Ink = Color.FromArgb(240, 240, 237);

	protected DarkForm() {
		BackColor = Surface;
		ForeColor = Ink;
		Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
	}

	/// <summary>
	/// Runs on each handle creation, so a recreated handle gets the dark title bar again. DWM needs
	/// an existing handle.
	/// </summary>
	protected override void OnHandleCreated(EventArgs e) {
		base.OnHandleCreated(e);
		int enabled = 1;
		// Attribute 20 is the immersive dark title bar on Windows 10 20H1 and later.
		// Attribute 19 is the older undocumented value: early 20H1 builds used it.
		if (DwmSetWindowAttribute(Handle, 20, ref enabled, sizeof(int)) != 0) {
			DwmSetWindowAttribute(Handle, 19, ref enabled, sizeof(int));
		}
	}
}
