/*
 * Drives CompanyCardVm and BackupRestoreVm against test books the way the main window does. The
 * card tests add a second, unregistered company and register it for VAT from a typed date. They
 * check that the standard rate follows that date, that a correction moves both until an entry is
 * dated on or after it, and that blank names, short TRNs and early dates are refused. The restore
 * tests take backups at fixed UTC times, then list, choose, confirm, restore or cancel them
 * through the dialog. Afterwards they check the open books, the kept copy of the replaced file and
 * what the callback heard.
 */
using GardeLia.RealEstate;
using GardeLia.Shell;
using static GardeLia.Tests.TestBooks;

namespace GardeLia.Tests;

/// <summary>Settings' company card (rename, tax registration date) and restore from a backup, as MainWindow drives them.</summary>
public class ShellCardTests
{
    /// <summary>
    /// These are the codes of the second company and of its one property.
    /// </summary>
    private const string Quay = "QLL", QuayFlat = "QLL-01";

    /// <summary>A second company in the books, set up unregistered as the wizard leaves one: no TRN, a nought rate.</summary>
    private static void AddUnregistered(TestBooks t)
    {
        t.Books.AddEntity(new Entity(Quay, "Quay Lettings LLC", "Quay Lettings LLC", "AED", null));
        EntityJurisdiction.Record(t.Books, Quay, "AE", "Dubai", "Dubai");
        TaxRegistration.Record(t.Books, Quay, false);
        t.Books.AddProperty(new Property(QuayFlat, Quay, "Quay Flats", "Dubai", 'R'));
        // A rate of 0 from the UAE effective date gives the nought standard rate that registering
        // later adds 500 on top of.
        CoaTemplate.SeedInto(t.Books, Quay, new TaxSetup(false, VatTreatment.Standard, VatTreatment.Exempt, 0, TaxSetup.Uae.EffectiveFrom));
    }

    private static void PostForQuay(TestBooks t, string docNo, DateOnly on) => t.Engine.Post(Journal(docNo, on,
        Dr("1200", 50_000, QuayFlat) with { EntityId = Quay }, Cr("4100", 50_000, QuayFlat) with { EntityId = Quay }));
    /// <summary>
    /// Rates are held in basis points, so 500 is 5%.
    /// </summary>
    private static int Rate(TestBooks t, DateOnly on) => t.Books.GetTaxRate(Quay, "SR", on)!.RateBasisPoints;

    private static (CompanyCardVm Card, string Said) RegisterQuay(TestBooks t)
    {
        AddUnregistered(t);
        // The card is filled in as a user would type it; Register writes the registration and its
        // rate to the books.
        var card = new CompanyCardVm(t.Books, Quay) { Registered = true, Trn = "100123456700011", RegisteredFromText = "2025-03-01" };
        var (ok, said) = card.Register();
        Assert.True(ok, said);   // recorded; a fresh card reads the books
        return (new CompanyCardVm(t.Books, Quay), said);
    }

    [Fact]
    public void RenamingTheCompanyWritesTheNameAndKeepsItsCodeAndTrn()
    {
        using var t = Create();
        // The padding around the name is trimmed before it is written. Save returns null on
        // success and the refusal text otherwise.
        var card = new CompanyCardVm(t.Books, EntityId) { NameEn = "  Pearl Crescent Real Estate LLC " };
        Assert.Null(card.Save());
        // Only the name changes; the code PCP and the TRN stay as seeded.
        Assert.Equal(new[] { ("PCP", "Pearl Crescent Real Estate LLC", "100000000000047") },
            t.Books.GetEntities().Select(e => (e.Id, e.NameEn, e.Trn)));
        Assert.Equal("Pearl Crescent Real Estate LLC", new CompanyCardVm(t.Books, EntityId).NameEn);
        Assert.StartsWith("Pearl Crescent Real Estate LLC", CompanyCardVm.Summary(t.Books, EntityId));
    }

    [Fact]
    public void RegisteringRecordsTheDateAndItsRateAndACorrectionMovesBoth()
    {
        using var t = Create();
        var (card, said) = RegisterQuay(t);
        Assert.StartsWith("Registered from 2025-03-01: the standard rate of 5", said);
        Assert.Equal("Yes, from 2025-03-01", card.RegisteredShown);
        // The standard rate is 500 from the registration date and stays 0 the day before.
        Assert.Equal((500, 0), (Rate(t, D(2025, 3, 1)), Rate(t, D(2025, 2, 28))));

        PostForQuay(t, "Q-1", D(2025, 2, 10));   // before the date: still correctable
        Assert.True(card.CanCorrectDate);
        card.CorrectFromText = "2025-02-01";
        var (ok, message) = card.CorrectDate();
        Assert.True(ok && message.StartsWith("Corrected: registered from 2025-02-01, not 2025-03-01."), message);
        // Q-1, dated 2025-02-10, falls on or after the corrected date, and the message reports it.
        Assert.Contains("One entry already posted from that day", message);
        Assert.Equal(D(2025, 2, 1), TaxRegistration.RegisteredFrom(t.Books, Quay));
        // The rate's start moves with the date, and the row starting 2025-03-01 is removed rather
        // than left beside the new one.
        Assert.Equal((500, 0), (Rate(t, D(2025, 2, 1)), Rate(t, D(2025, 1, 31))));
        Assert.DoesNotContain(t.Books.GetTaxRates(Quay), r => r.EffectiveFrom == D(2025, 3, 1));
    }

    [Fact]
    public void ABlankNameIsRefusedAndTheBooksKeepTheLastSave()
    {
        using var t = Create();
        var card = new CompanyCardVm(t.Books, EntityId) { NameEn = "   " };
        // Save returns the refusal and writes nothing, so the seeded name remains.
        Assert.StartsWith("Type the company's name", card.Save());
        Assert.Equal("Pearl Crescent Properties LLC", t.Books.GetEntities().Single().NameEn);
    }

    [Fact]
    public void RegistrationIsRefusedWithoutADateTrnOrDayAfterTheLatestRateAndOnceRecorded()
    {
        using var t = Create();
        AddUnregistered(t);
        var card = new CompanyCardVm(t.Books, Quay) { Registered = true, Trn = "100123456700011" };
        // Checks run one at a time, so with no date typed the first refusal is about the date.
        Assert.StartsWith("Not registered yet: Type the date", card.Register().message);
        card.RegisteredFromText = "2018-01-01";
        // A day that is not after the latest rate's start is refused, and the message names that
        // start.
        Assert.Contains("Choose a day after 2018-01-01", card.Register().message);
        card.RegisteredFromText = "2025-03-01";
        card.Trn = "12345";
        // A TRN must be 15 digits, so 12345 is refused.
        Assert.Contains("A UAE TRN is 15 digits", card.Register().message);
        // None of the refused attempts registered the company.
        Assert.False(TaxRegistration.IsRegistered(t.Books, Quay, D(2025, 6, 1)));

        // Registered at setup: nothing to add, and no recorded date to correct.
        var setup = new CompanyCardVm(t.Books, EntityId) { RegisteredFromText = "2025-03-01" };
        Assert.Contains("already registered", setup.Register().message);
        // The seeded company was registered at setup, so there is no recorded date for it to
        // correct.
        Assert.StartsWith("No registration date is recorded", setup.CorrectProblem());
    }

    [Fact]
    public void ACorrectionIsRefusedOnceAnEntryIsDatedOnOrAfterTheRegistrationDate()
    {
        using var t = Create();
        var (card, _) = RegisterQuay(t);
        card.CorrectFromText = "2025-03-01";
        // Correcting to the date already recorded changes nothing and says so.
        Assert.Contains("already recorded, 2025-03-01, so nothing was changed", card.CorrectDate().message);

        PostForQuay(t, "Q-2", D(2025, 3, 1));   // on the date itself
        // A fresh card reads the new posting, and an entry on the registration date itself locks
        // the date.
        var locked = new CompanyCardVm(t.Books, Quay) { CorrectFromText = "2025-04-01" };
        Assert.False(locked.CanCorrectDate);
        Assert.StartsWith("This date can no longer be corrected: one entry is dated on or after 2025-03-01", locked.CorrectLockedRule);
        Assert.StartsWith("Not corrected: This date can no longer be corrected", locked.CorrectDate().message);
        Assert.Equal(D(2025, 3, 1), TaxRegistration.RegisteredFrom(t.Books, Quay));
        // Both the date and its 5% rate stay where they were.
        Assert.Equal(500, Rate(t, D(2025, 3, 1)));
    }

    // The restore MainWindow hands the dialog: the copy is tried, then the books close, are replaced and reopen.
    private static Func<string, string?, string> RestoreInto(TestBooks t, string current) => (backup, password) =>
    {
        // The password is checked before the books are closed, so a wrong one throws while they
        // are still open. A null password falls back to the current one.
        if (!Backups.Opens(backup, password ?? current)) throw new BackupPasswordMismatch(backup);
        t.Close();
        // Reopen runs in finally, so the books come back whether the restore succeeds or throws.
        try { return Backups.Restore(backup, t.Path, password ?? current); } finally { t.Reopen(); }
    };

    private static BackupRestoreVm Dialog(TestBooks t, string current, Action<string>? done = null) =>
        new(t.Path, null, new DisplayFormat(new AppSettings()), RestoreInto(t, current), done, opens: (b, p) => Backups.Opens(b, p ?? current));
    /// <summary>
    /// Fixed UTC times on 1 and 2 April 2025 decide the order in which the backups are listed.
    /// </summary>
    private static DateTime Utc(int day) => new(2025, 4, day, 10, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void TheBackupsBesideTheBooksAreListedNewestFirstAndOneRestores()
    {
        using var t = Create();
        var empty = Backups.Create(t.Books, Passphrase, whenUtc: Utc(1));
        t.Post("J-1", D(2025, 4, 1), Dr("1100", 10_000), Cr("3000", 10_000));
        var later = Backups.Create(t.Books, Passphrase, whenUtc: Utc(2));
        t.Post("J-2", D(2025, 4, 2), Dr("1100", 5_000), Cr("3000", 5_000));

        string? heard = null;
        var vm = Dialog(t, Passphrase, n => heard = n);
        // Choices come newest first, each with its UTC time.
        Assert.Equal(new[] { (later, Utc(2)), (empty, Utc(1)) }, vm.Choices);
        Assert.Equal(later, vm.Chosen);   // the newest is offered first

        vm.Chosen = empty;
        // Ask checks the choice and builds the confirmation; Restore then replaces the books and
        // hands the notice to the callback.
        Assert.True(vm.Ask(), vm.Problem);
        Assert.StartsWith("Replace the open books with the backup taken " + vm.ChoiceText(vm.Choices[1]), vm.Confirmation);
        Assert.True(vm.Restore(), vm.Problem);
        Assert.StartsWith("Restored the backup taken", heard);
        Assert.Equal(vm.Notice, heard);

        // The restored books are the first backup, which was taken before J-1.
        Assert.Empty(t.Books.GetAllPostedLines());   // the backup's content: nothing posted yet
        // The replaced books are kept beside the new ones under an office.replaced-* name, with
        // J-1 and J-2 still in them, and the notice names that file.
        var kept = Assert.Single(Directory.GetFiles(t.Folder, "office.replaced-*"));
        Assert.Contains(Path.GetFileName(kept), vm.Notice);
        using (var before = BooksFile.Open(kept, Passphrase))
            Assert.Equal(2, before.GetAllPostedLines().Select(l => l.JournalId).Distinct().Count());
        // The kept copy is not listed, so the same two backups remain.
        Assert.Equal(2, Dialog(t, Passphrase).Choices.Count);   // the kept copy is not a backup
    }

    [Fact]
    public void WithNoBackupOrNoneChosenNothingIsAskedAndCancelRestoresNothing()
    {
        using var t = Create();
        var none = Dialog(t, Passphrase);
        Assert.False(none.Ask());
        Assert.StartsWith("There is no backup of these books yet.", none.Problem);

        Backups.Create(t.Books, Passphrase, whenUtc: Utc(1));
        var vm = Dialog(t, Passphrase);
        // A path that is not among Choices is refused as if nothing had been chosen.
        vm.Chosen = Path.Combine(t.Folder, "elsewhere.books");   // a name not on the list
        Assert.False(vm.Ask());
        Assert.Equal("Pick the backup to restore.", vm.Problem);
        Assert.False(vm.Restore());
        vm.Chosen = vm.Choices[0].Folder;
        Assert.True(vm.Ask());
        vm.Cancel();
        // Cancel clears the confirmation and problem and leaves only the notice.
        Assert.Equal(("Nothing was restored.", null, null), (vm.Notice, vm.Confirmation, vm.Problem));
    }

    [Fact]
    public void ABackupTheGivenPasswordDoesNotOpenIsRefusedAndTheBooksStayAsTheyWere()
    {
        using var t = Create();
        // The backup is taken under the old passphrase, and then the books move to a new one.
        var old = Backups.Create(t.Books, Passphrase, whenUtc: Utc(1));
        const string current = "new harbour 2026";
        t.Books.ChangePassphrase(current);
        t.Post("J-1", D(2025, 4, 1), Dr("1100", 10_000), Cr("3000", 10_000));

        var done = false;
        var vm = Dialog(t, current, _ => done = true);
        Assert.False(vm.Ask());
        // Neither the current password nor a typed wrong one opens the backup.
        Assert.Equal((true, BackupRestoreVm.BackupPasswordWhy), (vm.NeedsBackupPassword, vm.Problem));
        vm.BackupPassword = "not it";
        Assert.False(vm.Ask());
        Assert.StartsWith("That password does not open this backup either.", vm.Problem);

        Assert.False(vm.Restore());   // pressed anyway: the restore itself refuses
        Assert.StartsWith("Nothing was restored, and the books you had open are still open", vm.Problem);
        Assert.False(done);
        // The backup is still in place and no replaced copy was made.
        Assert.True(File.Exists(old) && Directory.GetFiles(t.Folder, "office.replaced-*").Length == 0);
        t.Close();   // the file on disk is still the books as they were, under their own password
        // The books open under their current password with J-1 still posted.
        using var same = BooksFile.Open(t.Path, current);
        Assert.NotEmpty(same.GetAllPostedLines());
    }
}
