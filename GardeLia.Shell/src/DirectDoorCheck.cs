/*
 * Runs a console self-test of the offline key door in one folder, printing PASS or FAIL for each
 * check and returning 1 if any failed, else 0. The first argument that is not a flag names the
 * folder; without one, a random temporary folder is used and deleted at the end. The checks run in
 * a fixed order: the library sits beside the executable, the door opens, a fresh folder is locked
 * on the free tier, and two wrong keys are refused with no stamp written. With a key file, the key
 * unlocks, and a second door opened after the first is disposed still reads unlocked.
 */
using System.IO;
using System.Linq;

namespace GardeLia.Shell;

/// <summary>
/// A console check of the direct shell's offline key door: it opens the door in a folder, checks
/// that a fresh copy is locked, that a wrong key is refused and changes nothing, and that no
/// first-run stamp is written; with <c>--key-file</c> it also unlocks and reopens.
/// </summary>
internal static class DirectDoorCheck
{
    internal static int Run(string[] args)
    {
        string? keyFile = null;
        string? given = null;
        for (var i = 0; i < args.Length; i++) {
            // A trailing "--key-file" with no value falls through to the else branch and can
            // become the folder.
            if (args[i] == "--key-file" && i + 1 < args.Length) {
                keyFile = args[++i];
            }
            else if (given is null) {
                given = args[i];
            }
        }

        // Only a generated folder is deleted by Finish; a folder the caller named is left in
        // place.
        var temp = given is null;
        var dir = given ?? Path.Combine(Path.GetTempPath(), "gardelia-door-check-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        var fails = 0;
        void Check(bool ok, string what)
        {
            Console.WriteLine("  " + (ok ? "PASS" : "FAIL") + "  " + what);
            if (!ok) {
                fails++;
            }
        }

        // Spaces are stripped first, so both "first_run": null and "first_run":null count as no
        // stamp. An empty folder passes, since All is true on no files.
        bool NoStamp() => Directory.EnumerateFiles(dir).All(file => {
            var text = File.ReadAllText(file).Replace(" ", "");
            return !text.Contains("\"first_run\":") || text.Contains("\"first_run\":null");
        });

        Console.WriteLine("Direct door check (hardbound-door offline key, product gardelia), folder " + dir);
        Check(File.Exists(Path.Combine(AppContext.BaseDirectory, "hardbound_door.dll")), "hardbound_door.dll sits beside the executable");

        using (var door = OfflineKeyDoor.TryOpen(dir)) {
            Check(door is not null, "the door opens");
            if (door is null) {
                // A failed open skips every later check but still cleans up and reports.
                return Finish(fails, temp, dir);
            }

            // Freshness is judged after TryOpen, so the locked-state checks run only when the
            // folder holds no files at that point.
            var fresh = Directory.GetFiles(dir).Length == 0;
            var state = door.StateCode();
            var standing = new DirectLicence(door).Read();
            Console.WriteLine($"        state {state}, standing {standing}");
            if (fresh) {
                Check(state == 0, "a fresh copy is locked (state 0)");
                Check(standing == DirectStanding.FreeTier && !DirectLicence.CapsLifted(standing), "a fresh copy is on the store builds' free tier: the limits hold");
            }

            var refused = door.UnlockCode("hbk1.not-a-key.at-all");
            Check(refused == -12, $"a wrong key is refused (-12, got {refused})");
            Check(door.StateCode() == state, "a wrong key changes nothing");

            // This goes through DirectLicence, which strips whitespace and quotes before asking
            // the door, and the check expects the KeyBad sentence.
            var (_, said, opened) = new DirectLicence(door).Unlock("wrong-key");
            Check(!opened && said == DirectLicence.Words.KeyBad, "the screen says the wrong-key sentence");
            Check(NoStamp(), "no first-run stamp is written: the trial module is never called");

            if (keyFile is not null) {
                var key = File.ReadAllText(keyFile).Trim();
                var (after, message, unlocked) = new DirectLicence(door).Unlock(key);
                Console.WriteLine($"        unlock: {after}: {message}");
                Check(unlocked && after == DirectStanding.Licensed && DirectLicence.CapsLifted(after), "the key unlocks and lifts the limits");
            }
        }

        // This runs after the using block has disposed the first door, so it tests that the unlock
        // persisted on disk.
        if (keyFile is not null) {
            using var reopened = OfflineKeyDoor.TryOpen(dir);
            Check(reopened is not null && reopened.IsUnlocked(), "the unlock survives a reopen");
            Check(NoStamp(), "still no first-run stamp after the unlock");
        }

        return Finish(fails, temp, dir);
    }

    private static int Finish(int fails, bool temp, string dir)
    {
        if (temp) {
            // Delete errors are swallowed so cleanup can never change the result.
            try {
                Directory.Delete(dir, true);
            }
            catch (IOException) {
            }
            catch (UnauthorizedAccessException) {
            }
        }

        Console.WriteLine(fails == 0 ? "door check: PASS" : $"door check: {fails} FAIL");
        return fails != 0 ? 1 : 0;
    }
}
