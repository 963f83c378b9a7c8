// Stand-in for Microsoft's WebView2 runtime installer, which Setup embeds as its "runtime"
// resource. Run with /silent /install, it records its version under the key where the WebView2
// stand-in (stubs/WebView2) looks for an installed runtime, and exits 0.
using System;
using Microsoft.Win32;

internal static class Program {
	private const string RuntimeKey = @"Software\WebView2 stand-in";

	private static int Main(string[] args) {
		if (Array.IndexOf(args, "/install") < 0) return 1;
		using (var key = Registry.CurrentUser.CreateSubKey(RuntimeKey))
			key.SetValue("Version", typeof(Program).Assembly.GetName().Version.ToString());
		return 0;
	}
}
