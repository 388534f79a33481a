using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GardeLia.Kernel;

namespace GardeLia.Shell;

/// Setup, company type, backup and start-up areas, checked against the models: the
/// Setup refusals say what is wrong and name the box that holds the fault; the company types continue
/// past Management firm; backups are named for the computer's clock; and the start-up question opens
/// GardeLia at the books it had open. Nothing here is the screen.
internal static partial class Gate
{
    private static void SetupBackupsStartupModels(string dir)
    {
        // ---- 1. First run: what is refused, and which field a refusal names
        // The Company Code keeps letters and digits only, at most six: "GARDELIA-UAT" becomes "BOOKSR".
        Check("1.2: the Company Code box keeps letters and digits only, at most six: GARDELIA-UAT becomes BOOKSR",
              FirstRunVm.CompanyCodeTyped("GARDELIA-UAT") == "BOOKSR"
              && FirstRunVm.IsPlausibleCompanyCode(FirstRunVm.CompanyCodeTyped("GARDELIA-UAT")),
              FirstRunVm.CompanyCodeTyped("GARDELIA-UAT"));
        // Case is kept here ("pcp" stays lower case); upper case is applied only when the code is
        // stored, as the refusal text below says.
        Check("1.2: ...and drops a space, a hyphen or a letter outside ASCII rather than keeping it",
              FirstRunVm.CompanyCodeTyped("p c-pé") == "pcp", FirstRunVm.CompanyCodeTyped("p c-pé"));

        var noCode = new FirstRunVm { Step = WizardStep.Entity, EntityId = "AB", NameEn = "Pearl Crescent Properties LLC" };
        Check("1.2: a two-letter code is refused with the rule, and the refusal names the Company Code field",
              !noCode.Next()
              && noCode.ValidationError == "3 to 6 letters or digits. It is stored in upper case and labels every posting."
              && noCode.FieldsInError.SequenceEqual(new[] { "Company Code" }),
              $"{noCode.ValidationError} | {string.Join(", ", noCode.FieldsInError)}");

        var blankCode = new FirstRunVm { Step = WizardStep.Entity, NameEn = "Pearl Crescent Properties LLC" };
        // EntityId is never set here, so the blank case covers the initializer's default as well
        // as an empty string.
        Check("1.2: ...and so does a blank one",
              !blankCode.Next() && blankCode.FieldsInError.SequenceEqual(new[] { "Company Code" }),
              string.Join(", ", blankCode.FieldsInError));

        var noName = new FirstRunVm { Step = WizardStep.Entity, EntityId = "PCP" };
        Check("1.2: a missing name names the name field, not the code",
              !noName.Next() && noName.FieldsInError.SequenceEqual(new[] { noName.NameLabel }),
              string.Join(", ", noName.FieldsInError));

        // ---- The country and the password: each refusal names only the field at fault.
        var noCountry = new FirstRunVm { Step = WizardStep.Entity, EntityId = "PCP", NameEn = "Northgate" };
        // A partial entry that matches no listed country, left as typed rather than picked.
        noCountry.CountryShown = "Unit";
        Check("1.2: a country typed and not chosen names the Country field",
              !noCountry.Next() && noCountry.FieldsInError.SequenceEqual(new[] { "Country" }),
              string.Join(", ", noCountry.FieldsInError));

        // Five characters is refused as weak, while "goodpass1" below passes. A change to the
        // password rule must keep both sides.
        var shortPassword = new FirstRunVm { Step = WizardStep.Security, Password = "short", PasswordConfirm = "short" };
        Check("1.2: the Password step's refusal of a weak password names the Password field",
              !shortPassword.Next() && shortPassword.FieldsInError.SequenceEqual(new[] { "Password" }),
              string.Join(", ", shortPassword.FieldsInError));

        var mismatched = new FirstRunVm { Step = WizardStep.Security, Password = "goodpass1", PasswordConfirm = "goodpass2" };
        // Only the confirm box is named; the first password box stays unmarked.
        Check("1.2: ...and of two that differ names the Confirm field, not the first",
              !mismatched.Next() && mismatched.FieldsInError.SequenceEqual(new[] { "Confirm password" }),
              string.Join(", ", mismatched.FieldsInError));

        var answered = new FirstRunVm { Step = WizardStep.Security, Password = "goodpass1", PasswordConfirm = "goodpass1" };
        Check("1.2: an answered step outlines nothing", answered.Next() && answered.FieldsInError.Count == 0,
              string.Join(", ", answered.FieldsInError));

        // ---- 2. The company type: the three there were, two more, and no default
        var offered = Enum.GetValues<EntityKind>().Select(k => SurfaceData.SplitCamel(k.ToString())).ToList();
        Check("1.3: the company types now include Corporation and Private company, after the three there were",
              offered.SequenceEqual(new[] { "Individual owner", "Family company", "Management firm", "Corporation", "Private company" }),
              string.Join(" | ", offered));
        // Null rather than the first member, so a Next with no choice cannot quietly pick
        // Individual owner.
        Check("1.3: ...and the type still opens unanswered, with no default", new FirstRunVm().Kind is null, "");

        // ---- 3. Backups: named for this computer's clock, with its offset ----
        string slip = Path.Combine(dir, "uat312-backups");
        Directory.CreateDirectory(slip);
        string books = Path.Combine(slip, "gardelia uat.books");
        // The instant is fixed and unambiguous; what the clock reads of it is what this computer's is.
        var instant = new DateTime(2026, 10, 27, 19, 55, 56, DateTimeKind.Utc);
        string name = Backups.NameFor(books, instant);
        // The expected stamp is built from this machine's own zone, so the check holds wherever
        // the gate runs. The offset's form is checked only by the pattern below, not its value.
        string stamp = instant.ToLocalTime().ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);
        Check("1.7: a backup's name carries the time on this computer's clock, with its offset from UTC",
              name.StartsWith($"gardelia uat.backup-{stamp}", StringComparison.Ordinal)
              && Regex.IsMatch(name, @"T\d{6}[+-]\d{4}\.books$"), $"{name} vs {stamp}");
        // The custom zone is a fixed UTC+4 with no daylight rule, so this name is the same on any
        // machine. 19:55:56 plus 4 hours is 23:55:56 on the same date, and the offset is written
        // as +0400.
        Check("1.7: ...and a Dubai clock reads 23:55:56 for 19:55:56 UTC, the four hours his files were off",
              Backups.NameFor(books, instant, TimeZoneInfo.CreateCustomTimeZone("gate-dubai", TimeSpan.FromHours(4), "Dubai", "Dubai"))
              == "gardelia uat.backup-20261027T235556+0400.books", "");

        // Two older UTC-stamped backups, and a new one three hours after the first, named on this computer's clock.
        string[] existing =
        {
            "gardelia uat.backup-20261027T195556.books",   // 19:55:56 UTC
            "gardelia uat.backup-20261027T202413.books",   // 20:24:13 UTC
        };
        // The leftovers carry no offset suffix, so List and SweepRetention must accept both name
        // forms. Rewriting the same names keeps reruns on the same three files.
        foreach (string leftover in existing) File.WriteAllText(Path.Combine(slip, leftover), "a backup written before the change");
        // This is 22:55:56 UTC, later than both leftovers. West of UTC its local stamp text can
        // sort before theirs, so listing it first requires ordering by instant rather than by
        // file-name text.
        string fresh = Path.Combine(slip, Backups.NameFor(books, instant.AddHours(3)));
        File.WriteAllText(fresh, "a backup written after it");

        var listed = Backups.List(books);
        Check("1.7: his two UTC-stamped backups and a new local one are all listed, newest first",
              listed.Count == 3 && listed[0].Path == fresh && Path.GetFileName(listed[2].Path) == existing[0],
              string.Join(" | ", listed.Select(l => Path.GetFileName(l.Path))));

        // Retention keeps two of the three, so the oldest (19:55:56 UTC) is the one that goes.
        var pruned = Backups.SweepRetention(books, 2);
        Check("1.7: ...and retention still prunes the oldest UTC-stamped one",
              pruned.Count == 1 && Path.GetFileName(pruned[0]) == existing[0] && File.Exists(fresh),
              string.Join(" | ", pruned.Select(Path.GetFileName)));

        // ---- 4. Settings: where backups go and what they are called ----
        var vm = new SettingsVm();
        vm.Load(Path.Combine(dir, "uat312-backup-words.json")); // no file: defaults, and every one of these holds by default
        string sentence = vm.BackupBehaviourSentence();
        Check("1.7: Settings says where backups go, beside the books in the same folder, and what they are called",
              sentence.Contains("beside your books file, in the same folder", StringComparison.Ordinal)
              && sentence.Contains(".backup-", StringComparison.Ordinal) && sentence.Contains("this computer's clock", StringComparison.Ordinal),
              sentence);
        vm.SetBackupFolder(Path.Combine(dir, "elsewhere"));
        string named = vm.BackupBehaviourSentence();
        Check("1.7: ...or names the folder that was chosen", named.Contains($"into {Path.Combine(dir, "elsewhere")}", StringComparison.Ordinal), named);

        // ---- 5. Start-up: the question, its default, and the one thing it remembers, and where it lives ----
        string old = Path.Combine(dir, "uat312-old-settings.json");
        // The file lacks the toggle and last-books keys, so they must fall back to off and null
        // rather than fail the load.
        File.WriteAllText(old, "{ \"DateOrder\": \"DayMonthYear\", \"BackupRetention\": 4 }");
        (AppSettings byOld, string skippedOld) = AppSettings.Load(old);
        Check("1.8: a settings file written before the toggle existed loads, with it off and no books remembered",
              skippedOld is null && byOld.DateOrder == DateOrder.DayMonthYear && byOld.BackupRetention == 4
              && !byOld.OpenLastAtStart && byOld.LastBooksPath is null,
              skippedOld ?? "loaded");
        // Each side gets its own instance, so neither read can see state left by the other.
        Check("1.8: ...and a fresh one is off too", !new AppSettings().OpenLastAtStart && new AppSettings().LastBooksPath is null, "");

        string at = Path.Combine(dir, "uat312-settings.json");
        var theirs = new SettingsVm();
        theirs.Load(at);
        string those = Path.Combine(dir, "uat312 books.books");
        theirs.SetOpenLastAtStart(true);
        // Relative or not, the path must come back in full form, since the check compares against
        // GetFullPath.
        theirs.RememberLastBooks(those);
        AppSettings read = AppSettings.Load(at).Item1;
        // "assword" matches both "Password" and "password" anywhere in the saved text.
        Check("1.8: the toggle and the last books' path persist across a reload; no password is written",
              read.OpenLastAtStart && read.LastBooksPath == Path.GetFullPath(those)
              && !File.ReadAllText(at).Contains("assword", StringComparison.Ordinal),
              $"{read.OpenLastAtStart} {read.LastBooksPath}");

        Check("1.8: Settings shows the start-up group, editable",
              theirs.Groups().Any(g => g.Name == "Starting GardeLia" && g.Kind == SettingsGroupKind.StartUp && g.IsEditable),
              string.Join(", ", theirs.Groups().Select(g => g.Name)));

        // The decision the start-up makes, on the settings as saved and with the books there or gone.
        var (path, skipped) = LastBooks.AtStart(read, _ => true);
        Check("1.8: at start, with the toggle on and the books there, GardeLia goes to those books",
              path == Path.GetFullPath(those) && skipped is null, "");
        (string missing, string why) = LastBooks.AtStart(read, _ => false);
        Check("1.8: ...with the books gone, it starts as before and says plainly which file it could not find",
              missing is null && why is not null && why.Contains("uat312 books.books", StringComparison.Ordinal)
              && why.Contains("could not find", StringComparison.Ordinal),
              why ?? "no sentence");
        (path, skipped) = LastBooks.AtStart(read with { OpenLastAtStart = false }, _ => true);
        Check("1.8: ...and with the toggle off, it starts as before and says nothing", path is null && skipped is null, "");

        // The wizard's start-up question opens unanswered.
        var fresh2 = new FirstRunVm();
        // Null means the question was never answered; false would be an answer and would change
        // the setting.
        Check("1.8: the wizard's start-up question opens unanswered, so an unanswered step changes no setting", fresh2.OpenAtStart is null, "");
    }
}
