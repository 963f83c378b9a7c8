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
	private static readonly string Exe = Output("002_part", "Setup.exe");
	private static readonly Assembly Setup = Assembly.LoadFrom(Exe);

	private static byte[] Embedded(string name) {
		return (byte[])Call(Setup.GetType("Setup"), "Embedded", name);
	}

	private static string Digest() {
		return Encoding.ASCII.GetString(Embedded("digest")).Trim();
	}

	[Fact]
	public void S1_SetupUnpacksTheBrowserAndInstallsTheRuntime() {
		string home = Home();
		string root = Path.Combine(home, ".local/share/Kullan Browser");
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
		Assert.Empty(Directory.GetDirectories(root, "setup-*"));
	}

	[Fact]
	public void S1_TheEmbeddedDigestIsTheEmbeddedPackagesHash() {
		byte[] package = Embedded("package");
		Assert.Equal(Digest(), Call(Setup.GetType("Setup"), "Hash", package));
		using (var archive = new ZipArchive(new MemoryStream(package)))
			Assert.NotNull(archive.GetEntry((string)Get(Setup.GetType("Edition"), "File")));
	}

	[Fact]
	public void S3_ASecondSetupExitsAtOnce() {
		bool created;
		using (var first = new Mutex(true, @"Local\KullanBrowser.Setup", out created)) {
			var second = new Thread(() => Call(Setup.GetType("Setup"), "Main")) { IsBackground = true };
			second.Start();
			Assert.True(second.Join(TimeSpan.FromSeconds(10)));
			first.ReleaseMutex();
		}
		Assert.Empty(Application.OpenForms);
	}
}
