/*
 * Single-instance installer window that checks an embedded zip package against an embedded SHA-256
 * hex digest, extracts it into a per-user folder named from that digest, and starts the app. The
 * constructor reads the digest before Install runs from the Shown event. Install probes the
 * extracted executable with --check-runtime and runs the embedded runtime installer only when that
 * probe exits nonzero. It then adds a Start-menu shortcut and launches the app. Any failure shows
 * a message box, and the form closes in every case.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

/// <summary>Installs Kullan Browser for the current user.</summary>
internal class Setup : DarkForm {
	private readonly string digest;
	private readonly Label status = new Label {
		Dock = DockStyle.Fill,
		TextAlign = ContentAlignment.MiddleCenter,
		Text = "Preparing Kullan Browser…"
	};

	/// <summary>
	/// GetManifestResourceStream returns null for an unknown name, so this code needs the digest,
	/// package and runtime resources to be embedded.
	/// </summary>
	private static Stream Resource(string name) {
		return typeof(Setup).Assembly.GetManifestResourceStream(name);
	}

	private static byte[] Embedded(string name) {
		using (var stream = Resource(name))
		using (var memory = new MemoryStream()) {
			stream.CopyTo(memory);
			return memory.ToArray();
		}
	}

	/// <summary>
	/// Produces lowercase hex with no separators, so it compares directly with the trimmed digest
	/// text; bytes AB 01 become "AB-01" and then "ab01".
	/// </summary>
	private static string Hash(byte[] bytes) {
		using (var sha = SHA256.Create()) {
			return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
		}
	}

	/// <summary>
	/// Blocks until the child exits, so Install calls it through Task.Run to keep the marquee
	/// moving on the UI thread.
	/// </summary>
	private static int Run(string file, string args) {
		using (var process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false })) {
			process.WaitForExit();
			return process.ExitCode;
		}
	}

	private static void Shortcut(string exe) {
		string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Kullan Browser.lnk");
		dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
		dynamic link = shell.CreateShortcut(path);
		link.IconLocation = exe + ",0";
		link.TargetPath = exe;
		link.WorkingDirectory = Path.GetDirectoryName(exe);
		link.Save();
	}

	/// <summary>
	/// Trim drops surrounding whitespace such as a trailing newline, which would otherwise make
	/// every hash comparison fail.
	/// </summary>
	private Setup() {
		using (var reader = new StreamReader(Resource("digest")))
			digest = reader.ReadToEnd().Trim();
		Text = "Kullan Browser";
		Size = new Size(370, 132);
		StartPosition = FormStartPosition.CenterScreen;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		// With no close box, the window closes only through Install's finally block.
		ControlBox = false;
		Font = new Font("Segoe UI", 12);
		Controls.Add(status);
		Controls.Add(new ProgressBar { Dock = DockStyle.Bottom, Style = ProgressBarStyle.Marquee });
		// Shown fires once the form is visible, so the status text and progress bar appear before
		// the work starts.
		Shown += Install;
	}

	private async void Install(object sender, EventArgs e) {
		string stage = null;
		try {
			byte[] package = Embedded("package");
			// This digest covers the whole zip. Extraction below refuses paths that
			// escape the installation folder, so neither can be changed for execution.
			if (Hash(package) != digest) throw new InvalidDataException("The app package failed its integrity check.");
			status.Text = "Installing Kullan Browser…";
			string root = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				"Kullan Browser");
			Directory.CreateDirectory(root);
			// The first 16 hex characters name the version folder, so reinstalling the same
			// package skips extraction.
			string app = Path.Combine(root, digest.Substring(0, 16));
			if (!Directory.Exists(app)) {
				// Extract in a private folder, make it visible only after it succeeds.
				stage = Path.Combine(root, "setup-" + Guid.NewGuid().ToString("N"));
				Directory.CreateDirectory(stage);
				using (var stream = new MemoryStream(package))
				using (var archive = new ZipArchive(stream)) archive.ExtractToDirectory(stage);
				// The move happens only after a full extraction, and clearing stage stops the
				// finally block from deleting the moved folder.
				Directory.Move(stage, app);
				stage = null;
			}
			string exe = Path.Combine(app, Edition.File);
			// An exit code of 0 means the runtime is present.
			int ready = await System.Threading.Tasks.Task.Run(() => Run(exe, "--check-runtime"));
			if (ready != 0) {
				// The web runtime is usually already here, so install it only after probing.
				status.Text = "Installing Microsoft’s web runtime…";
				string installer = Path.Combine(Path.GetTempPath(), "Kullan-runtime-" + Guid.NewGuid().ToString("N") + ".exe");
				try {
					File.WriteAllBytes(installer, Embedded("runtime"));
					await System.Threading.Tasks.Task.Run(() => Run(installer, "/silent /install"));
				} finally {
					if (File.Exists(installer)) File.Delete(installer);
				}
				// The installer's own exit code is ignored; only this second probe decides
				// success.
				ready = await System.Threading.Tasks.Task.Run(() => Run(exe, "--check-runtime"));
				if (ready != 0) throw new Exception(
					"Microsoft WebView2 could not be installed. Check your internet connection and run Install again.");
			}
			// Create one Start-menu shortcut only. No uninstaller or program-files folder.
			Shortcut(exe);
			Process.Start(exe);
		} catch (Exception ex) {
			MessageBox.Show(this, ex.Message, "Kullan setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
		} finally {
			// Removes a partly extracted stage folder left behind by a failure before the move.
			if (stage != null && Directory.Exists(stage)) Directory.Delete(stage, true);
			Close();
		}
	}

	[STAThread]
	private static void Main() {
		bool created;
		// The Local\ prefix scopes the mutex to this session, so a second copy exits at once while
		// the first still holds it.
		using (new Mutex(true, "Local\\KullanBrowser.Setup", out created)) {
			if (!created) return;
			Application.EnableVisualStyles();
			Application.Run(new Setup());
		}
	}
}
