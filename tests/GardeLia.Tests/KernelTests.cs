/*
 * Exercises the accounting kernel through the shared TestBooks fixture. Each test creates fresh
 * books with Create, posts journals built from Dr and Cr line drafts, and checks what the posting
 * engine, reports, review queue, CSV import, backups and registers read back. Amounts are whole
 * fils, and refusal messages print them divided by 100, so 200_000 reads as 2000.00. Some tests
 * close and reopen the books between steps so that later assertions read what was stored.
 */
using GardeLia.RealEstate;
using static GardeLia.Tests.TestBooks;

namespace GardeLia.Tests;

public class PostingTests
{
    [Fact]
    public void BalancedJournalReadsInTrialBalanceProfitAndLossAndBalanceSheet()
    {
        using var t = Create();
        // The gross 1_050_000 is debited to 1800, and the credits split it into 1_000_000 on 4200
        // and 50_000 on 2300, both tagged SR, so each side totals 1_050_000.
        t.Post("MGT-1", D(2025, 3, 1), Dr("1800", 1_050_000), Cr("4200", 1_000_000, tax: "SR"), Cr("2300", 50_000, tax: "SR"));
        t.Post("BILL-1", D(2025, 3, 5), Dr("5100", 300_000), Cr("2100", 300_000));
        // The books are reopened before any report runs, so the assertions read the journals as
        // reopened rather than from the session that posted them.
        t.Reopen();

        var tb = Reports.TrialBalanceFor(t.Books, EntityId);
        Assert.True(tb.Balances);
        // Total debit is the debit side of both journals: 1_050_000 + 300_000 = 1_350_000.
        Assert.Equal(1_350_000, tb.TotalDebit.Value);
        // Rows come back one per account touched, sorted by code, with no rows for accounts
        // nothing was posted to.
        Assert.Equal(["1800", "2100", "2300", "4200", "5100"], tb.Rows.Select(r => r.AccountCode));

        var pl = Reports.ProfitAndLoss(t.Books, EntityId, D(2025, 1, 1), D(2025, 12, 31));
        // PresentationAmount is positive for the credit-balance income line as well as the
        // debit-balance expense line.
        Assert.Equal(1_000_000, pl.Single(r => r.AccountCode == "4200").PresentationAmount.Value);
        Assert.Equal(300_000, pl.Single(r => r.AccountCode == "5100").PresentationAmount.Value);

        var bs = Reports.BalanceSheet(t.Books, EntityId, D(2025, 3, 31));
        // The unclosed result appears as one synthetic row: income 1_000_000 less expense 300_000
        // is a 700_000 profit, which reads -700_000 when debit-signed.
        Assert.Equal(-700_000, bs.Single(r => r.AccountCode == Reports.PeriodResultCode).DebitSignedBalance.Value);
        // Once the period-result row is included, the balance sheet rows net to zero.
        Assert.Equal(Fils.Zero, Reports.StatementNet(bs));
    }

    /// <summary>
    /// Each case pairs a fragment the refusal must contain with lines that break one rule: totals
    /// one fil apart, a code not in the chart, lines with nothing on either side, and lines tagged
    /// with a reserved property bucket.
    /// </summary>
    public static TheoryData<string, LineDraft[]> Refused => new()
    {
        { "unbalanced", [Dr("5100", 300_000), Cr("2100", 299_999)] },
        { "does not exist", [Dr("5999", 300_000), Cr("2100", 300_000)] },
        { "exactly one of debit or credit", [Dr("5100", 0), Cr("2100", 0)] },
        { "cannot carry the UNALLOCATED bucket", [Dr("5100", 300_000, ReservedProperty.Unallocated), Cr("2100", 300_000, ReservedProperty.Unallocated)] },
        { "cannot post to OVERHEAD", [Dr("1100", 300_000, ReservedProperty.Overhead), Cr("3000", 300_000, ReservedProperty.Overhead)] },
    };

    [Theory, MemberData(nameof(Refused))]
    public void JournalThatBreaksAPostingRuleIsRefusedAndLeavesNothing(string why, LineDraft[] lines)
    {
        using var t = Create();
        var e = Assert.Throws<PostingException>(() => t.Post("BAD-1", D(2025, 3, 1), lines));
        Assert.Contains(why, e.Message);
        // RefusalOf on the same draft gives the exact text Post threw, so a draft can be checked
        // before posting and get the same message.
        Assert.Equal(e.Message, t.Engine.RefusalOf(Journal("BAD-1", D(2025, 3, 1), lines)));
        // No header is left behind, so a refused journal writes nothing.
        Assert.Empty(t.Books.GetJournalHeaders());
    }

    [Fact]
    public void ReversalMirrorsTheJournalAndCannotItselfBeReversed()
    {
        using var t = Create();
        // The first pair moves 420_000 on 5195 into Court from an untagged line, and the second
        // pair is an ordinary bill. The reversal must undo both the per-property split and the
        // account totals.
        var id = t.Post("JV-1", D(2025, 3, 1), Dr("5195", 420_000, Court), Cr("5195", 420_000), Dr("5100", 10_000), Cr("2100", 10_000));
        // The reversal is dated later than the journal it reverses and carries its reason.
        var rev = t.Engine.Reverse(id, D(2025, 3, 31), "posted to the wrong property");

        var reversal = t.Books.GetJournal(rev)!;
        Assert.True(reversal.IsReversal);
        Assert.Equal(id, reversal.ReversesJournalId);
        // The reversal's document number is the original's with REV- in front.
        Assert.Equal("REV-JV-1", reversal.DocNo);
        // After the reversal, every property net and every trial-balance account is zero.
        Assert.All(Reports.PropertyNets(t.Books, EntityId).Values, net => Assert.Equal(Fils.Zero, net));
        Assert.All(Reports.TrialBalanceFor(t.Books, EntityId).Rows, r => Assert.Equal(Fils.Zero, r.Net));
        // A reversal is final: trying to reverse it again is refused.
        Assert.Contains("cannot reverse a reversal",
            Assert.Throws<PostingException>(() => t.Engine.Reverse(rev, D(2025, 3, 31), "again")).Message);
    }

    [Fact]
    public void ClosedMonthRefusesAPostingOrReversalDatedInIt()
    {
        using var t = Create();
        var id = t.Post("BILL-1", D(2025, 5, 10), Dr("5100", 300_000), Cr("2100", 300_000));
        // With only a balanced bill in May, ClosePeriod returns zero.
        Assert.Equal(Fils.Zero, t.Engine.ClosePeriod(EntityId, "2025-05"));

        // A posting on the closed month's last day is refused, and the message names both the
        // closed month and the first month that is still accepted.
        var refused = Assert.Throws<PostingException>(() => t.Post("BILL-2", D(2025, 5, 31), Dr("5100", 1_000), Cr("2100", 1_000)));
        Assert.Contains("May 2025 is a closed period", refused.Message);
        Assert.Contains("June 2025 or later", refused.Message);
        // A reversal dated in the closed month is refused the same way, and so is closing May a
        // second time.
        Assert.Throws<PostingException>(() => t.Engine.Reverse(id, D(2025, 5, 31), "late"));
        Assert.Throws<PostingException>(() => t.Engine.ClosePeriod(EntityId, "2025-05"));

        // A correction of the closed month is a reversal dated in an open one.
        t.Engine.Reverse(id, D(2025, 6, 1), "wrong supplier");
        // The June reversal clears 2100 to zero, and May stays the only locked period.
        Assert.Equal(0, t.Balance("2100"));
        Assert.Equal(["2025-05"], t.Books.GetLockedPeriods(EntityId));
    }

    [Fact]
    public void YearCloseCarriesTheResultToRetainedEarnings()
    {
        using var t = Create();
        // Income in June and expense in July make 2025's result a profit of 700_000.
        t.Post("MGT-1", D(2025, 6, 1), Dr("1800", 1_000_000), Cr("4200", 1_000_000));
        t.Post("BILL-1", D(2025, 7, 1), Dr("5100", 300_000), Cr("2100", 300_000));

        // CloseYear returns non-null when it closes the year.
        Assert.NotNull(t.Engine.CloseYear(EntityId, D(2025, 12, 31), CoaTemplate.RetainedEarnings));

        // The profit is a credit, so retained earnings reads -700_000, and the income and expense
        // accounts now sum to zero.
        Assert.Equal(-700_000, t.Balance(CoaTemplate.RetainedEarnings));
        Assert.Equal(0, t.Balance("4200") + t.Balance("5100"));
        // The year's own statement still shows what was earned, not the close.
        var pl = Reports.ProfitAndLoss(t.Books, EntityId, D(2025, 1, 1), D(2025, 12, 31));
        Assert.Equal(1_000_000, pl.Single(r => r.AccountCode == "4200").PresentationAmount.Value);
        // A second close of 2025 returns null even under a new document number.
        Assert.Null(t.Engine.CloseYear(EntityId, D(2025, 12, 31), CoaTemplate.RetainedEarnings, "CLOSE-2025-B"));

        // A break-even year still closes its accounts, with nothing carried.
        t.Post("MGT-2", D(2026, 6, 1), Dr("1800", 200_000), Cr("4200", 200_000));
        t.Post("BILL-2", D(2026, 7, 1), Dr("5100", 200_000), Cr("2100", 200_000));
        Assert.NotNull(t.Engine.CloseYear(EntityId, D(2026, 12, 31), CoaTemplate.RetainedEarnings));
        // 2026 nets 200_000 - 200_000 = 0, so retained earnings stays at 2025's -700_000 while
        // 4200 and 5100 still sum to zero.
        Assert.Equal((-700_000L, 0L), (t.Balance(CoaTemplate.RetainedEarnings), t.Balance("4200") + t.Balance("5100")));
    }

    [Fact]
    public void YearCloseToAnAccountThatIsNotEquityIsRefused()
    {
        using var t = Create();
        t.Post("MGT-1", D(2025, 6, 1), Dr("1800", 1_000_000), Cr("4200", 1_000_000));
        // The close target must be an Equity account, and the refusal says BankOperating is not.
        Assert.Contains("not Equity",
            Assert.Throws<PostingException>(() => t.Engine.CloseYear(EntityId, D(2025, 12, 31), CoaTemplate.BankOperating)).Message);
        // The refused close leaves no journal with source year_end_close.
        Assert.DoesNotContain(t.Books.GetJournalHeaders(), h => h.SourceType == "year_end_close");
    }
}

/// <summary>
/// Drafts wait in the queue until Accept posts them or Reject records a note and posts nothing.
/// </summary>
public class ReviewQueueTests
{
    [Fact]
    public void AcceptPostsTheDraftAndRejectPostsNothing()
    {
        using var t = Create();
        var q = t.Queue;
        var accepted = q.Enqueue(Journal("BILL-1", D(2025, 3, 5), Dr("5100", 300_000), Cr("2100", 300_000)));
        var rejected = q.Enqueue(Journal("BILL-2", D(2025, 3, 6), Dr("5110", 80_000), Cr("2100", 80_000)));
        // Enqueueing posts nothing, and the entity's pending count holds both drafts.
        Assert.Equal(2, q.PendingCount(EntityId));

        // Accept returns an outcome that says whether the draft posted and gives the new journal's
        // id.
        var outcome = q.Accept(accepted);
        Assert.True(outcome.Posted);
        Assert.Equal("BILL-1", t.Books.GetJournal(outcome.JournalId!.Value)!.DocNo);
        q.Reject(rejected, "a duplicate of BILL-1");

        // The unfiltered pending count is also zero once both items are settled.
        Assert.Equal(0, q.PendingCount());
        Assert.Equal(ReviewState.Accepted, t.Books.GetReviewItem(accepted)!.State);
        Assert.Equal("a duplicate of BILL-1", t.Books.GetReviewItem(rejected)!.Note);
        // Only BILL-1's 300_000 credit reached 2100; the rejected 80_000 did not.
        Assert.Equal(-300_000, t.Balance("2100"));
        // A settled item cannot be settled again in either direction.
        Assert.Contains("already accepted", Assert.Throws<PostingException>(() => q.Accept(accepted)).Message);
        Assert.Contains("already rejected", Assert.Throws<PostingException>(() => q.Reject(rejected, "again")).Message);
    }

    [Fact]
    public void AcceptOfADraftThatNoLongerPostsKeepsItPendingWithTheReason()
    {
        using var t = Create();
        var q = t.Queue;
        var id = q.Enqueue(Journal("BILL-1", D(2025, 3, 5), Dr("5100", 300_000), Cr("2100", 300_000)));
        // A reject whose note is only whitespace is refused.
        Assert.Throws<PostingException>(() => q.Reject(id, " "));
        // Closing March after the draft was queued puts its date in a closed period.
        t.Engine.ClosePeriod(EntityId, "2025-03");

        // Accept does not throw here; the refusal comes back in the outcome.
        var outcome = q.Accept(id);

        Assert.False(outcome.Posted);
        Assert.Contains("March 2025 is a closed period", outcome.Message);
        var item = t.Books.GetReviewItem(id)!;
        // The item stays pending and keeps the refusal text as its note, and no journal is
        // written.
        Assert.Equal(ReviewState.Pending, item.State);
        Assert.Equal(outcome.Message, item.Note);
        Assert.Empty(t.Books.GetJournalHeaders());
    }
}

public class MasterDataTests
{
    /// <summary>
    /// The exact heading the bank-account template expects, with six columns.
    /// </summary>
    private const string BankHeader = "Bank account code,Posts to account,Kind,Property,Bank name,IBAN";

    [Fact]
    public void BankAccountsImportFromCsvWithTheIbanCompactedAndPrintedInFours()
    {
        using var t = Create();
        // The line starting with # produces no record and no refusal. The IBAN arrives in lower
        // case with spaces.
        var csv = BankHeader + "\n# the deposit account\nBK-DEP-1,1150,Dedicated,PCP-01,Demo Bank,ae07 0331 2345 6789 0123 456\n";

        var import = MasterCsv.Parse(MasterKind.BankAccount, EntityId, csv);

        Assert.True(import.Accepted);
        var bank = Assert.IsType<BankAccount>(Assert.Single(import.Records));
        t.Books.AddBankAccount(bank);
        var stored = t.Books.GetBankAccountByGl(EntityId, "1150")!;
        Assert.Equal(BankArchetype.Dedicated, stored.Archetype);
        // The IBAN is stored in the compact form PoolIban holds.
        Assert.Equal(PoolIban, stored.Iban);
        // Cells turns the record back into template columns, and column 5 prints the IBAN upper
        // case in groups of four, with the last group of three.
        Assert.Equal("AE07 0331 2345 6789 0123 456", MasterCsv.Cells(MasterKind.BankAccount, stored)[5]);
        // The printed form passes the IBAN check itself.
        Assert.Null(Iban.Problem(MasterCsv.Cells(MasterKind.BankAccount, stored)[5]));
    }

    /// <summary>
    /// Swapping the last two digits fails the check digits, one character short is reported against
    /// the 23 characters an AE IBAN has, and a value with no leading country letters is not an
    /// IBAN.
    /// </summary>
    [Theory]
    [InlineData("AE07 0331 2345 6789 0123 465", "fails its check digits")]
    [InlineData("AE07 0331 2345 6789 0123 45", "has 22 characters; an IBAN from AE has 23")]
    [InlineData("0703 3123 4567 8901 2345 6", "is not an IBAN")]
    public void IbanThatIsMistypedShortOrNotAnIbanIsRefused(string iban, string why) =>
        Assert.Contains(why, Iban.Problem(iban));

    [Fact]
    public void CsvRowsThatCannotBeReadAreRefusedByRowAndAWrongHeadingRefusesTheFile()
    {
        // The heading counts as row 1, so BK-OK is row 2 and is the only row accepted. Each of the
        // others is refused for its own reason.
        var csv = BankHeader + "\n"
            + "BK-OK,1100,Pooled,,Demo Bank,AE07 0331 2345 6789 0123 456\n"
            + "BK-TYPO,1100,Pooled,,Demo Bank,AE07 0331 2345 6789 0123 465\n"
            + "BK-DED,1150,Dedicated,,Demo Bank,\n"
            + "BK-SHORT,1100,Pooled\n";

        var import = MasterCsv.Parse(MasterKind.BankAccount, EntityId, csv);

        // Any refused row makes the whole import not Accepted, yet the good rows still come back
        // in Records.
        Assert.False(import.Accepted);
        Assert.Equal("BK-OK", Assert.IsType<BankAccount>(Assert.Single(import.Records)).Id);
        // Refusals come in row order: the mistyped IBAN, a Dedicated account with no property, and
        // a row with 3 cells against 6.
        Assert.Collection(import.Refusals,
            r => Assert.StartsWith("Row 3: \"AE07 0331 2345 6789 0123 465\" fails its check digits", r),
            r => Assert.Equal("Row 4: a Dedicated bank account needs the property it belongs to.", r),
            r => Assert.Equal("Row 5: 3 value(s) where the template has 6.", r));

        // A heading that does not match the account template refuses the file: no records and a
        // single refusal.
        var wrongHeading = MasterCsv.Parse(MasterKind.Account, EntityId, "Code,Name,Type\n1105,Bank - second,Asset\n");
        Assert.Empty(wrongHeading.Records);
        Assert.StartsWith("Row 1 does not match the template.", Assert.Single(wrongHeading.Refusals));
    }
}

public class BackupTests
{
    [Fact]
    public void BackupRestoresTheBooksAsTheyWereAndKeepsTheReplacedFile()
    {
        using var t = Create();
        t.Post("BILL-1", D(2025, 3, 5), Dr("5100", 300_000), Cr("2100", 300_000));
        // Fixing whenUtc and zone makes the file name predictable: 2025-03-06 09:00 UTC becomes
        // 20250306T090000+0000.
        var backup = Backups.Create(t.Books, Passphrase, whenUtc: new DateTime(2025, 3, 6, 9, 0, 0, DateTimeKind.Utc), zone: TimeZoneInfo.Utc);
        Assert.Equal("office.backup-20250306T090000+0000.books", System.IO.Path.GetFileName(backup));
        // Listing the books' path finds exactly this backup.
        Assert.Equal(backup, Assert.Single(Backups.List(t.Path)).Path);
        // BILL-2 is posted after the backup, so the restore must not bring it back.
        t.Post("BILL-2", D(2025, 3, 7), Dr("5110", 80_000), Cr("2100", 80_000));
        // The books are closed before the restore writes over their file.
        t.Close();

        // Restore returns the path where the replaced file was kept.
        var replaced = Backups.Restore(backup, t.Path, Passphrase);

        t.Reopen();
        Assert.Equal(["BILL-1"], t.Books.GetJournalHeaders().Select(h => h.DocNo));
        using var archived = BooksFile.Open(replaced, Passphrase);
        // The replaced file still holds both bills and opens with the same passphrase.
        Assert.Equal(["BILL-1", "BILL-2"], archived.GetJournalHeaders().Select(h => h.DocNo));
    }

    [Fact]
    public void RestoreOfABackupThatDoesNotOpenUnderThePassphraseLeavesTheBooksAlone()
    {
        using var t = Create();
        t.Post("BILL-1", D(2025, 3, 5), Dr("5100", 300_000), Cr("2100", 300_000));
        var backup = Backups.Create(t.Books, Passphrase);
        t.Close();

        // A backup that does not open under the given passphrase throws BackupPasswordMismatch.
        Assert.Throws<BackupPasswordMismatch>(() => Backups.Restore(backup, t.Path, "another passphrase"));

        t.Reopen();
        Assert.Equal(["BILL-1"], t.Books.GetJournalHeaders().Select(h => h.DocNo));
        // The current books are untouched and no *.replaced-* file appears in the folder.
        Assert.Empty(Directory.GetFiles(t.Folder, "*.replaced-*"));
    }
}

public class RegisterTests
{
    /// <summary>
    /// Cost 1_200_000 over 12 months from 2025-01-15 is 100_000 a month.
    /// </summary>
    private static Asset Chiller => new("FA-0007", EntityId, Tower, "Chiller plant replacement", AssetKind.Tangible,
        "1955", "1956", "5500", new Fils(1_200_000), Fils.Zero, D(2025, 1, 15), 12);

    /// <summary>
    /// Cost 240_000 over 24 months from 2025-05-10 is 10_000 a month.
    /// </summary>
    private static Asset Licence => new("IA-0002", EntityId, Tower, "Management software licence", AssetKind.Intangible,
        "1990", "1991", "5510", new Fils(240_000), Fils.Zero, D(2025, 5, 10), 24);

    [Fact]
    public void AssetMovementRollsForwardAndTiesToTheLedgerOnceEveryChargeIsPosted()
    {
        using var t = Create();
        foreach (var a in new[] { Chiller, Licence })
        {
            t.Books.AddAsset(a);
            t.Engine.Post(AssetRules.Acquire(a, "2100", a.InServiceDate));
            // Only charges dated before June are posted, so June's charges stay out of the ledger.
            foreach (var d in AssetRules.MonthlyRun(a).Where(d => d.PostingDate < D(2025, 6, 1))) t.Engine.Post(d);
        }

        var movement = AssetRegister.Movement(t.Books, EntityId, D(2025, 4, 1), D(2025, 6, 30));

        var tangible = movement.Rows[0];
        // The chiller was acquired in January, so its cost is all opening. Three months of 100_000
        // make 300_000 opening accumulated, and April to June add another 300_000.
        Assert.Equal(("Tangible assets", 1_200_000L, 0L, 1_200_000L), (tangible.Label, tangible.OpeningCost.Value, tangible.Additions.Value, tangible.ClosingCost.Value));
        Assert.Equal((300_000L, 300_000L, 600_000L), (tangible.OpeningAccumulated.Value, tangible.Charge.Value, tangible.ClosingAccumulated.Value));
        var intangible = movement.Rows[1];
        // The licence arrives in May, so its cost is an addition, and May and June charge 2 ×
        // 10_000 = 20_000.
        Assert.Equal((0L, 240_000L, 20_000L), (intangible.OpeningCost.Value, intangible.Additions.Value, intangible.Charge.Value));
        Assert.True(movement.Total.RollsForward);
        // Ledger cost is 1_200_000 + 240_000 = 1_440_000, and the 110_000 gap below is June's
        // 100_000 + 10_000.
        Assert.Equal(1_440_000, movement.LedgerCost.Value);
        // June's charges are not yet in the books, so the register is ahead of the ledger by them.
        Assert.Equal(110_000, movement.AccumulatedDifference.Value);

        foreach (var a in new[] { Chiller, Licence })
            t.Engine.Post(AssetRules.MonthlyRun(a).Single(d => d.PostingDate == D(2025, 6, 1)));
        // Once June's charges are posted, the accumulated gap closes and the register ties.
        Assert.True(AssetRegister.Movement(t.Books, EntityId, D(2025, 4, 1), D(2025, 6, 30)).TiesToLedger);
    }

    [Fact]
    public void PrepaymentEnteredLateCatchesUpItsClosedMonthsAndTiesToThePrepaidAccount()
    {
        using var t = Create();
        // 1_200_000 over January to December 2025 is 100_000 a month, entered on 2025-03-01.
        var insurance = new Prepayment("PP-0003", EntityId, Tower, "Building insurance 2025", new Fils(1_200_000),
            CoaTemplate.PrepaidExpenses, CoaTemplate.PropertyInsurance, D(2025, 1, 1), D(2025, 12, 31), D(2025, 3, 1));
        t.Books.AddPrepayment(insurance);
        t.Engine.Post(PrepaymentRules.Recognise(insurance, "2100", D(2025, 3, 1)));

        var releases = PrepaymentRules.Release(insurance);
        // There are ten releases, March to December, and the first one also catches up January and
        // February, which makes three months.
        Assert.Equal(10, releases.Count);
        Assert.Contains("catch-up: 3 months", releases[0].Description);
        // Releases through June carry 6 × 100_000 = 600_000 to insurance expense.
        foreach (var d in releases.Where(d => d.PostingDate <= D(2025, 6, 30))) t.Engine.Post(d);

        // On June 15 the register holds 1_200_000 - 600_000 = 600_000 unreleased, which matches
        // the prepaid account.
        var tie = PrepaymentRegister.TieOut(t.Books, EntityId, CoaTemplate.PrepaidExpenses, D(2025, 6, 15));
        Assert.Equal(600_000, tie.RegisterUnreleased.Value);
        Assert.True(tie.Ties);
        Assert.Equal(600_000, t.Balance(CoaTemplate.PropertyInsurance));
    }

    [Fact]
    public void AdvanceAppliedToAnInvoiceLeavesTheRestUnappliedAndTiesToItsAccount()
    {
        using var t = Create();
        var advance = new Advance("ADV-0001", EntityId, Court, "Harbour Point Cafe LLC", new Fils(500_000), D(2025, 6, 10),
            CoaTemplate.AdvancesFromCustomers, "Paid ahead");
        t.Books.AddAdvance(advance);
        t.Engine.Post(AdvanceRules.Receive(advance, "1100", advance.ReceivedOn));
        // Applies 300_000 of the 500_000 advance to INV-0402 on 2025-06-12.
        var application = new AdvanceApplication("APP-0001", EntityId, advance.Id, "INV-0402", new Fils(300_000), D(2025, 6, 12));
        // The same customer, a date after receipt, and 777_000 outstanding on the invoice give no
        // refusal.
        Assert.Null(AdvanceRegister.RefusalFor(t.Books, advance, "INV-0402", application.Amount, application.AppliedOn,
            new Fils(777_000), "Harbour Point Cafe LLC"));
        t.Books.AddAdvanceApplication(application);
        t.Engine.Post(AdvanceRules.Apply(advance, application, "1200"));

        var tie = AdvanceRegister.TieOut(t.Books, EntityId, CoaTemplate.AdvancesFromCustomers, D(2025, 6, 30));
        var position = Assert.Single(tie.Positions);
        // Of 500_000, 300_000 is applied and 200_000 is left unapplied.
        Assert.Equal((300_000L, 200_000L), (position.Applied.Value, position.Unapplied.Value));
        Assert.True(tie.Ties);
        // The application credits 1200, which then holds -300_000.
        Assert.Equal(-300_000, t.Balance("1200"));
    }

    [Fact]
    public void AdvanceApplicationBeyondWhatIsLeftOrToAnotherCustomerOrBeforeItArrivedIsRefused()
    {
        using var t = Create();
        var advance = new Advance("ADV-0001", EntityId, Court, "Harbour Point Cafe LLC", new Fils(500_000), D(2025, 6, 10),
            CoaTemplate.AdvancesFromCustomers, "Paid ahead");
        t.Books.AddAdvance(advance);
        // An earlier 300_000 application leaves 200_000, printed as 2000.00.
        t.Books.AddAdvanceApplication(new AdvanceApplication("APP-0001", EntityId, advance.Id, "INV-0402", new Fils(300_000), D(2025, 6, 12)));
        // Each check targets INV-0409 with 1_000_000 outstanding unless another amount is given.
        string? Refusal(long amount, DateOnly on, string owedBy, long outstanding = 1_000_000) =>
            AdvanceRegister.RefusalFor(t.Books, advance, "INV-0409", new Fils(amount), on, new Fils(outstanding), owedBy);

        // 250_000 exceeds the 200_000 left, whether dated after the earlier application or before
        // it.
        Assert.Contains("has 2000.00 left unapplied", Refusal(250_000, D(2025, 6, 20), "Harbour Point Cafe LLC"));
        Assert.Contains("has 2000.00 left unapplied", Refusal(250_000, D(2025, 6, 11), "Harbour Point Cafe LLC"));
        // The invoice is owed by a different customer from the one who paid the advance.
        Assert.Contains("owed by Northwind", Refusal(100_000, D(2025, 6, 20), "Northwind Interiors LLC"));
        // 2025-06-09 is before the advance arrived on 2025-06-10.
        Assert.Contains("before the money arrived", Refusal(100_000, D(2025, 6, 9), "Harbour Point Cafe LLC"));
        // 150_000 fits what is left of the advance but is more than the 100_000 still outstanding
        // on the invoice.
        Assert.Contains("cannot absorb", Refusal(150_000, D(2025, 6, 20), "Harbour Point Cafe LLC", outstanding: 100_000));
    }
}
