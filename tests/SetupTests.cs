/*
 * Tests Setup both as a child process with its own HOME, and, loaded by reflection, as a form
 * whose fields and static methods are used directly. The embedded package and digest are read
 * through Setup's own Embedded method, so the tests check what the built executable carries.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static Programs;

public class SetupTests {
	private static readonly string Exe = Output("Setup", "Setup.exe");
	private static readonly Assembly Setup = Assembly.LoadFrom(Exe);

	private static byte[] Embedded(string name) {
		return (byte[])Call(Setup.GetType("Setup"), "Embedded", name);
	}

	private static string Digest() {
		return Encoding.ASCII.GetString(Embedded("digest")).Trim();
	}

	[Fact]
	public void SetupUnpacksTheBrowserAndInstallsTheRuntime() {
		string home = Home();
		string root = Path.Combine(home, ".local/share/Kullan Browser");
		// The browser is unpacked into a folder named by the first 16 characters of the package
		// digest.
		string browser = Path.Combine(root, Digest().Substring(0, 16), (string)Get(Setup.GetType("Edition"), "File"));
		using (var setup = Start(Exe, "", home)) {
			try {
				// Setup then stops in its error box at the shortcut step, which needs COM.
				Until(() => File.Exists(browser) && Run(browser, "--check-runtime", home) == 0);
			} finally {
				setup.Kill();
			}
		}
		Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(browser), "uBlockLite/manifest.json")));
		// No temporary setup folder is left behind.
		Assert.Empty(Directory.GetDirectories(root, "setup-*"));
	}

	[Fact]
	public void TheEmbeddedDigestIsTheEmbeddedPackagesHash() {
		byte[] package = Embedded("package");
		// Setup's own Hash of the package must give the embedded digest.
		Assert.Equal(Digest(), Call(Setup.GetType("Setup"), "Hash", package));
		using (var archive = new ZipArchive(new MemoryStream(package)))
			Assert.NotNull(archive.GetEntry((string)Get(Setup.GetType("Edition"), "File")));
	}

	[Fact]
	public void APackageThatFailsItsCheckEndsInAnErrorBox() {
		SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
		var setup = (Form)Activator.CreateInstance(Setup.GetType("Setup"), Any, null, null, null);
		// The digest is replaced before Show, so the integrity check runs against this value.
		Set(setup, "digest", new string('0', 64));
		string box = null;
		// The box is modal: this timer runs inside its loop, reads Mono's box and closes it.
		using (var timer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true }) {
			timer.Tick += (_, e) => {
				foreach (Form form in Application.OpenForms) if (form != setup) {
					box = string.Join(" ", form.Text, Get(form, "msgbox_text"));
					form.Close();
				}
			};
			setup.Show();
			Until(() => setup.IsDisposed);
		}
		Assert.Equal("Kullan setup The app package failed its integrity check.", box);
		// A failed check must not create the install folder for this digest.
		Assert.False(Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Kullan Browser", "0000000000000000")));
	}

	[Fact]
	public void ASecondSetupExitsAtOnce() {
		bool created;
		// Holding Setup's named mutex first makes Main find another Setup running.
		using (var first = new Mutex(true, @"Local\KullanBrowser.Setup", out created)) {
			var second = new Thread(() => Call(Setup.GetType("Setup"), "Main")) { IsBackground = true };
			second.Start();
			Assert.True(second.Join(TimeSpan.FromSeconds(10)));
			first.ReleaseMutex();
		}
		// Main must return within the limit without showing any form.
		Assert.Empty(Application.OpenForms);
	}
}
