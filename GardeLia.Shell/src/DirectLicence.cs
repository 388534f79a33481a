using System.Linq;

namespace GardeLia.Shell;

/// <summary>
/// The direct shell's licence door: <see cref="Read"/> asks the key door
/// (<see cref="IKeyDoor"/>); <see cref="Unlock"/> tries a typed key and says what the answer
/// means; <see cref="Words"/> is the whole visible wording, one voice. The door sends no store
/// question and makes no connection.
/// </summary>
public sealed class DirectLicence
{
    public const string ProductSite = "https://ledger-licence.example/";
    public const string DownloadPage = "https://ledger-licence.example/download/";

    public DirectLicence(IKeyDoor? door) => Door = door;

    public IKeyDoor? Door { get; }

    public DirectStanding Read()
    {
        if (Door is null) {
            return DirectStanding.NoDoor;
        }

        try {
            return Door.IsUnlocked() ? DirectStanding.Licensed : DirectStanding.FreeTier;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) {
            return DirectStanding.NoDoor;
        }
    }

    /// <summary>The Real Estate limits lift only on a licensed copy.</summary>
    public static bool CapsLifted(DirectStanding standing) => standing == DirectStanding.Licensed;

    /// <summary>
    /// Try a typed licence key. Returns the new standing, the one sentence drawn on screen, and
    /// whether unlocking succeeded. Nothing throws at the visitor: a missing or broken licence
    /// check is the no-door message; any other refusal is the key-did-not-open sentence.
    /// </summary>
    public (DirectStanding Standing, string Message, bool Unlocked) Unlock(string pasted)
    {
        // All whitespace and both quote kinds are removed wherever they appear, so "hbk1. abc"
        // becomes hbk1.abc. A null paste becomes empty.
        var key = new string((pasted ?? "").Where(c => !char.IsWhiteSpace(c) && c != '"' && c != '\'').ToArray());
        // An empty key never reaches the door, and the standing is re-read rather than assumed.
        if (key.Length == 0) {
            return (Read(), Words.KeyEmpty, false);
        }

        // This check comes after the empty test, so an empty paste gets the paste-first sentence
        // even with no door.
        if (Door is null) {
            return (DirectStanding.NoDoor, Words.NoDoorBody, false);
        }

        KeyDoorAnswer answer;
        try {
            answer = Door.Unlock(key);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) {
            return (DirectStanding.NoDoor, Words.NoDoorBody, false);
        }

        // Success needs both the door's Unlocked answer and a re-read that says Licensed.
        // Otherwise the copy gets the wrong-key sentence.
        var now = Read();
        // A Storage answer means the key was accepted but not saved, whatever the standing. Every
        // other answer, including unknown ones, falls to KeyBad.
        return (answer, now) switch {
            (KeyDoorAnswer.Unlocked, DirectStanding.Licensed) => (now, Words.KeyUnlocked, true),
            (KeyDoorAnswer.Storage, _) => (now, Words.KeyStorage, false),
            _ => (now, Words.KeyBad, false),
        };
    }

    /// <summary>Every sentence this shell shows a visitor about its licence.</summary>
    public static class Words
    {
        public const string NoDoorBody = "This copy's licence check is missing, so a key cannot be taken here. Download GardeLia again from ledger-licence.example and install it over this copy: your books and settings are kept.";
        public const string KeyLabel = "Licence key";
        public const string KeyHint = "Paste the key from your licence page at ledger-licence.example, then choose Unlock.";
        public const string Unlock = "Unlock";
        public const string KeyEmpty = "Paste your licence key into the box first, then choose Unlock.";
        public const string KeyUnlocked = "Unlocked. Every feature is yours on this computer, with no limit on entities or leases.";
        public const string KeyBad = "That key does not open GardeLia on this computer. Copy the whole key from your licence page and paste it again.";
        public const string KeyStorage = "The key is right, and GardeLia could not save it in your user folder. Check that the disk has free space, then choose Unlock again.";
        public const string Buy = "Buy a licence at ledger-licence.example";
        public const string BuyHint = "Opens ledger-licence.example in your browser. GardeLia itself makes no connection.";
        public const string Latest = "Get the latest version";
        public const string LatestHint = "Opens ledger-licence.example's download page in your browser. GardeLia checks for nothing itself.";
        public const string NetworkLine = "Nothing. This copy checks its licence key on this computer and makes no connection of its own.";

        public static string Opened(string what) => "Opened " + what + " in your browser.";

        public static string NotOpened(string address) => "Your browser did not open. Type " + address + " into it.";
    }
}
