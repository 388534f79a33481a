using System.Globalization;
using System.Text.RegularExpressions;

namespace GardeLia.Kernel;

/// <summary>A backup that does not open under the passphrase given for it — a distinct fault rather than a bare decrypt failure, so callers can name the cause.</summary>
public sealed class BackupPasswordMismatch(string backupPath) : Exception("the file's password does not match this backup's password")
{
    /// <summary>The backup whose password didn't match.</summary>
    public string BackupPath { get; } = backupPath;
}

/// <summary>Backup/restore of a books file -- a snapshot named for the local moment it was taken, with its UTC offset, optionally taken on close and swept down to a retention count;
/// a restore archives the file it replaces rather than destroying it. Every path and naming rule is this one file's, never a caller's, so a UI can't drift from what a test pins.</summary>
public static class Backups
{
    // Local time followed by its own UTC offset, "20260719T212207-0400"; legacy names carried the stamp
    // without an offset, and TryReadStamp still reads those as UTC.
    private const string Stamp = "yyyyMMdd'T'HHmmss";

    // Rebuilt from the file's own current name on every listing rather than cached at a fixed one.
    private static Regex Pattern(string baseName) => new(
        @"^" + Regex.Escape(baseName) + @"\.backup-(\d{8}T\d{6})([+-]\d{4})?"
        + Regex.Escape(Path.GetExtension(BooksFile.Extension)) + @"$",
        RegexOptions.IgnoreCase);

    /// <summary>Where backups live -- the configured folder when one is set, otherwise the books file's own directory (the product's default).</summary>
    public static string FolderFor(string booksPath, string configuredFolder)
        => !string.IsNullOrWhiteSpace(configuredFolder)
            ? configuredFolder!
            : Path.GetDirectoryName(Path.GetFullPath(booksPath)) ?? ".";

    /// <summary>A backup's name -- <paramref name="booksPath"/>'s own base name followed by <c>.backup-</c> and the backup's own moment at second precision.
    /// Stamped in <paramref name="zone"/> when one is supplied, otherwise in the machine's local zone.</summary>
    public static string NameFor(string booksPath, DateTime whenUtc, TimeZoneInfo? zone = null)
        => Path.GetFileNameWithoutExtension(booksPath) + ".backup-"
            + LocalStamp(whenUtc, zone) + BooksFile.Extension;

    // The name a restored-over file is moved to, beside it, so a restore never destroys the file it replaces --
    // "<name>.replaced-<stamp>.books", the suffix keeping it off the backup pattern so it is never mistaken for one.
    public static string ReplacedNameFor(string booksPath, DateTime whenUtc, TimeZoneInfo? zone = null)
        => Path.GetFileNameWithoutExtension(booksPath) + ".replaced-"
            + LocalStamp(whenUtc, zone) + BooksFile.Extension;

    private static string LocalStamp(DateTime whenUtc, TimeZoneInfo? zone)
    {
        DateTime utc = whenUtc.Kind == DateTimeKind.Local
            ? whenUtc.ToUniversalTime()
            : DateTime.SpecifyKind(whenUtc, DateTimeKind.Utc);
        // The offset is looked up for this exact instant, so a summer and a winter backup in the
        // same zone carry different offsets.
        TimeSpan offset = (zone ?? TimeZoneInfo.Local).GetUtcOffset(utc);
        // Adding the offset to the UTC instant gives the local wall time; the Kind is cleared so
        // formatting doesn't apply any zone again.
        return DateTime.SpecifyKind(utc + offset, DateTimeKind.Unspecified)
            .ToString(Stamp, CultureInfo.InvariantCulture) + OffsetText(offset);
    }

    private static string OffsetText(TimeSpan offset)
    {
        // The sign is written separately and the magnitude taken absolute, so −4:30 becomes
        // "-0430" rather than "-04-30".
        TimeSpan abs = offset.Duration();
        return (offset < TimeSpan.Zero ? "-" : "+")
            + abs.Hours.ToString("00", CultureInfo.InvariantCulture)
            + abs.Minutes.ToString("00", CultureInfo.InvariantCulture);
    }

    /// <summary>The backup's own moment, read back out of its name -- <c>File.GetLastWriteTime</c> is the wrong answer for a backup, since
    /// <c>File.Copy</c> stamps the copy with the source file's own modification time. A stamp without an offset (the legacy layout) is read as UTC;
    /// <see langword="false"/> when the stamp or offset doesn't parse.</summary>
    internal static bool TryReadStamp(string stamp, string? offset, out DateTime whenUtc)
    {
        whenUtc = default;
        if (string.IsNullOrEmpty(offset)) // legacy compatibility
            return DateTime.TryParseExact(stamp, Stamp, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out whenUtc);
        if (!DateTime.TryParseExact(stamp, Stamp, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime local))
            return false;
        // Offset is "+HHMM" or "-HHMM" per the pattern, so hours sit at index 1 and minutes at
        // index 3; NumberStyles.None refuses any sign or spaces inside them.
        if (!int.TryParse(offset.AsSpan(1, 2), NumberStyles.None, CultureInfo.InvariantCulture,
                out int offsetHour)
            || !int.TryParse(offset.AsSpan(3, 2), NumberStyles.None, CultureInfo.InvariantCulture,
                out int offsetMinute)
            || offsetHour > 14 || offsetMinute > 59)
            return false;
        TimeSpan magnitude = new(offsetHour, offsetMinute, 0);
        // Local time minus a signed offset gives UTC, for example 21:22 at "-0400" becomes 01:22
        // the next day.
        whenUtc = DateTime.SpecifyKind(local - (offset[0] == '-' ? -magnitude : magnitude), DateTimeKind.Utc);
        return true;
    }

    /// <summary>Writes a backup of <paramref name="books"/>' current state to a fresh name in the backup folder, checks that it opens under <paramref name="passphrase"/>, and returns the new file's path.</summary>
    public static string Create(BooksFile books, string passphrase,
        string? configuredFolder = null, DateTime? whenUtc = null, TimeZoneInfo? zone = null)
    {
        string folder = FolderFor(books.Path, configuredFolder);
        Directory.CreateDirectory(folder);
        DateTime when = whenUtc ?? DateTime.UtcNow;
        string path;
        // If the name is taken, the moment is pushed forward one second at a time until a free
        // name turns up, so two backups in the same second never overwrite each other.
        do
        {
            path = Path.Combine(folder, NameFor(books.Path, when, zone));
            when = when.AddSeconds(1);
        } while (File.Exists(path));
        books.Backup(path);
        using BooksFile verified = BooksFile.Open(path, passphrase);
        verified.ReadSchemaVersion();
        return path;
    }

    /// <summary>Every backup on disk for <paramref name="booksPath"/>, newest first. Matched by <see cref="NameFor"/>'s own pattern, restricted to names whose stamp parses as a real <see cref="DateTime"/>.</summary>
    public static IReadOnlyList<(string Path, DateTime WhenUtc)> List(string booksPath, string? configuredFolder = null)
    {
        string folder = FolderFor(booksPath, configuredFolder);
        if (!Directory.Exists(folder)) return Array.Empty<(string, DateTime)>();
        Regex pattern = Pattern(Path.GetFileNameWithoutExtension(booksPath));
        var found = new List<(string Path, DateTime WhenUtc)>();
        // Only files with the books extension are examined; the regex then rejects ".replaced-"
        // archives and other files' backups.
        foreach (string file in Directory.GetFiles(folder, "*" + BooksFile.Extension))
        {
            Match match = pattern.Match(Path.GetFileName(file));
            if (match.Success && TryReadStamp(match.Groups[1].Value,
                    match.Groups[2].Success ? match.Groups[2].Value : null, out DateTime when))
                found.Add((file, when));
        }
        // Ties on the stamp are broken by path so the order, and hence which backups a sweep
        // keeps, is stable.
        return found.OrderByDescending(f => f.WhenUtc).ThenByDescending(f => f.Path, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Deletes everything past the newest <paramref name="keep"/> of <paramref name="booksPath"/>'s own backups, returning what it deleted. Lets any single one's own deletion fail and the sweep continue.</summary>
    public static IReadOnlyList<string> SweepRetention(string booksPath, int keep, string? configuredFolder = null)
    {
        // Any keep below one is raised to one, so a sweep always leaves at least the newest
        // backup.
        if (keep < 1) keep = 1; // a one-newest floor, never zero
        var existing = List(booksPath, configuredFolder);
        if (existing.Count <= keep) return Array.Empty<string>();
        string active = Path.GetFullPath(booksPath);
        var deleted = new List<string>();
        // Skipping the keep-count and the currently-open file itself — a backup that somehow
        // shares the active file's own path is never deleted, whatever its stamp says.
        foreach ((string path, _) in existing.Skip(keep))
        {
            if (string.Equals(Path.GetFullPath(path), active, StringComparison.OrdinalIgnoreCase)) continue;
            try { File.Delete(path); deleted.Add(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* locked or already gone; move on */ }
        }
        return deleted;
    }

    /// <summary>If backups are enabled, a fresh one plus a retention sweep, returning the new backup's path; a no-op returning <see langword="null"/> otherwise.</summary>
    public static string? OnClose(BooksFile books, string passphrase, bool enabled, int keep, string? configuredFolder = null)
    {
        if (!enabled) return null;
        string path = Create(books, passphrase, configuredFolder);
        // The sweep runs only after Create has returned, so the backup just taken counts among
        // those kept.
        SweepRetention(books.Path, keep, configuredFolder);
        return path;
    }

    /// <summary>Whether <paramref name="backupPath"/> opens under <paramref name="passphrase"/> -- a backup taken before a password change, for instance, no longer matches the
    /// file's current one; <see langword="false"/> rather than a fault for a backup that simply doesn't open, so a caller can report that plainly.
    /// <see cref="BooksInUseException"/> is the deliberate exception: it means the file itself can't be made
    /// ready, never that the passphrase was wrong or the file was bad, so it propagates rather than being flattened into a plain false;
    /// so does <see cref="FileNotFoundException"/>, meaning the path itself no longer exists.</summary>
    public static bool Opens(string backupPath, string passphrase)
    {
        try
        {
            using BooksFile books = BooksFile.Open(backupPath, passphrase);
            books.ReadSchemaVersion();
            return true;
        }
        catch (BooksInUseException)
        {
            // Rethrown on purpose; the general catch below would otherwise turn it into false.
            throw;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not FileNotFoundException)
        {
            return false;
        }
    }

    /// <summary>Replaces <paramref name="booksPath"/> with <paramref name="backupPath"/>'s contents -- the existing file is first moved aside to a
    /// <c>.replaced-<i>stamp</i></c> archive beside it, so nothing here is a point of no return.
    /// A backup that doesn't open under <paramref name="passphrase"/> is rejected up front (<see cref="BackupPasswordMismatch"/>) rather than discovered after the existing
    /// file has already been archived; <see cref="Opens"/> itself is the check, so a non-SQLite file, a wrong password, and any other unopenable backup all come through the same fault.</summary>
    /// <returns>Where the replaced file was archived to, or <paramref name="booksPath"/> when there was nothing at it to archive.</returns>
    public static string Restore(string backupPath, string booksPath, string? passphrase)
    {
        if (!File.Exists(backupPath))
            throw new FileNotFoundException("backup not found", backupPath);
        // Checked before anything is moved, so an unopenable backup leaves the current file
        // untouched.
        if (!Opens(backupPath, passphrase))
            throw new BackupPasswordMismatch(backupPath);
        string? replaced = null;
        if (File.Exists(booksPath))
        {
            replaced = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(booksPath)) ?? ".",
                ReplacedNameFor(booksPath, DateTime.UtcNow));
            // The current file is moved aside rather than deleted, so a restore can be undone by
            // hand from the archive.
            File.Move(booksPath, replaced);
        }
        // Sidecars belong to the file they sat next to, so the old ones go -- the backup carries none.
        foreach (string sidecar in BooksFile.SidecarPaths(booksPath))
            if (!string.Equals(sidecar, booksPath, StringComparison.OrdinalIgnoreCase) && File.Exists(sidecar))
                File.Delete(sidecar);
        // With the old file moved away, the copy goes to a free path and needs no overwrite.
        File.Copy(backupPath, booksPath);
        return replaced ?? booksPath;
    }
}
