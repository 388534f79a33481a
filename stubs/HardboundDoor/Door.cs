// Stand-in for hardbound_door, the outside offline licence library, which can't be had here.
// It always refuses: a door is locked (state 0), every key is refused (-12), and nothing is
// written, no key and no first-run stamp. It makes no key and lifts nothing.
namespace HardboundDoor;

/// <summary>A product's licence door in a folder.</summary>
public sealed class Door : IDisposable
{
    public const int Locked = 0;
    public const int KeyRefused = -12;

    private Door() { }

    /// <summary>Opens the door kept in <paramref name="dir"/>, making the folder if it is missing.</summary>
    public static Door Open(string dir, string product)
    {
        Directory.CreateDirectory(dir);
        return new Door();
    }

    public int State() => Locked;

    public int Unlock(string key) => KeyRefused;

    public void Dispose() { }
}
