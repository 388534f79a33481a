using System.IO;
namespace GardeLia.Shell;

/// <summary>
/// The decision behind "Open the last books when GardeLia starts",
/// pure so it can be tested: a missing file is a name and a way out,
/// never an error dialog.
/// </summary>
public static class LastBooks
{
    /// Exactly what the checkbox says.
    public const string ToggleLabel = "Open the last books when GardeLia starts";

    /// The books to open at start, or the banner to show instead. Nothing
    /// is ever OPENED from here: the caller opens the returned path.
    /// <paramref name="reachable"/> is File.Exists when not given.
    public static (string? Path, string? Notice) AtStart(
        AppSettings settings, Func<string, bool>? reachable = null)
    {
        // An empty or whitespace path is treated as no last books, with no banner.
        if (!settings.OpenLastAtStart || string.IsNullOrWhiteSpace(settings.LastBooksPath))
            return (null, null);
        string path = settings.LastBooksPath;
        // The probe is injectable so tests need no real file; it runs once per call.
        bool unreachable = !(reachable ?? File.Exists)(path);
        return unreachable ? (null, NotFound(path)) : (path, null);
    }

    /// The banner text for a missing books file: names WHAT and WHERE so
    /// the fix is obvious.
    public static string NotFound(string path) =>
        $"GardeLia could not find the books it opened last, {Path.GetFileName(path)}, in {Path.GetDirectoryName(path)}. " +
        "They may have been moved, renamed or deleted. Open them from where they are now, and GardeLia will open that file next time.";
}
