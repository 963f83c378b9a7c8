// Stand-in for Microsoft's WebView2 control and runtime (Microsoft.Web.WebView2.Core), which Mono
// on Linux can't host. It loads no content: a navigation runs the browser's handlers, records the
// address and takes the address's host as the title. The runtime counts as installed when the
// runtime installer stand-in (stubs/runtime) recorded its version in the registry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;

#pragma warning disable 67 // Without page content, the stand-in never raises some events.
namespace Microsoft.Web.WebView2.Core {
	/// <summary>
	/// Imitates WebView2's core types with no browser engine: an environment is created only once a
	/// runtime version is found under the current user's registry key, and each CoreWebView2 keeps
	/// its own address history, raising its navigation events and the control's repaint callback
	/// synchronously.
	/// </summary>
	public enum CoreWebView2MemoryUsageTargetLevel { Normal, Low }
	public enum CoreWebView2TrackingPreventionLevel { Balanced, Strict }
	public enum CoreWebView2PreferredColorScheme { Auto, Dark }
	public enum CoreWebView2PermissionState { Default, Deny }
	public enum CoreWebView2WebResourceContext { All }
	public enum CoreWebView2WebResourceRequestSourceKinds { All }

	public class CoreWebView2EnvironmentOptions {
		public bool IsCustomCrashReportingEnabled { get; set; }
		public bool EnableTrackingPrevention { get; set; }
		public bool AreBrowserExtensionsEnabled { get; set; }
	}

	public class CoreWebView2ControllerOptions {
		public bool IsInPrivateModeEnabled { get; set; }
	}

	public class CoreWebView2Environment {
		private const string RuntimeKey = @"Software\WebView2 stand-in";
		internal readonly CoreWebView2EnvironmentOptions Options;

		private CoreWebView2Environment(CoreWebView2EnvironmentOptions options) {
			Options = options ?? new CoreWebView2EnvironmentOptions();
		}

		/// <summary>
		/// WebView2 locates an installed runtime, or the one in browserExecutableFolder; this stub
		/// ignores both arguments and only reads the version value from the registry.
		/// </summary>
		public static string GetAvailableBrowserVersionString(string browserExecutableFolder, CoreWebView2EnvironmentOptions options) {
			using (var key = Registry.CurrentUser.OpenSubKey(RuntimeKey))
				return key?.GetValue("Version") as string;
		}

		public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options) {
			return Task.Run(() => {
				if (GetAvailableBrowserVersionString(browserExecutableFolder, options) == null)
					throw new FileNotFoundException("The WebView2 runtime is not installed.");
				Directory.CreateDirectory(userDataFolder);
				return new CoreWebView2Environment(options);
			});
		}

		public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() {
			return new CoreWebView2ControllerOptions();
		}

		/// <summary>
		/// Content and headers are dropped here, while WebView2's response carries both.
		/// </summary>
		public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) {
			return new CoreWebView2WebResourceResponse { StatusCode = statusCode, ReasonPhrase = reasonPhrase };
		}
	}

	public class CoreWebView2 {
		private readonly List<string> filters = new List<string>();
		private readonly List<string> history = new List<string>();
		private readonly Action changed;
		private int index = -1;

		internal CoreWebView2(CoreWebView2Environment environment, CoreWebView2ControllerOptions options, Action changed) {
			Profile = new CoreWebView2Profile(environment, options.IsInPrivateModeEnabled);
			this.changed = changed;
		}

		public CoreWebView2Profile Profile { get; }
		public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
		public CoreWebView2MemoryUsageTargetLevel MemoryUsageTargetLevel { get; set; }
		public string Source { get; private set; } = "about:blank";
		public string DocumentTitle { get; private set; } = "";
		/// <summary>What a WebResourceRequested handler answered for the page shown, or null.</summary>
		internal CoreWebView2WebResourceResponse Response { get; private set; }
		internal bool CanGoBack => index > 0;
		internal bool CanGoForward => index < history.Count - 1;

		public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
		public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
		public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs> LaunchingExternalUriScheme;
		public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
		public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
		public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
		public event EventHandler<object> DocumentTitleChanged;
		public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

		/// <summary>
		/// Only the address pattern is kept; context and sourceKinds are ignored, whereas WebView2
		/// filters on them too.
		/// </summary>
		public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context, CoreWebView2WebResourceRequestSourceKinds sourceKinds) {
			filters.Add(uri);
		}

		/// <summary>
		/// WebView2's Navigate returns before the navigation's events fire; this stub raises all of
		/// them before it returns.
		/// </summary>
		public void Navigate(string uri) {
			if (!Load(uri)) return;
			history.RemoveRange(index + 1, history.Count - index - 1);
			history.Add(uri);
			index++;
		}

		internal void Go(int step) {
			if (Load(history[index + step])) index += step;
		}

		internal void Reload() {
			if (index >= 0) Load(history[index]);
		}

		/// <summary>One navigation's steps; false when a NavigationStarting handler cancelled it.</summary>
		private bool Load(string uri) {
			var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
			NavigationStarting?.Invoke(this, starting);
			if (starting.Cancel) return false;
			var request = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
			if (filters.Exists(filter => Regex.IsMatch(uri, "^" + Regex.Escape(filter).Replace(@"\*", ".*") + "$")))
				WebResourceRequested?.Invoke(this, request);
			Response = request.Response;
			Source = uri;
			SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
			// The title is the address's host rather than the page's own title, and new Uri throws
			// for a relative address.
			DocumentTitle = new Uri(uri).Host;
			DocumentTitleChanged?.Invoke(this, null);
			changed();
			return true;
		}
	}

	public class CoreWebView2Profile {
		private readonly CoreWebView2Environment environment;

		internal CoreWebView2Profile(CoreWebView2Environment environment, bool isInPrivateModeEnabled) {
			this.environment = environment;
			IsInPrivateModeEnabled = isInPrivateModeEnabled;
		}

		public bool IsInPrivateModeEnabled { get; }
		public CoreWebView2TrackingPreventionLevel PreferredTrackingPreventionLevel { get; set; }
		public CoreWebView2PreferredColorScheme PreferredColorScheme { get; set; }

		public Task<CoreWebView2BrowserExtension> AddBrowserExtensionAsync(string extensionFolderPath) {
			return Task.Run(() => {
				if (!environment.Options.AreBrowserExtensionsEnabled)
					throw new InvalidOperationException("Browser extensions are not enabled in this environment.");
				if (!File.Exists(Path.Combine(extensionFolderPath, "manifest.json")))
					throw new FileNotFoundException("The extension folder holds no manifest.json.", extensionFolderPath);
				return new CoreWebView2BrowserExtension();
			});
		}
	}

	public class CoreWebView2BrowserExtension {
		public bool IsEnabled { get; private set; } = true;

		public Task EnableAsync(bool isEnabled) {
			IsEnabled = isEnabled;
			return Task.CompletedTask;
		}
	}

	public class CoreWebView2Settings {
		public bool IsGeneralAutofillEnabled { get; set; } = true;
		public bool IsPasswordAutosaveEnabled { get; set; } = true;
		public bool IsWebMessageEnabled { get; set; } = true;
		public bool AreHostObjectsAllowed { get; set; } = true;
	}

	public class CoreWebView2PermissionRequestedEventArgs : EventArgs {
		public CoreWebView2PermissionState State { get; set; }
	}

	public class CoreWebView2DownloadStartingEventArgs : EventArgs {
		public bool Cancel { get; set; }
		public bool Handled { get; set; }
	}

	public class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs {
		public bool Cancel { get; set; }
	}

	public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
		public bool Handled { get; set; }
		public bool IsUserInitiated { get; }
		public string Uri { get; }
	}

	public class CoreWebView2NavigationStartingEventArgs : EventArgs {
		public string Uri { get; internal set; }
		public bool Cancel { get; set; }
	}

	public class CoreWebView2SourceChangedEventArgs : EventArgs {
	}

	public class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
		public CoreWebView2WebResourceRequest Request { get; internal set; }
		public CoreWebView2WebResourceResponse Response { get; set; }
	}

	public class CoreWebView2WebResourceRequest {
		public string Uri { get; internal set; }
	}

	public class CoreWebView2WebResourceResponse {
		public int StatusCode { get; internal set; }
		public string ReasonPhrase { get; internal set; }
	}
}
