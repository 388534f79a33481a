namespace GardeLia.Kernel;

/// <summary>Thrown when a books file is opened from a network or shared location.</summary>
public sealed class BooksOnNetworkException(string path) : Exception(
    "GardeLia cannot open a books file in a network or shared location. Copy it to a disk in this "
    + "machine and open it there. A books file keeps a write-ahead log so a power cut cannot lose your work, "
    + "and that log needs something a share cannot give it. A share is a good place for a backup of your books, "
    + "and not a place to work in them.")
{
    /// <summary>
    /// The path is kept so callers can show or act on which file was refused.
    /// </summary>
    public string Path { get; } = path;
}
