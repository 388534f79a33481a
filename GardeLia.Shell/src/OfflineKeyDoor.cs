using System.IO;
using HardboundDoor;

namespace GardeLia.Shell;

/// <summary>
/// The shell's wrapper of the offline licence library (hardbound_door): the door for product
/// "gardelia" in a folder. State 1 is unlocked; an unlock answers 0 when the key opens the door,
/// -12 when the key is wrong, and any other code when the key could not be kept.
/// </summary>
public sealed class OfflineKeyDoor : IKeyDoor, IDisposable
{
    private const string Product = "gardelia";
    private const int UnlockedState = 1;
    private readonly Door _door;

    private OfflineKeyDoor(Door door) => _door = door;

    /// <summary>The door in <paramref name="dir"/>, or null when it cannot be opened there.</summary>
    public static OfflineKeyDoor? TryOpen(string dir)
    {
        try {
            return new OfflineKeyDoor(Door.Open(dir, Product));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DllNotFoundException or BadImageFormatException) {
            return null;
        }
    }

    /// <summary>The door in this user's local application data.</summary>
    public static OfflineKeyDoor? TryOpenForThisUser() => TryOpen(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GardeLia", "door"));

    public int StateCode() => _door.State();

    public int UnlockCode(string key) => _door.Unlock(key);

    public bool IsUnlocked() => StateCode() == UnlockedState;

    public KeyDoorAnswer Unlock(string key) => UnlockCode(key) switch {
        0 => KeyDoorAnswer.Unlocked,
        -12 => KeyDoorAnswer.BadKey,
        _ => KeyDoorAnswer.Storage,
    };

    public void Dispose() => _door.Dispose();
}
