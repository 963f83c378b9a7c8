/*
 * Tests the Kullan browser through the reflection helpers in Programs: most tests build a shown
 * Browser form with its own session folder, type into its address bar and pump messages until the
 * stub CoreWebView2 reports the expected Source. Two tests call Browser.Main itself and rely on a
 * WinForms timer, ticking inside the loop that Main runs, to inspect and close the forms it shows;
 * one runs the built executable as a child process with a fresh HOME. Several tests change shared
 * state (the runtime registry key, the uBlockLite folder, the settings key) and restore it in
 * finally blocks, which holds only because tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Xunit;
using static Programs;

public class BrowserTests {
	/// <summary>
	/// The edition's search prefix; any text the address bar does not treat as an address is
	/// expected to become this prefix followed by the escaped text.
	/// </summary>
	private static readonly string Search = (string)Get(Kullan.GetType("Edition"), "Search");

	private static Panel Panel(object page) {
		return (Panel)Get(page, "Panel");
	}

	/// <summary>
	/// ProcessCmdKey gets an empty Message, so the result only shows whether the form claimed the
	/// key combination.
	/// </summary>
	private static bool Key(Form browser, Keys key) {
		return (bool)Call(browser, "ProcessCmdKey", new Message(), key);
	}

	[Fact]
	public void MainOpensOneLogoTabAndClearsSessionFolders() {
		string root = Path.Combine(Path.GetTempPath(), "KullanBrowser.sessions");
		// A stale session folder that Main is expected to remove, while the session folder of the
		// tab it opens is expected to be the only one left during the run.
		Directory.CreateDirectory(Path.Combine(root, "session-old"));
		int tabs = 0, sessions = 0;
		bool logo = false;
		var waited = Stopwatch.StartNew();
		// Main blocks this thread in its own message loop, so this timer does the checking: the
		// first tick that finds the form records the tab count and logo and enters an address, and
		// later ticks wait for the page or give up after 20 seconds.
		var clock = new System.Windows.Forms.Timer { Interval = 50 };
		clock.Tick += (_, e) => {
			var browser = Application.OpenForms.Cast<Form>().FirstOrDefault();
			if (browser == null) return;
			if (tabs == 0) {
				tabs = Pages(browser).Count;
				logo = Panel(Pages(browser)[0]).Controls.OfType<PictureBox>().Any(box => box.Visible && box.Image != null);
				Enter(browser, "example.com");
			} else if (Core(Get(browser, "current"))?.Source == "https://example.com/" || waited.Elapsed.TotalSeconds > 20) {
				// The page's environment made the session folder, the only one left.
				sessions = Directory.GetDirectories(root, "session-*").Length;
				clock.Stop();
				browser.Close();
			}
		};
		clock.Start();
		Call(Kullan.GetType("Browser"), "Main", new object[] { new string[0] });
		Assert.Equal(1, tabs);
		Assert.True(logo);
		Assert.Equal(1, sessions);
		// After Main returns, the session folder of this run is gone as well.
		Assert.Empty(Directory.GetDirectories(root, "session-*"));
	}

	[Fact]
	public void ASecondCopySaysItIsAlreadyOpen() {
		var shown = new List<Form>();
		var clock = new System.Windows.Forms.Timer { Interval = 50 };
		clock.Tick += (_, e) => {
			foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) {
				shown.Add(form);
				form.Close();
			}
		};
		bool created;
		// Holding this named mutex first makes Main find a copy already running.
		using (var first = new Mutex(true, @"Local\KullanBrowser.0E2BDA", out created)) {
			// Main runs on a thread with a fresh message queue: under Mono, what earlier tests left in
			// this thread's queue can end the box's loop before the clock sees it.
			var second = new Thread(() => {
				clock.Start();
				Call(Kullan.GetType("Browser"), "Main", new object[] { new string[0] });
				clock.Stop();
			}) { IsBackground = true };
			second.Start();
			// The background thread and the time limit keep a box that never closes from hanging
			// the test or the test process.
			Assert.True(second.Join(TimeSpan.FromSeconds(20)));
			// Under Mono a mutex that an earlier Main left owned stays, and this copy then holds none.
			if (created) first.ReleaseMutex();
		}
		// Exactly one form, and not a Browser, must have been shown; Distinct allows the same box
		// to be recorded on more than one tick before it closes.
		Assert.IsNotType(Kullan.GetType("Browser"), Assert.Single(shown.Distinct()));
	}

	[Fact]
	public void CheckRuntimeAnswersWhetherTheRuntimeIsInstalled() {
		// A fresh HOME gives the child process an empty registry, so the check fails until the
		// runtime stub has recorded its version there.
		string home = Home(), browser = Output("Kullan", "Kullan.exe");
		Assert.Equal(1, Run(browser, "--check-runtime", home));
		Assert.Equal(0, Run(Output("stubs/runtime", "runtime.exe"), "/silent /install", home));
		Assert.Equal(0, Run(browser, "--check-runtime", home));
	}

	[Fact]
	public void AddressBarOpensAddressesAndSearchesTheRest() {
		using (var browser = Browser()) {
			var address = (TextBox)Get(browser, "address");
			// The scheme is added to a bare host with a path, giving the expected https address.
			var core = Load(browser, "example.com/a", "https://example.com/a");
			Assert.Equal("https://example.com/a", address.Text);
			// The tab's button shows the document title, which the stub sets to the host.
			Assert.Equal("example.com", ((Button)Get(Get(browser, "current"), "Button")).Text);
			// Text with a space, a host without a dot and a non-https scheme all become searches,
			// e.g. "two words.com" leads to Search plus "two%20words.com".
			foreach (string text in new[] { "two words.com", "localhost", "ftp://example.com" })
				Load(browser, text, Search + Uri.EscapeDataString(text));
			// Blank text leaves the tab on the last search.
			Enter(browser, "  ");
			Assert.Equal(Search + "ftp%3A%2F%2Fexample.com", core.Source);
		}
	}

	[Fact]
	public void ViewsOpenLockedDownInPrivateSessions() {
		using (var browser = Browser()) {
			var core = Load(browser, "example.com", "https://example.com/");
			Assert.True(core.Profile.IsInPrivateModeEnabled);
			Assert.Equal(CoreWebView2TrackingPreventionLevel.Strict, core.Profile.PreferredTrackingPreventionLevel);
			Assert.Equal(CoreWebView2PreferredColorScheme.Dark, core.Profile.PreferredColorScheme);
			Assert.False(core.Settings.IsGeneralAutofillEnabled || core.Settings.IsPasswordAutosaveEnabled || core.Settings.IsWebMessageEnabled || core.Settings.AreHostObjectsAllowed);
			// The browser's NavigationStarting handler cancels each of these, so the stub leaves
			// Source at the last allowed page.
			foreach (string address in new[] { "file:///etc/passwd", "https://user@example.org/", "about:blank" }) {
				core.Navigate(address);
				Assert.Equal("https://example.com/", core.Source);
			}
		}
	}

	[Fact]
	public void AViewThatCannotBeCreatedSaysWhy() {
		const string runtime = @"Software\WebView2 stand-in";
		// Keeps the version recorded in the static constructor of Programs, so the finally block
		// can put it back for later tests.
		object version = Registry.CurrentUser.OpenSubKey(runtime).GetValue("Version");
		// Without the key, CreateAsync throws, and the tab must show the reason in a label.
		Registry.CurrentUser.DeleteSubKeyTree(runtime);
		try {
			using (var browser = Browser()) {
				Enter(browser, "example.com");
				var panel = Panel(Get(browser, "current"));
				Until(() => panel.Controls.OfType<Label>().Any());
				Assert.StartsWith("Could not open this page.\n", panel.Controls.OfType<Label>().Single().Text);
			}
		} finally {
			Registry.CurrentUser.CreateSubKey(runtime).SetValue("Version", version);
		}
	}

	[Fact]
	public void ListedHostsAndTheirSubdomainsGetThe403() {
		Func<string, bool> blocked = host => (bool)Call(Kullan.GetType("Browser"), "IsBlockedHost", host);
		// A subdomain and the fully qualified form with a trailing dot both count as the listed
		// host.
		Assert.True(blocked("doubleclick.net") && blocked("ads.doubleclick.net") && blocked("ads.doubleclick.net."));
		// A name that merely ends with the listed host's text is not blocked, so matching goes by
		// whole labels.
		Assert.False(blocked("example.com") || blocked("notdoubleclick.net"));
		using (var browser = Browser()) {
			var core = Load(browser, "example.com", "https://example.com/");
			CoreWebView2WebResourceResponse response = null;
			// This handler is added after the browser's own, so it reads the response the browser
			// has already set.
			core.WebResourceRequested += (_, e) => response = e.Response;
			core.Navigate("https://ads.doubleclick.net/pixel");
			Assert.Equal(403, response.StatusCode);
			Assert.Equal("Blocked by Kullan", response.ReasonPhrase);
			core.Navigate("https://example.com/");
			// For an allowed host the browser leaves Response null, which also shows the handler
			// still runs there; had it not run, the 403 would remain.
			Assert.Null(response);
		}
	}

	[Fact]
	public void BlockerStatusFollowsTheExtensionLoad() {
		string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "uBlockLite");
		using (var browser = Browser()) {
			// Before any page opens the extension has not been loaded yet.
			Assert.Equal("Loads on first website", Get(browser, "extensionStatus"));
			Load(browser, "example.com", "https://example.com/");
			Assert.Equal("uBlock Origin Lite loaded", Get(browser, "extensionStatus"));
		}
		// Without the folder, and so without its manifest, AddBrowserExtensionAsync throws and the
		// status falls back to domain filtering.
		Directory.Move(folder, folder + ".off");
		try {
			using (var browser = Browser()) {
				Load(browser, "example.com", "https://example.com/");
				Assert.Equal("Extension unavailable · domain filtering active", Get(browser, "extensionStatus"));
			}
		} finally {
			Directory.Move(folder + ".off", folder);
		}
	}

	[Fact]
	public void TabsOpenSelectAndClose() {
		using (var browser = Browser()) {
			// This is the browser's own list, so later asserts see tabs being added and removed.
			var pages = Pages(browser);
			object first = pages[0];
			var core = Load(browser, "example.com", "https://example.com/");
			Find(browser, "+").PerformClick();
			object second = pages[1];
			Assert.Same(second, Get(browser, "current"));
			// The selected tab's button takes the accent colour, read through the property's
			// getter.
			Assert.Equal(Call(browser, "get_Accent"), ((Button)Get(second, "Button")).BackColor);
			// The view of a tab that is not shown is lowered to Low memory use and goes back to
			// Normal when selected again.
			Assert.Equal(CoreWebView2MemoryUsageTargetLevel.Low, core.MemoryUsageTargetLevel);
			var select = (Button)Get(first, "Button");
			select.PerformClick();
			Assert.Same(first, Get(browser, "current"));
			Assert.Equal(Call(browser, "get_Accent"), select.BackColor);
			Assert.NotEqual(select.BackColor, ((Button)Get(second, "Button")).BackColor);
			Assert.Equal(CoreWebView2MemoryUsageTargetLevel.Normal, core.MemoryUsageTargetLevel);
			Find(select.Parent, "×").PerformClick();
			Assert.Equal(new[] { second }, pages.Cast<object>());
			Assert.Same(second, Get(browser, "current"));
			// Closing the last tab leaves a new empty tab in its place, which becomes current.
			Find(browser, "×").PerformClick();
			Assert.NotSame(second, Assert.Single(pages));
			Assert.Same(pages[0], Get(browser, "current"));
		}
	}

	[Fact]
	public void KeysMoveFocusTabsAndHistory() {
		using (var browser = Browser()) {
			var address = (TextBox)Get(browser, "address");
			Assert.True(Key(browser, Keys.Control | Keys.T));
			Assert.Equal(2, Pages(browser).Count);
			Assert.True(Key(browser, Keys.Control | Keys.W));
			Assert.Single(Pages(browser));
			address.Text = "some text";
			Assert.True(Key(browser, Keys.Control | Keys.L));
			Assert.True(address.Focused);
			// Ctrl+L focuses the address bar and selects all nine characters of "some text"; the
			// search button does the same after the selection is cleared.
			Assert.Equal(9, address.SelectionLength);
			address.Select(0, 0);
			Find(browser, "⌕").PerformClick();
			Assert.Equal(9, address.SelectionLength);
			// With no page loaded there is nothing to reload, so F5 is not claimed.
			Assert.False(Key(browser, Keys.F5));
			var core = Load(browser, "a.example", "https://a.example/");
			Load(browser, "b.example", "https://b.example/");
			int loads = 0;
			core.NavigationStarting += (_, e) => loads++;
			Assert.True(Key(browser, Keys.Alt | Keys.Left));
			Assert.Equal("https://a.example/", core.Source);
			Assert.True(Key(browser, Keys.Alt | Keys.Right));
			Assert.Equal("https://b.example/", core.Source);
			// At the end of the history Alt+Right is not claimed.
			Assert.False(Key(browser, Keys.Alt | Keys.Right));
			Assert.True(Key(browser, Keys.F5));
			// Back, forward and the reload each start one navigation.
			Assert.Equal(3, loads);
		}
	}

	[Fact]
	public void AppearanceIsSavedAndReadBack() {
		var type = Kullan.GetType("Browser");
		string key = (string)Get(type, "SettingsKey");
		try {
			using (var browser = Browser()) {
				// ChangeAppearance runs the field changes and then applies them, and the next
				// Browser must read them back from the settings key.
				Call(browser, "ChangeAppearance", (Action)(() => {
					Set(browser, "accentChoice", 2);
					Set(browser, "rightRail", true);
					Set(browser, "showLogo", false);
				}));
				Assert.Equal(DockStyle.Right, ((Control)Get(browser, "rail")).Dock);
				Assert.False(Panel(Pages(browser)[0]).Controls.OfType<PictureBox>().Single().Visible);
			}
			using (var browser = Browser()) {
				Assert.Equal(DockStyle.Right, ((Control)Get(browser, "rail")).Dock);
				Assert.False(Panel(Pages(browser)[0]).Controls.OfType<PictureBox>().Single().Visible);
				Assert.Equal(((Color[])Get(type, "accents"))[2], ((Button)Get(Pages(browser)[0], "Button")).BackColor);
			}
			// An accent index with no colour behind it falls back to the first accent.
			Registry.CurrentUser.CreateSubKey(key).SetValue("Accent", 9);
			using (var browser = Browser())
				Assert.Equal(0, Get(browser, "accentChoice"));
		} finally {
			// With false, a key that is already missing raises no error.
			Registry.CurrentUser.DeleteSubKeyTree(key, false);
		}
	}
}
