using System.Text.Json;

namespace GardeLia.Kernel;

/// <summary>
/// Works out whether a books file sits where GardeLia cannot keep it safe: on a network share, or in a
/// folder that a sync client copies to other machines.
/// </summary>
public static class BooksLocations
{
    /// <summary>Every sync folder this user has, already confirmed to exist, as (path, client name).</summary>
    public static IReadOnlyList<(string Path, string Client)> SyncRoots()
        => Discover().Where(r => r.Path.Length > 0 && Directory.Exists(r.Path)).ToList();

    // Candidate sync roots from OneDrive, iCloud Drive, Dropbox and Google Drive, in that order.
    private static IEnumerable<(string Path, string Client)> Discover()
    {
        // ---- OneDrive: the environment variables the client sets.
        foreach (var name in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
        {
            // Each variable may point at its own account folder; one machine can have personal and
            // work roots at the same time.
            var p = Environment.GetEnvironmentVariable(name);
            if (!string.IsNullOrWhiteSpace(p)) yield return (p, "OneDrive");
        }

        // ---- iCloud Drive: a fixed folder in the user profile.
        var icloud = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "iCloudDrive");
        // A missing folder yields nothing, so the name is never returned for a machine without it.
        if (Directory.Exists(icloud)) yield return (icloud, "iCloud Drive");

        // ---- Dropbox: every account folder listed in info.json, under roaming or local app data.
        foreach (var info in new[]
                 {
                     Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dropbox", "info.json"),
                     Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dropbox", "info.json")
                 })
            foreach (var p in DropboxPaths(info)) yield return (p, "Dropbox");

        // ---- Google Drive: a volume with "Google Drive" in its label. Its root is the drive.
        foreach (var d in SafeDrives())
            if (d.DriveType is DriveType.Fixed or DriveType.Removable)
            {
                // Reading a label can fail on a drive that went away after listing; that drive is
                // skipped instead of ending the search.
                string label;
                try { label = d.VolumeLabel; } catch (IOException) { continue; }
                if (label.Contains("Google Drive", StringComparison.OrdinalIgnoreCase))
                    yield return (d.RootDirectory.FullName, "Google Drive");
            }
    }

    /// <summary>Dropbox's info.json: the `path` of every account listed in it.</summary>
    private static IEnumerable<string> DropboxPaths(string infoJson)
    {
        // No file means no Dropbox on that path, and an unreadable or malformed file is also
        // treated as none.
        if (!File.Exists(infoJson)) yield break;
        JsonDocument doc;
        try { doc = JsonDocument.Parse(File.ReadAllText(infoJson)); }
        catch (Exception e) when (e is JsonException or IOException) { yield break; }
        // Paths are yielded while the document is open, so it is disposed only after the caller
        // finishes enumerating.
        using (doc)
            foreach (var account in doc.RootElement.EnumerateObject())
                if (account.Value.TryGetProperty("path", out var p) && p.GetString() is { Length: > 0 } s) yield return s;
    }

    /// <summary>
    /// The drives that are ready, skipping any whose state cannot be read; nothing when the drives
    /// cannot be listed at all.
    /// </summary>
    private static IEnumerable<DriveInfo> SafeDrives()
    {
        DriveInfo[] drives;
        // A failure to list drives gives an empty sequence instead of an exception to the caller.
        try { drives = DriveInfo.GetDrives(); }
        catch (IOException) { yield break; }
        foreach (var d in drives)
        {
            bool ready;
            // IsReady is read once per drive, since a drive not ready throws on most other
            // properties.
            try { ready = d.IsReady; } catch (IOException) { continue; }
            if (ready) yield return d;
        }
    }

    /// <summary>Where a path sits, checked against this user's sync roots.</summary>
    public static BooksLocation Classify(string path) => Classify(path, SyncRoots());

    /// <summary>The same answer for one path and a set of roots the caller has already worked out, so a
    /// caller asking about many paths does not look for the roots every time. Under a sync root it is a
    /// synced folder; on a UNC share or a network volume it is a network drive; otherwise it is this PC.</summary>
    public static BooksLocation Classify(string path, IReadOnlyList<(string Path, string Client)> syncRoots)
    {
        // Full paths make relative input and .. segments compare the same way as the roots do.
        var full = Path.GetFullPath(path);
        foreach (var (root, client) in syncRoots)
            if (IsUnder(full, root)) return new BooksLocation(LocationKind.SyncedFolder, client);

        // A UNC path is a share.
        if (path.StartsWith(@"\\", StringComparison.Ordinal) || full.StartsWith(@"\\", StringComparison.Ordinal))
            return new BooksLocation(LocationKind.NetworkDrive, null);

        // A mapped or mounted drive: its type and format say whether it is a network volume.
        if (VolumeOf(full) is var v && v.HasValue && IsNetworkVolume(v.Value.Type, v.Value.Format))
            return new BooksLocation(LocationKind.NetworkDrive, null);

        // Reached when no sync root, UNC prefix or network volume matches, including when no
        // volume is found.
        return new BooksLocation(LocationKind.ThisPc, null);
    }

    /// <summary>The drive type and filesystem format of the volume a path is on, or null when none is
    /// found.</summary>
    private static (DriveType Type, string Format)? VolumeOf(string fullPath)
    {
        // On Windows the path root names the drive directly, as in C:\ or a mapped letter.
        if (OperatingSystem.IsWindows())
        {
            try
            {
                var root = Path.GetPathRoot(fullPath);
                return string.IsNullOrEmpty(root) ? null : Describe(new DriveInfo(root));
            }
            catch (Exception e) when (e is ArgumentException or IOException) { return null; }
        }

        // Elsewhere the volume is the deepest mount point the path falls on.
        (DriveType Type, string Format)? best = null;
        // Starting below zero lets a root of any length, even /, become the first match.
        var bestLen = -1;
        foreach (var d in SafeDrives())
        {
            string mount;
            try { mount = d.RootDirectory.FullName; }
            catch (IOException) { continue; }
            if (mount.Length == 0 || !IsUnderOrAt(fullPath, mount)) continue;
            // The longest matching mount wins, so /mnt/share beats / for /mnt/share/books.db.
            if (mount.Length > bestLen) { bestLen = mount.Length; best = Describe(d); }
        }
        return best;
    }

    /// <summary>A drive's type and format. DriveFormat can throw on a drive whose volume information the
    /// OS cannot read; the format is then empty.</summary>
    private static (DriveType Type, string Format) Describe(DriveInfo d)
    {
        // An empty format makes IsNetworkVolume fall back to the drive type alone.
        string format;
        try { format = d.DriveFormat; }
        catch (IOException) { format = string.Empty; }
        catch (UnauthorizedAccessException) { format = string.Empty; }
        return (d.DriveType, format);
    }

    /// <summary>
    /// Filesystem formats that mean a network volume.
    /// </summary>
    private static readonly string[] NetworkFormats =
    {
        "smbfs", "smb", "smb2", "smb3", "cifs",             // SMB/CIFS
        "nfs", "nfs3", "nfs4",                             // NFS
        "afpfs", "afp",                                    // AFP
        "webdav", "davfs", "davfs2",                        // WebDAV
        "sshfs", "fuse.sshfs",                              // SSHFS
        "ftpfs", "curlftpfs",                               // FTP
        "9p", "afs"                                         // plan-9 and Andrew
    };

    /// <summary>Whether a volume is a network one: by its drive type, or else by its filesystem format.</summary>
    public static bool IsNetworkVolume(DriveType type, string format)
    {
        // The drive type alone is enough when the OS reports it as network.
        if (type == DriveType.Network) return true;
        // A blank format matches no entry and would only cost a loop.
        if (string.IsNullOrWhiteSpace(format)) return false;
        foreach (var d in NetworkFormats)
            if (format.Equals(d, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Whether a full path lies inside a root.</summary>
    private static bool IsUnder(string path, string root)
    {
        // The trailing separator is added after trimming so C:\Sync does not match C:\SyncOld.
        var r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        return path.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Whether a full path is a mount point or lies inside it.</summary>
    private static bool IsUnderOrAt(string path, string mount)
    {
        // Trimming / leaves an empty string, which is put back as the root itself.
        var m = Path.GetFullPath(mount).TrimEnd(Path.DirectorySeparatorChar);
        if (m.Length == 0) m = Path.DirectorySeparatorChar.ToString();
        if (path.Equals(m, StringComparison.OrdinalIgnoreCase)) return true;
        var prefix = m.EndsWith(Path.DirectorySeparatorChar) ? m : m + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
}
