namespace GardeLia.Kernel;

/// <summary>
/// Thrown when the books are held open by somebody else. Distinct from being handed a file that is not books, so the UI can say whose
/// they are rather than call the file corrupt.
/// </summary>
public sealed class BooksInUseException(string path, LockHolder? heldBy) : Exception(
    heldBy == null
        ? "These books are already open somewhere else."
        : $"These books are already open by {heldBy.Describe()}.")
{
    /// <summary>The books file that was asked for.</summary>
    public string Path { get; } = path;

    /// <summary>Null when the holder could not be read.</summary>
    public LockHolder? HeldBy { get; } = heldBy;
}
