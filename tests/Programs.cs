using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Reaches both programs as they are built: the browser's form through reflection, and the
/// executables as child processes, each with its own HOME (Mono's registry and
/// LocalApplicationData) and temp folder.
/// </summary>
internal static class Programs {
	internal const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
	internal static readonly Assembly Kullan = Assembly.Load("Kullan");

	static Programs() {
		// The in-process browsers need the runtime, recorded as Setup would record it.
		Run(Output("stubs/runtime", "runtime.exe"), "/silent /install", null);
	}

	/// <summary>A file in a project's build output, beside this test assembly's own.</summary>
	internal static string Output(string project, string file) {
		return Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace("/tests/bin/", "/" + project + "/bin/"), file);
	}

	internal static string Home() {
		string home = Path.Combine(Path.GetTempPath(), "home-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(home);
		return home;
	}

	internal static Process Start(string exe, string args, string home) {
		var info = new ProcessStartInfo(exe, args) { UseShellExecute = false };
		if (home != null) {
			info.EnvironmentVariables["HOME"] = home;
			info.EnvironmentVariables["TMPDIR"] = home;
			info.EnvironmentVariables.Remove("XDG_DATA_HOME");
		}
		return Process.Start(info);
	}

	internal static int Run(string exe, string args, string home) {
		using (var process = Start(exe, args, home)) {
			process.WaitForExit();
			return process.ExitCode;
		}
	}

	/// <summary>A shown Browser form, built as Main builds it, with its own session folder.</summary>
	internal static Form Browser() {
		// Application.Run installs this context for Main's thread; the test's thread gets it here.
		SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
		string folder = Path.Combine(Path.GetTempPath(), "session-" + Guid.NewGuid().ToString("N"));
		var browser = (Form)Activator.CreateInstance(Kullan.GetType("Browser"), Any, null, new object[] { folder }, null);
		browser.Show();
		return browser;
	}

	/// <summary>Reads a field of an object, or a static one of a Type.</summary>
	internal static object Get(object target, string field) {
		var type = target as Type ?? target.GetType();
		return type.GetField(field, Any).GetValue(target is Type ? null : target);
	}

	internal static void Set(object target, string field, object value) {
		target.GetType().GetField(field, Any).SetValue(target, value);
	}

	/// <summary>Calls a method of an object, or a static one of a Type.</summary>
	internal static object Call(object target, string method, params object[] args) {
		var type = target as Type ?? target.GetType();
		return type.GetMethod(method, Any).Invoke(target is Type ? null : target, args);
	}

	internal static IList Pages(Form browser) {
		return (IList)Get(browser, "pages");
	}

	internal static CoreWebView2 Core(object page) {
		return ((WebView2)Get(page, "Web"))?.CoreWebView2;
	}

	/// <summary>Types text into the address bar and presses Enter.</summary>
	internal static void Enter(Form browser, string text) {
		var address = (TextBox)Get(browser, "address");
		address.Text = text;
		Call(address, "OnKeyDown", new KeyEventArgs(Keys.Return));
	}

	/// <summary>Enters text and waits until the current tab shows the address it leads to.</summary>
	internal static CoreWebView2 Load(Form browser, string text, string address) {
		Enter(browser, text);
		object page = Get(browser, "current");
		Until(() => Core(page) != null && Core(page).Source == address);
		return Core(page);
	}

	/// <summary>Pumps the form's messages until done holds, or fails after 20 seconds.</summary>
	internal static void Until(Func<bool> done) {
		var clock = Stopwatch.StartNew();
		while (!done() && clock.Elapsed.TotalSeconds < 20) {
			Application.DoEvents();
			Thread.Sleep(10);
		}
		Assert.True(done());
	}

	internal static Button Find(Control parent, string text) {
		foreach (Control child in parent.Controls) {
			var found = child is Button && child.Text == text ? (Button)child : Find(child, text);
			if (found != null) return found;
		}
		return null;
	}
}
