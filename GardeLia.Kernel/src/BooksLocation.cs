namespace GardeLia.Kernel;

/// <summary>
/// Kinds are listed in the order Classify tests them is not implied: Classify checks sync roots
/// before shares, so a synced folder on a share reads as SyncedFolder.
/// </summary>
public enum LocationKind
{
    /// <summary>Local storage, including an external drive plugged into this machine.</summary>
    ThisPc,

    /// <summary>Mounted from another machine over a share: SMB, NFS, AFP, WebDAV, SSHFS and the like.</summary>
    NetworkDrive,

    /// <summary>Inside a folder that a sync client copies to other machines.</summary>
    SyncedFolder
}

/// <summary>What <see cref="BooksLocations"/> found about where a books file sits.</summary>
public sealed record BooksLocation(LocationKind Kind, string? SyncClient)
{
    /// <summary>The sentence to show about the location. Null where nothing needs saying, which is an
    /// ordinary folder on this PC.</summary>
    public string? Advice => Kind switch
    {
        // Plain wording, with the reason attached.
        LocationKind.NetworkDrive =>
            "GardeLia cannot use a books file in a network or shared location. Choose a folder on a disk in this machine. A books file keeps a write-ahead log so that a power cut cannot lose your work, and that log needs something a share cannot give it; on a Mac the file will not open over a share at all. A share is a good place for a BACKUP of your books, and not a place to work in them.",
        LocationKind.SyncedFolder =>
            $"This folder is synced by {SyncClient}. GardeLia can keep two people out of one books file "
            + "on one PC, but not across two machines through a sync folder: each machine has its own copy "
            + "and the lock only arrives when the folder catches up. If two people write before it does, "
            + $"{SyncClient} keeps one version and files the other away as a conflicted copy. "
            + "One person at a time, and let the folder finish syncing before the next opens it.",
        _ => null
    };
}
