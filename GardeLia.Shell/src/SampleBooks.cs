using System.IO;
using GardeLia.Kernel;

namespace GardeLia.Shell;

/// <summary>Seeds a complete set of demo books.</summary>
public static class SampleBooks
{
    /// <summary>
    /// Every seeded sample file is encrypted with this fixed passphrase.
    /// </summary>
    public const string Passphrase = "sample";
    public const string OpensOnLease = "L-MARINA-07";

    /// <summary>Where "Try it now" writes when it has no folder of its own, in place of the default.</summary>
    public static string? FolderOverride { get; set; }

    /// <summary>Where the books live when nothing else is asked for: the override when set, otherwise
    /// Documents, since a books file is the operator's own office records to back up.</summary>
    public static string DefaultFolder => FolderOverride ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify),
        "GardeLia");

    /// <summary>The folder a gate run seeds by default: <c>GARDELIA_GATE_BOOKS_DIR</c> when set, else a
    /// throwaway folder under the run.</summary>
    public static string GateFolder(string runDir)
    {
        var fromEnv = Environment.GetEnvironmentVariable("GARDELIA_GATE_BOOKS_DIR");
        // An empty variable counts as unset.
        return string.IsNullOrEmpty(fromEnv) ? Path.Combine(runDir, "default-books") : fromEnv;
    }

    /// <summary>Creates <c>Sample books.books</c> in <paramref name="folder"/>, or in the default folder
    /// when none is given. Sidecar files left from an earlier copy are deleted first. The file is seeded
    /// with the demo books and review queue, and its path is returned.</summary>
    public static string Create(string? folder = null)
    {
        folder ??= DefaultFolder;
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "Sample books.books");
        // Sidecars left from an earlier copy are removed before the file is created, so the new
        // books do not pick up stale journal or lock state.
        foreach (var sidecar in BooksFile.SidecarPaths(path))
            if (File.Exists(sidecar)) File.Delete(sidecar);

        // The books are disposed when Create returns, so the file is closed by the time its path
        // reaches the caller.
        using var books = BooksFile.Create(path, Passphrase);
        DemoBooks.SeedDemoBooks(books);
        DemoBooks.SeedReviewQueue(new ReviewQueue(books));
        return path;
    }
}
