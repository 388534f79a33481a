using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace GardeLia.Shell;

/// <summary>
/// Remembers an entity's books password on this computer, encrypted with Windows DPAPI for
/// the current Windows account. The file never holds the password in plain text, and nothing
/// leaves the machine.
/// </summary>
/// <remarks>
/// Anyone who can sign in as the user can read the entry. Forget drops one file from the
/// list; "Forget all" empties it.
/// </remarks>
public static class PasswordVault
{
    /// <summary>
    /// The store sits beside other private app settings; one file lists every remembered books
    /// path.
    /// </summary>
    static string StorePath => Path.Combine(AppSettings.AppPrivateDirectory, "remembered.json");

    sealed record Entry(string Path, string Protected);

    static List<Entry> Load()
    {
        try
        {
            if (!File.Exists(StorePath))
                return new List<Entry>();
            // A missing, unreadable or corrupt store reads as empty, so a damaged file forgets
            // every password rather than stopping the app.
            return JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(StorePath)) ?? new List<Entry>();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return new List<Entry>();
        }
    }

    static void Save(List<Entry> entries)
    {
        Directory.CreateDirectory(AppSettingsDirectory());
        // The whole list is rewritten on each change, so two writers at once keep only the last
        // one's entries.
        File.WriteAllText(StorePath, JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
    }

    static string AppSettingsDirectory() => AppSettings.AppPrivateDirectory;

    /// <summary>
    /// Paths are compared as upper-case full paths, so "books.db" and "C:\X\BOOKS.DB" from that
    /// folder share one entry.
    /// </summary>
    static string Key(string booksPath) => System.IO.Path.GetFullPath(booksPath).ToUpperInvariant();

    /// <summary>
    /// The same entropy must be passed to Protect and Unprotect; changing this text makes every
    /// stored entry unreadable.
    /// </summary>
    static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("GardeLia.PasswordVault.v1");

    /// <summary>Remembers this entity's password on this machine, encrypted with DPAPI.</summary>
    public static void Remember(string booksPath, string password)
    {
        var sealedBytes = ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(password), Entropy, DataProtectionScope.CurrentUser);
        // Any earlier entry for this file is dropped first, so a path never appears twice.
        var entries = Load().Where(e => e.Path != Key(booksPath)).ToList();
        entries.Add(new Entry(Key(booksPath), Convert.ToBase64String(sealedBytes)));
        Save(entries);
    }

    /// <summary>The remembered password for this entity, read back by this same Windows account.</summary>
    public static string? Recall(string booksPath)
    {
        var entry = Load().FirstOrDefault(e => e.Path == Key(booksPath));
        if (entry is null)
            return null;
        try
        {
            // A stored value that is not valid Base64 throws FormatException and is treated like a
            // failed decryption.
            var plain = ProtectedData.Unprotect(Convert.FromBase64String(entry.Protected), Entropy, DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // Decryption fails if the file was copied from another account or machine: treat as not remembered.
            return null;
        }
    }

    /// <summary>Whether this entity has a remembered password on this machine.</summary>
    public static bool IsRemembered(string booksPath) => Load().Any(e => e.Path == Key(booksPath));

    /// <summary>Forgets this entity's remembered password.</summary>
    public static void Forget(string booksPath) => Save(Load().Where(e => e.Path != Key(booksPath)).ToList());

    /// <summary>Forgets every remembered password on this machine.</summary>
    public static void ForgetAll() => Save(new List<Entry>());

    /// <summary>Every entity path this machine remembers a password for, for the "Forget all" list.</summary>
    public static IReadOnlyList<string> RememberedFiles() => Load().Select(e => e.Path).ToList();
}
