using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GardeLia.Shell;

/// <summary>
/// The handful of groups the settings page offers.
/// </summary>
public sealed record SettingsGroup(
    string Name, string Value, string? BlockedReason = null,
    SettingsGroupKind Kind = SettingsGroupKind.ReadOnly)
{
    /// <summary>
    /// A group with any blocked reason is not actionable, whatever its kind; the reason text is
    /// what the page can show instead.
    /// </summary>
    public bool IsActionable => BlockedReason is null;

    /// Editable AND not waiting on an unbuilt surface.
    public bool IsEditable => Kind != SettingsGroupKind.ReadOnly && IsActionable;
}

/// <summary>
/// The shell's own settings. Per-user, stored in local AppData.
/// Everything here is a PREFERENCE, so none of it is encrypted.
/// </summary>
public sealed record AppSettings
{
    /// Date order for typed dates AND the display format. ISO 8601 by
    /// default: dd/MM and MM/dd silently swap days above twelve.
    public DateOrder DateOrder { get; init; } = DateOrder.Iso;

    /// Thousands grouping in displayed amounts (1,234.56). Independent of
    /// <see cref="DecimalSeparator"/>. This is display-only, so changing it
    /// loses nothing.
    public bool GroupDigits { get; init; } = true;
    /// <summary>
    /// Stored by name through JsonStringEnumConverter, so renaming a member makes older files fail
    /// to read and fall back to defaults.
    /// </summary>
    public DecimalSeparator DecimalSeparator { get; init; } = DecimalSeparator.Point;
    public CurrencyDisplay CurrencyDisplay { get; init; } = CurrencyDisplay.IsoCode;
    public ThemeChoice Theme { get; init; } = ThemeChoice.System;

    /// <summary>
    /// A free-form string with no check on load; whatever a hand-edited file holds is kept as is.
    /// </summary>
    public string StatutoryProfile { get; init; } = "UAE";

    /// The UI language's tag. "en" today.
    public string UiLanguage { get; init; } = "en";

    /// Where the next Back up lands; null for the default location.
    public string? BackupFolder { get; init; }

    /// How many dated backups to keep in the folder. One is the floor
    /// (a setting of zero would make Back up produce nothing the user can
    /// find), 10 by default.
    public int BackupRetention { get; init; } = 10;

    /// Also back up when the user CLOSES while a book is open. On by default.
    public bool BackupOnClose { get; init; } = true;

    /// The boolean behind "Open the last books when GardeLia starts",
    /// the same shape as <see cref="BackupOnClose"/>. Off by default:
    /// opening a book is the OWNER's decision.
    public bool OpenLastAtStart { get; init; } = false;

    /// The books file last opened, turned into the opened book at start
    /// if the file still exists.
    public string? LastBooksPath { get; init; }

    /// Application state lives in %LOCALAPPDATA%\GardeLia, ALWAYS.
    [JsonIgnore]
    public static string AppPrivateDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GardeLia");

    /// Surface-only: when set, <see cref="ShownPrivateDirectory"/> shows the
    /// folder with a stand-in name in place of the user's own profile folder.
    [JsonIgnore]
    public static bool StandInHome { get; set; }

    /// <summary>
    /// The user's profile folder is swapped for a sibling named "you", so
    /// C:\Users\name\AppData\Local\GardeLia shows as C:\Users\you\AppData\Local\GardeLia.
    /// </summary>
    [JsonIgnore]
    public static string ShownPrivateDirectory
    {
        get
        {
            string real = AppPrivateDirectory;
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The real path is returned when the flag is off, the profile folder is unknown, or
            // the private folder does not start with it; the match is ordinal, so it is
            // case-sensitive.
            return !StandInHome || home.Length == 0 || !real.StartsWith(home, StringComparison.Ordinal)
                ? real
                : Path.Combine(Path.GetDirectoryName(home) ?? "", "you") + real[home.Length..];
        }
    }

    [JsonIgnore]
    public static string SettingsPath => Path.Combine(AppPrivateDirectory, "settings.json");

    /// <summary>
    /// Shared so that Save and Load always agree on enum-as-name encoding.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// No clamp on the way out: a retention below 1 is written as is and only raised on the next
    /// Load.
    /// </summary>
    public void Save(string? path = null)
    {
        path ??= SettingsPath;
        // The folder may not exist on first run; CreateDirectory does nothing when it already
        // does.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }

    /// Load the default settings when there is no file, or when it is not
    /// one this version can read. A shell that failed to start over a
    /// broken settings file would be unusable, so corrupt is not fatal.
    public static (AppSettings Settings, string? Notice) Load(string? path = null)
    {
        path ??= SettingsPath;
        // A missing file is the normal first run, so it carries no notice.
        if (!File.Exists(path)) return (new AppSettings(), null);
        try
        {
            var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Json);
            // The JSON literal null deserializes to null rather than throwing.
            if (loaded is null)
                return (new AppSettings(), "Settings file was empty; defaults restored.");
            // A hand-edited settings file is the only way to store zero:
            // clamp, but NAME the clamp.
            if (loaded.BackupRetention < 1)
                return (loaded with { BackupRetention = 1 },
                    "Backup retention below 1 is not a setting anyone means; raised to 1.");
            // A file missing some properties keeps the initializer defaults for them.
            return (loaded, null);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Deliberately not the inner message: it can echo a file path
            // or JSON fragment the user did not type this run.
            return (new AppSettings(),
                $"Settings could not be read ({ex.GetType().Name}); defaults restored.");
        }
    }
}
