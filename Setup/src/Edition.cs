/// <summary>
/// Constant product name, executable file, key and search prefix strings.
/// </summary>
internal static class Edition {
	public const string Name = "Kullan Browser";
	public const string File = "Kullan.exe";
	public const string Key = "KullanBrowser";
	public const string Search = "https://duckduckgo.com/?q=";
}
