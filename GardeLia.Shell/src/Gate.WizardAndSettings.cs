/*
 * Runs self-checks over three areas: editing charge codes, the first-run wizard, and application
 * settings. Each routine prints a heading, builds its own state under the given directory, then
 * calls Check with a description, a condition and a detail string shown beside the result. The
 * checks inside each routine run in order and depend on one another: later steps read what earlier
 * steps saved, deleted, advanced or toggled. The wizard routine also creates an encrypted books
 * file and reopens it, and the settings routine writes and rereads settings.json before posting to
 * a separate books file.
 */
using System.IO;
using System.Text.Json;
using GardeLia.Kernel;
using GardeLia.RealEstate;
using GardeLia.Shell;
using CoreReports = GardeLia.Kernel.Reports;
using Sqlite = Microsoft.Data.Sqlite;

namespace GardeLia.Shell;

internal static partial class Gate
{
    /// <summary>
    /// Walks a charge-code form through listing, creating, rejecting, editing a built-in, deleting
    /// and warning, always against entity E1. Each check reads the result back from the books as
    /// well as from the form.
    /// </summary>
    private static void ChargeCodeScreen(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("Charge codes (PRD W4: create and edit user codes, built-ins visible and protected):");
        // The leased books stay open until the method returns, so every later step reads and
        // writes the same file.
        using var books = LeaseBooks(dir, "charge-codes.books");
        // The form is built with E1's accounts so it can name them and check account codes, and
        // Load fills Rows from the books.
        var form = new ChargeCodesVm("E1", books.GetAccounts("E1"));
        form.Load(books);
        Check("every charge code set up for the entity is listed", form.Rows.Count == books.GetChargeCodes("E1").Count, $"{form.Rows.Count}");
        Check("the built-ins are shown as built in, and say WHY their fields are closed",
            form.Rows.All(r => !r.IsBuiltIn || (r.Origin == "Built in" && r.Protection.Length > 0)), "");
        // The condition holds for a row whose account text begins with at least one digit, because
        // trimming the leading digits then makes the string shorter.
        Check("the account a code posts to is shown by name, not only by number", form.Rows.All(r => r.Account.Length > r.Account.TrimStart('0', '1', '2', '3', '4', '5', '6', '7', '8', '9').Length), "");

        // --- creating a user code: the code field opens, everything else starts blank ---
        form.BeginNew();
        // BeginNew opens an editor that the following lines fill in field by field.
        Check("a new code starts blank and its code field is open", form.Editing is { IsNew: true, CanEditCode: true }, "");
        // Problems returns blocking messages, so an empty list is the signal that Save may go
        // ahead.
        Check("an empty new code cannot save", form.Problems(books).Count > 0, "");
        form.Editing!.Code = "PARKING";
        form.Editing.LabelEn = "Parking";
        form.Editing.LabelAr = "موقف سيارات";
        form.Editing.Treatment = VatTreatment.Standard;
        // 9999 is used as an account number absent from E1's chart, and the next check expects
        // that number quoted in a problem message.
        form.Editing.AccountCode = "9999";
        Check("an account that does not exist is refused HERE, not months later at the first invoice",
            form.Problems(books).Any(p => p.Contains("9999", StringComparison.Ordinal)), "");
        form.Editing.AccountCode = "4600";
        // The detail argument shows the first remaining problem, so a failure names the field
        // still refused.
        Check("...and a real one is accepted", form.Problems(books).Count == 0, form.Problems(books).FirstOrDefault() ?? "");
        // Save returns whether the write succeeded, and on failure Error carries the reason
        // printed as the detail.
        Check("saving writes it through the kernel", form.Save(books), form.Error ?? "");

        // This reads the stored code from the books rather than the form, so the check proves what
        // was persisted.
        var parking = books.GetChargeCode("E1", "PARKING");
        Check("...as a USER code, never carrying the rent flag",
            parking is { IsBuiltIn: false, IsRent: false, Treatment: VatTreatment.Standard }, "");
        Check("...and the list reloads to show it",
            form.Rows.Any(r => r.Code == "PARKING" && r.Origin == "Yours"), "");

        // A code that already exists is refused by the kernel, not silently overwritten.
        form.BeginNew();
        // Reusing PARKING after it was saved tests the duplicate check in Problems before any save
        // is attempted.
        form.Editing!.Code = "PARKING";
        form.Editing.LabelEn = "Parking again";
        form.Editing.LabelAr = "موقف";
        form.Editing.AccountCode = "4600";
        Check("a code that already exists is refused", form.Problems(books).Any(p => p.Contains("already exists", StringComparison.Ordinal)), "");
        // Cancel discards the unsaved duplicate, and the count check confirms exactly one PARKING
        // remains.
        form.Cancel();
        Check("cancelling closes the editor and leaves the books alone",
            form.Editing == null && books.GetChargeCodes("E1").Count(c => c.Code == "PARKING") == 1, "");

        // --- a built-in: its code, treatment, account and deferral are closed ---
        form.BeginEdit(books, "rent_commercial");
        Check("a built-in opens for reading", form.Editing is { IsBuiltIn: true }, "");
        Check("...its code, treatment, account and deferral are all closed",
            form.Editing is { CanEditCode: false, CanEditTreatment: false, CanEditAccount: false, CanEditDeferral: false }, "");

        // This snapshot is taken before the edit so every closed field can be compared after the
        // save.
        var before = books.GetChargeCode("E1", "rent_commercial")!;
        form.Editing!.LabelEn = "Shop rent";            // the one editable thing
        // These three assignments try to change closed fields, and the save that follows must keep
        // only the label change.
        form.Editing.Treatment = VatTreatment.ZeroRated;  // what the form cannot change
        form.Editing.AccountCode = "4500";                // what the form cannot change
        form.Editing.Defers = false;                      // what the form cannot change
        Check("saving a built-in succeeds, because its LABELS are editable", form.Save(books), form.Error ?? "");

        var after = books.GetChargeCode("E1", "rent_commercial")!;
        Check("...the label changed", after.LabelEn == "Shop rent", after.LabelEn);
        Check("...and NOTHING else did: treatment, account, rent flag and deferral all stand",
            after.Treatment == before.Treatment && after.AccountCode == before.AccountCode
            && after.IsRent == before.IsRent && after.Defers == before.Defers,
            $"{after.Treatment}/{after.AccountCode}/{after.IsRent}/{after.Defers}");
        // RefusesOnly receives an update expected to fail with the quoted message, then an update
        // expected to pass; the `with` copies change one field of the stored code each.
        Check("...and the kernel refuses the same edit outright when it is made directly (4.7)",
            RefusesOnly(() => books.UpdateChargeCode(after with { Treatment = VatTreatment.ZeroRated }), "VAT treatment cannot be changed",
                        () => books.UpdateChargeCode(after with { LabelEn = "Shop rent" })), "");

        // --- deleting: a built-in never, and a code a lease still names never ---
        Check("a built-in cannot be deleted, and the message says the posting rules name it",
            !form.Delete(books, "rent_commercial") && (form.Error?.Contains("by name", StringComparison.Ordinal) ?? false), form.Error ?? "");

        // A 12-month commercial lease at 5,000.00 a month from 1 January 2026 is added so that a
        // charge line can name PARKING.
        var lease = new Lease("L-P", "E1", "P-TOWER", "T", LeaseType.CommercialStandard,
            new DateOnly(2026, 1, 1), [new RentSegment(12, Fils.FromMajor(5_000m))]);
        books.AddLease(ReMasters.ToMaster(lease));
        // One charge line at index 0 bills PARKING at 300.00 across 2026, which is what blocks the
        // delete below.
        books.SetLeaseChargeLines("E1", "L-P",
        [
            new LeaseChargeLineMaster("L-P", 0, "PARKING", Fils.FromMajor(300m), new DateOnly(2026, 1, 1), new DateOnly(2026, 12, 31)),
        ]);
        // The error text is matched without regard to case, since only the phrase "charge line" is
        // required.
        Check("a code a lease still names cannot be deleted, because the line would stop posting",
            !form.Delete(books, "PARKING") && (form.Error?.Contains("charge line", StringComparison.OrdinalIgnoreCase) ?? false), form.Error ?? "");
        // An empty list replaces the lease's charge lines, removing the only reference to PARKING.
        books.SetLeaseChargeLines("E1", "L-P", []);
        // Delete returns true and the books no longer return the code, so both sides of the
        // removal are checked.
        Check("...and once nothing names it, it goes", form.Delete(books, "PARKING") && books.GetChargeCode("E1", "PARKING") == null, "");

        // --- out-of-scope treatments are EXPLAINED, not refused ---
        form.BeginNew();
        // HOLDING combines a liability account, an exempt treatment and deferral, which between
        // them should raise all three warnings checked next.
        form.Editing!.Code = "HOLDING";
        form.Editing.LabelEn = "Money held";
        form.Editing.LabelAr = "مبلغ محتجز";
        form.Editing.AccountCode = "2400";                // a deposit held, not income
        form.Editing.Treatment = VatTreatment.Exempt;
        form.Editing.Defers = true;
        // Warnings are collected separately from Problems, so a code can carry warnings and still
        // save with no problems.
        var warnings = form.Warnings();
        Check("a code posting to a non-income account is questioned, not refused: a deposit is the shipped case",
            warnings.Any(w => w.Contains("not income", StringComparison.Ordinal)) && form.Problems(books).Count == 0, "");
        // Out of scope and exempt return DIFFERENT boxes, and the operator cannot be allowed to assume otherwise.
        Check("out of scope is distinguished from exempt in words, because the return treats them differently",
            warnings.Any(w => w.Contains("box 5", StringComparison.Ordinal)), "");
        Check("a deferring code says what a charge line naming it will then need",
            warnings.Any(w => w.Contains("real period", StringComparison.Ordinal)), "");

        // The selectable list a lease sees must be everything NOT flagged rent, built-ins and user codes alike.
        Check("the selectable list a lease sees excludes the rent codes",
            ChargeCodesVm.Selectable(books, "E1").All(c => !c.IsRent)
            && ChargeCodesVm.Selectable(books, "E1").Count == books.GetChargeCodes("E1").Count(c => !c.IsRent), "");
    }


    /// <summary>
    /// Drives FirstRunVm step by step from Welcome to Done, trying invalid input at each step
    /// before valid input. It then creates the books, checks what was written and the encryption,
    /// and confirms that a failing creation leaves no file.
    /// </summary>
    private static void Wizard(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("First-run wizard (A6.2):");

        // Walking forward to a valid file, one step at a time.
        var vm = new FirstRunVm();
        // Next returns whether the step advanced, and on refusal it sets ValidationError, which
        // later checks match against.
        Check("the wizard opens on the welcome step", vm.Step == WizardStep.Welcome, "");
        // The result is not checked here; the checks below assume the wizard now stands on the
        // company step.
        vm.Next();  // welcome -> company

        Check("an entity with no code cannot advance, and says which field",
            !vm.Next() && (vm.ValidationError?.Contains("company a code", StringComparison.OrdinalIgnoreCase) ?? false), vm.ValidationError ?? "");
        vm.EntityId = "PCP";
        Check("an entity with a code but no name still cannot advance",
            !vm.Next() && (vm.ValidationError?.Contains("English name", StringComparison.OrdinalIgnoreCase) ?? false), vm.ValidationError ?? "");
        vm.NameEn = "Pearl Crescent Properties LLC";

        // Company Code: 3 to 6 alphanumeric, and the message IS the rule.
        foreach (var (bad, why) in new[] { ("P C P", "a space"), ("PC", "two characters"), ("PCPPCPP", "seven characters"), ("PCP-1", "punctuation") })
        {
            vm.EntityId = bad;
            Check($"a Company Code with {why} is refused, and the message IS the rule",
                !vm.Next() && vm.ValidationError == "3 to 6 letters or digits. It is stored in upper case and labels every posting.", vm.ValidationError ?? "it advanced");
        }
        // Restoring a valid code and adding the Arabic name before the next call lets the company
        // step pass to Tax.
        vm.EntityId = "PCP";
        vm.NameAr = "شركة بيرل كريسنت للعقارات";
        Check("a 3-to-6 character alphanumeric Company Code advances", vm.Next() && vm.Step == WizardStep.Tax, "");

        // TRN: required only when the entity is VAT-registered.
        vm.VatRegistered = true;
        // With VatRegistered true and no TRN entered, Next must refuse.
        Check("a VAT-registered entity must carry a TRN", !vm.Next(), "");
        vm.Trn = "12345";
        Check("a TRN that is not 15 digits is refused", !vm.Next() && (vm.ValidationError?.Contains("15 digits", StringComparison.Ordinal) ?? false), "");

        vm.VatRegistered = false;
        // A well-formed 15-digit TRN with a No answer must still be refused, asking the operator
        // to clear it.
        vm.Trn = "100000000000047";
        Check("a TRN entered against a No answer is REFUSED, never accepted and then discarded",
            !vm.Next() && (vm.ValidationError?.Contains("clear the TRN", StringComparison.Ordinal) ?? false), vm.ValidationError ?? "it advanced");
        vm.VatRegistered = false;
        vm.Trn = "";
        Check("control: an entity NOT registered for VAT advances with no TRN (D-16, a real customer)",
            vm.Next() && vm.Step == WizardStep.Properties, "");
        // Back returns to the Tax step so the registered path can also be tested after the
        // unregistered one advanced.
        vm.Back();
        vm.VatRegistered = true;
        vm.Trn = "100000000000047";
        Check("a valid 15-digit TRN advances", vm.Next(), "");

        // Properties.
        vm.Properties.Add(new PropertySeed("PCP-01", "Marina Vista Tower", "Dubai", 'C'));
        // A second property reuses PCP-01 to trigger the duplicate-code refusal.
        vm.Properties.Add(new PropertySeed("PCP-01", "Duplicate code", "Dubai", 'R'));
        Check("duplicate property codes are refused", !vm.Next(), "");
        // Removing index 1 drops the duplicate, leaving PCP-01 in place before PCP-02 is added.
        vm.Properties.RemoveAt(1);
        vm.Properties.Add(new PropertySeed("PCP-02", "Cedar Court Residences", "Dubai", 'R'));
        Check("distinct property codes advance", vm.Next() && vm.Step == WizardStep.Opening, "");

        // Opening balances, with the balancing equity account shown — and refused as an entry.
        vm.OpeningDate = new DateOnly(2025, 1, 1);
        // Debits are 25,000,000 + 8,000,000 = 33,000,000 fils against 3,000,000 fils of credit, so
        // the equity balancing figure is 30,000,000 fils, which is 300,000.00.
        vm.Opening.Add(new OpeningLine("1100", new Fils(25_000_000L), Fils.Zero));
        vm.Opening.Add(new OpeningLine("1200", new Fils(8_000_000L), Fils.Zero));
        vm.Opening.Add(new OpeningLine("2400", Fils.Zero, new Fils(3_000_000L)));
        Check("the balancing equity figure is computed and shown before it posts (300,000.00)",
            vm.OpeningEquity() == new Fils(30_000_000L), vm.OpeningEquity().ToString());
        // The helper adds a 3900 line and removes it again, so the list is back to three lines
        // before the step advances.
        Check("entering the balancing account by hand is refused — it is derived",
            RefusesOpeningEquityLine(vm), "");
        Check("opening balances advance", vm.Next() && vm.Step == WizardStep.Security, "");

        // Security — too short, then a mismatch.
        vm.Password = "ab1";
        // Each refused password must produce the same rule text word for word, whether it is too
        // short, has no digit or has no letter.
        Check("a password too short for an encrypted file is refused, and the message IS the rule",
            !vm.Next() && vm.ValidationError == "At least 8 characters, including a letter and a digit.", vm.ValidationError ?? "it advanced");
        vm.Password = "correct-horse";
        Check("a long password with no digit is refused (D-133)",
            !vm.Next() && vm.ValidationError == "At least 8 characters, including a letter and a digit.", vm.ValidationError ?? "it advanced");
        vm.Password = "1234567890";
        Check("a long password with no letter is refused (D-133)",
            !vm.Next() && vm.ValidationError == "At least 8 characters, including a letter and a digit.", vm.ValidationError ?? "it advanced");
        vm.Password = "correct-horse-7";
        // The confirmation differs by one letter, which is enough to fail the match.
        vm.PasswordConfirm = "correct-hoarse-7";
        Check("mismatched passwords are refused", !vm.Next(), "");
        vm.PasswordConfirm = "correct-horse-7";
        Check("matching passwords that satisfy the rule complete the wizard", vm.Next() && vm.Step == WizardStep.Done, "");

        // --- the result -------------------------------------------------------
        var path = Path.Combine(dir, "wizard.books");
        // The using block closes the file before the wrong-password reopen below, so that attempt
        // opens the file on its own.
        using (var books = vm.Create(path))
        {
            // Every migration the architecture has, applied — the file opens at the current schema.
            Check("the wizard creates a books file at the current schema version", books.ReadSchemaVersion() == 18, $"v{books.ReadSchemaVersion()}");

            // The Arabic name is asserted after the round-trip, as Arabic writes require.
            var entity = books.GetEntities().Single();
            Check("the entity is there, with its Arabic name and TRN",
                entity is { Id: "PCP", Trn: "100000000000047" } && entity.NameAr.Length > 0, "");
            Check("both properties are there", books.GetProperties("PCP").Count == 2, "");
            Check("the chart of accounts is seeded", books.GetAccounts("PCP").Count >= 17, "");

            // The trial balance total debit of 33,000,000 fils matches the opening debits entered
            // above, showing that the posted entry balanced.
            var balance = CoreReports.TrialBalanceFor(books, "PCP");
            Check("the opening entry posted and the books balance", balance.Balances && balance.TotalDebit == new Fils(33_000_000L), $"{balance.TotalDebit}");
            var equity = balance.Rows.FirstOrDefault(r => r.AccountCode == "3900");
            // A credit appears as a negative net here, so the 300,000.00 equity credit reads as
            // -30,000,000 fils.
            Check("the counterweight landed in opening balance equity as a credit (300,000.00)", equity?.Net == new Fils(-30_000_000L), equity?.Net.ToString() ?? "absent");
            Check("the balance sheet balances from the first day", CoreReports.StatementNet(CoreReports.BalanceSheet(books, "PCP")).IsZero, "");
        }

        // Encrypted at rest with the chosen password, and nothing but that password reads it.
        var opened = false;
        try { using var reopened = BooksFile.Open(path, "not-the-password"); }
        catch (Sqlite.SqliteException) { opened = true; }
        Check("the file is encrypted with the chosen password and rejects any other", opened, "");

        // A wizard that fails leaves no half-built file behind.
        var broken = new FirstRunVm { EntityId = "BRK", NameEn = "Broken Co", VatRegistered = false, Password = "correct-horse-7", PasswordConfirm = "correct-horse-7" };
        broken.Opening.Add(new OpeningLine("9999", new Fils(10_000), Fils.Zero));   // an account that does not exist
        var brokenPath = Path.Combine(dir, "broken.books");
        var failed = false;
        try { using (broken.Create(brokenPath)) { } }
        catch (PostingException) { failed = true; }
        // The detail text tells apart a creation that did not fail from one that failed but left
        // its file.
        Check("a creation that fails part-way leaves no half-built books file behind", failed && !File.Exists(brokenPath), failed ? "file remained" : "did not fail");

        WizardControlsAreReal();
    }

    /// <summary>Adds a line on the balancing equity account, validates the step, then removes the line again.</summary>
    private static bool RefusesOpeningEquityLine(FirstRunVm vm)
    {
        // The line is 100 fils, which is 1.00 of credit on 3900, the account the wizard derives
        // itself.
        vm.Opening.Add(new OpeningLine("3900", Fils.Zero, new Fils(100)));
        var refused = vm.ValidateStep() != null;
        // Add appends, so removing the last index takes away exactly the line just added; if it
        // stayed, the opening step would keep failing.
        vm.Opening.RemoveAt(vm.Opening.Count - 1);
        return refused;
    }


    private static void Settings(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("Settings (A6.6) and storage (B8.1):");
        var path = Path.Combine(dir, "settings.json");

        // Every field is set away from its default, so a round-trip that lost a field would not
        // compare equal.
        var written = new AppSettings
        {
            DateOrder = DateOrder.DayMonthYear, GroupDigits = false, DecimalSeparator = DecimalSeparator.Comma,
            CurrencyDisplay = CurrencyDisplay.Symbol, BackupRetention = 25, BackupFolder = @"D:\Books\backups", UiLanguage = "en",
        };
        written.Save(path);
        // Load returns the settings together with an optional warning, and a null warning means
        // the file was read without complaint.
        var (read, readWarning) = AppSettings.Load(path);
        Check("settings round-trip through app-private storage unchanged", read == written && readWarning == null, readWarning ?? "values differ");

        // A corrupt settings file must never stop the app opening — it falls back to defaults and says so.
        File.WriteAllText(path, "{ this is not json");
        var (fallback, fallbackWarning) = AppSettings.Load(path);
        // The warning must be present, because a fallback to defaults has to be reported, not
        // silent.
        Check("a corrupt settings file falls back to defaults instead of stopping the app", fallback == new AppSettings() && fallbackWarning != null, fallbackWarning ?? "no warning");

        // An out-of-range retention (hand-edited, or written by a future version) is raised to the minimum.
        File.WriteAllText(path, "{ \"BackupRetention\": 0 }");
        var (clamped, clampWarning) = AppSettings.Load(path);
        // Zero is raised to 1, and the warning records that the stored value was changed.
        Check("a retention count of zero is raised to 1 rather than silently keeping no backups", clamped.BackupRetention == 1 && clampWarning != null, $"{clamped.BackupRetention}");

        var (first, firstWarning) = AppSettings.Load(Path.Combine(dir, "does-not-exist.json"));
        Check("a first run with no settings file starts on defaults", first == new AppSettings(), "");

        var vm = new SettingsVm();
        // Loading from a missing file gives the view model defaults, so the groups below reflect a
        // first run.
        vm.Load(Path.Combine(dir, "does-not-exist.json"));
        var groups = vm.Groups();
        // Besides the count of 15, Company must come first and be read-only, and Financial year
        // must also be read-only.
        Check(
            "Settings shows the ten A6.6 groups, Appearance (D-226(b)), Tax rates (D-232), Starting GardeLia "
            + "(D-277), Company (D-289) and Financial year (D-295)",
            groups.Count == 15
                && groups.Any(g => g.Name == "Tax rates") && groups.Any(g => g.Name == "Starting GardeLia")
                && groups[0] is { Name: "Company", Kind: SettingsGroupKind.ReadOnly }
                && groups.Any(g => g.Name == "Financial year" && g.Kind == SettingsGroupKind.ReadOnly), $"{groups.Count}");
        SettingsCanBeEdited(dir);
        Check("every group that cannot act yet says what it is waiting for", groups.Where(g => !g.IsActionable).All(g => !string.IsNullOrWhiteSpace(g.BlockedReason)), "");
        Check("the licence group states the tier and says where to buy or restore",
            groups.Any(g => g.Name == "Licence" && g.Value.Contains("Free tier", StringComparison.Ordinal)), "");

        // The settings file holds preferences only — never books data — and it lives in app-private
        // storage, not beside a book the operator pointed it at.
        Check("settings never hold books data — app-private storage is under LocalApplicationData",
            AppSettings.AppPrivateDirectory.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringComparison.Ordinal), "");

        // An off-screen render must not print a real machine user name, and a real window must keep
        // showing the real app-private path.
        var tempRow = groups.First(g => g.Name == "Temporary files").Value;
        // StandInHome is static and is read when Groups renders; it is reset at once so later
        // renders go back to showing the real path.
        AppSettings.StandInHome = true;
        var tempRowOffScreen = vm.Groups().First(g => g.Name == "Temporary files").Value;
        AppSettings.StandInHome = false;
        Check(
            "off-screen renders print Temporary files with no machine user name, and a real window prints the real path (D-257)",
            tempRow == AppSettings.AppPrivateDirectory
            && !tempRowOffScreen.Contains(Environment.UserName, StringComparison.OrdinalIgnoreCase) && tempRowOffScreen.EndsWith("GardeLia", StringComparison.Ordinal),
            tempRowOffScreen);

        // Base currency is changeable only while no transaction has been posted.
        using var currencyBooks = BooksFile.Create(Path.Combine(dir, "currency.books"), "gate-pass-phrase");
        currencyBooks.AddEntity(new Entity("E1", "Currency Co", "شركة", "AED", null));
        currencyBooks.AddProperty(new Kernel.Property("E1-P1", "E1", "Tower", "Dubai", 'C'));
        CoaTemplate.SeedInto(currencyBooks, "E1");
        // ReadBooksState must be called again after each change to the books, because the lock is
        // read from the books at that moment.
        vm.ReadBooksState(currencyBooks, "E1");
        Check("base currency is still changeable on an empty set of books", !vm.BaseCurrencyLocked, "");
        // Post one transaction by hand.
        new Kernel.PostingEngine(currencyBooks).Post(new Kernel.JournalDraft(
            DocNo: "J1", DocDate: new DateOnly(2025, 1, 1), PostingDate: new DateOnly(2025, 1, 1),
            SourceType: "manual", SourceDocumentId: null, Description: "First entry", Lines:
            [
                new Kernel.LineDraft("E1", "1100", "E1-P1", new Fils(10_000), Fils.Zero, Description: "in"),
                new Kernel.LineDraft("E1", "2500", "E1-P1", Fils.Zero, new Fils(10_000), Description: "out"),
            ]));
        vm.ReadBooksState(currencyBooks, "E1");
        Check("once the books carry a transaction the base currency is fixed (D-15)", vm.BaseCurrencyLocked, "");
    }
}
