using System.IO;
using GardeLia.Kernel;

namespace GardeLia.Shell;

internal static partial class Gate
{
    // ==================== closing the year on Settings ====================
    //
    // Every outcome of the year-close screen is exercised here: pick day / no year ended / ask / cancel /
    // post / close again / a year end in a closed month.
    private static void YearCloseOnSettings(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("Close the year on Settings: asked, then posted at once, the result carried to retained earnings (D-247 G1, D-249):");
        string forBooks = Path.Combine(dir, "d247-year-close");
        Directory.CreateDirectory(forBooks);
        using var b = BooksFile.Create(Path.Combine(forBooks, "demo.books"), ScalePass);
        DemoBooks.SeedDemoBooks(b);
        var today = new DateOnly(2025, 6, 30);
        var shown = new DisplayFormat(new AppSettings { DateOrder = DateOrder.DayMonthYear }, null);
        var screen = new YearCloseVm(b, "PCP", today, shown);

        // June is the demo company's year end, and the picker offers exactly the ended year ends, most recent
        // first, opening on the newest.
        int entriesBefore = b.GetJournalSources().Count;
        string offered = "the picker offers only the books' year ends that have ended, latest first: the demo's 30 June (D-228(b))";
        Check(offered, screen.Choices.SequenceEqual(new[] { new DateOnly(2025, 6, 30) }) && screen.Chosen == new DateOnly(2025, 6, 30)
            && screen.NothingToChoose is null,
            string.Join(", ", screen.Choices.Select(screen.ChoiceText)));

        // A books year ending in December has not ended on 30 June 2025, and the screen says when its first ends
        // rather than closing a year that is running.
        FinancialYear.SetEndMonth(b, "PCP", 12);
        var notYet = new YearCloseVm(b, "PCP", today, shown);
        string notYetSays = "...at a December year end none has ended yet, so nothing is offered and the card says when the first ends";
        // In this case Ask must fail and set Problem to the same text as NothingToChoose. A screen
        // with nothing to choose gives the same words whether the user reads the card or presses
        // the button.
        Check(notYetSays, notYet.Choices.Count == 0 && notYet.Chosen is null
            && (notYet.NothingToChoose ?? "").Contains("31/12/2025", StringComparison.Ordinal) && !notYet.Ask() && notYet.Problem == notYet.NothingToChoose,
            notYet.NothingToChoose ?? "");
        // The end month goes back to June before anything is posted. Every check below expects the
        // demo's 30 June year end and CLOSE-2025.
        FinancialYear.SetEndMonth(b, "PCP", 6);

        // Every assertion below reads the books' own result for the year rather than a constant.
        long resultExpense = ProfitAndLossNet(b, "PCP", today);
        // Retained earnings is read before posting, so the check after Post compares the movement
        // with the result and not a balance. The demo seed may already hold retained earnings.
        long retainedBefore = RetainedNet(b, "PCP");
        // The expense-side net is negative for a profit, so the sign is flipped before formatting.
        // For example, -250000 fils reads as a profit of 2,500.00 AED and +250000 fils as a loss.
        string resultWords = resultExpense < 0 ? "a profit of " + shown.Money(new Fils(-resultExpense), "AED")
            : "a loss of " + shown.Money(new Fils(resultExpense), "AED");

        // Ask names the journal, its date and the result being closed and posts nothing; cancelling at that
        // question posts nothing either and says so.
        string askWords = "Close the year asks first, naming the journal, its date and the result, and posts nothing";
        // resultExpense != 0 is checked first. A zero result would leave nothing to close, Ask
        // would take the nothing-to-close path, and the confirmation wording could not be tested.
        Check(askWords, resultExpense != 0 && screen.Ask()
            && screen.Confirmation is { } question && question.StartsWith("Post CLOSE-2025 dated 30/06/2025? ", StringComparison.Ordinal)
            && question.EndsWith("go to nil and " + resultWords + " moves to retained earnings.", StringComparison.Ordinal)
            && b.GetJournalSources().Count == entriesBefore,
            screen.Confirmation ?? screen.Problem ?? "");
        screen.Cancel();
        Check("Cancel at the question posts nothing, and says so", screen.Confirmation is null && screen.Notice == "Nothing was posted."
            && b.GetJournalSources().Count == entriesBefore,
            screen.Notice ?? "");

        // ...and confirming posts the close: one journal, CLOSE-2025, dated on the year end, and the result in
        // retained earnings
        screen.Ask();
        // Post follows a fresh Ask, because Cancel cleared the confirmation. The check expects the
        // journal to be posted at once, with source "year_end_close", and not sent to the review
        // queue.
        bool posted = screen.Post();
        Check("Post the close posts one journal, CLOSE-2025, dated at the year end, without the review queue",
            posted && b.GetJournalSources().Count == entriesBefore + 1
            && b.GetJournalSources().Any(j => j.Item1 == "CLOSE-2025" && j.Item2 == today && j.Item3 == "year_end_close")
            && (screen.Notice ?? "").Contains("CLOSE-2025", StringComparison.Ordinal),
            screen.Notice ?? screen.Problem ?? "");
        // ProfitAndLossNet is read again at the same date. Zero here means the closing journal
        // cancels every profit and loss line, not just the total.
        Check("...every profit and loss account is nil at the year end", ProfitAndLossNet(b, "PCP", today) == 0,
            $"{ProfitAndLossNet(b, "PCP", today)} fils left");
        Check("...and retained earnings carries the year's result, " + resultWords,
            RetainedNet(b, "PCP") - retainedBefore == resultExpense,
            $"moved {RetainedNet(b, "PCP") - retainedBefore}, expected {resultExpense}");
        Check("...and the trial balance still balances", Reports.TrialBalanceFor(b, "PCP").Balances, "");

        // an already-closed year posts nothing and says nothing is to close
        Check("closing the same year again says there is nothing to close, and posts nothing",
            !screen.Ask() && screen.Problem == "Nothing to close: every profit and loss account is already nil at 30/06/2025."
            && b.GetJournalSources().Count == entriesBefore + 1,
            screen.Problem ?? screen.Confirmation ?? "");

        // a year end in a closed month is refused before anyone is asked, saying which open month to use
        // (the posting engine's message, in its words).
        var closedYear = new PeriodCloseVm(b, "PCP", today, shown) { Chosen = new DateOnly(2025, 5, 31) };
        // Locking May goes through the period-close screen, which must ask before it locks.
        // Without the Ask, Lock has no confirmed month and May stays open, so the refusal below
        // could not be tested.
        closedYear.Ask();
        closedYear.Lock();
        // The same year-close screen is reused, so entriesBefore + 1 still counts the CLOSE-2025
        // posted above. That proves the refused May close added nothing on top of it.
        screen.Chosen = new DateOnly(2025, 5, 31);
        const string refusal = "a year end in a closed month is refused in words, naming the open month to use, and posts nothing";
        Check(refusal, b.IsPeriodLocked("PCP", "2025-05") && !screen.Ask()
            && screen.Problem == "Nothing was posted. " + PostingEngine.ClosedMonthRefusal(b, "PCP", "2025-05")
            && (screen.Problem ?? "").Contains("June 2025 or later", StringComparison.Ordinal)
            && b.GetJournalSources().Count == entriesBefore + 1,
            screen.Problem ?? screen.Confirmation ?? "");

        // The screen-level year-close checks run on from here with the same directory.
        YearCloseScreen(dir);
    }

    // ==================== the company models ====================
    private static void CompanyPageModels(string dir)
    {
        // These local helpers take the books as a parameter because each block below opens its own
        // books file.
        Entity EntityOf(BooksFile books, string id) => books.GetEntities().Single(entity => entity.Id == id);
        // Only "SR" rows are counted. Setup's nought row counts as one, so 1 means no registration
        // row was added and 2 means exactly one was.
        int StandardRows(BooksFile books, string entityId) => books.GetTaxRates(entityId).Count(r => r.TaxCode == "SR");
        // This is a balanced two-line manual entry, 10000 fils debit and credit, posted under QLL.
        // Its date is what matters, because entries dated on or after the registration date lock
        // any correction.
        JournalDraft Entry(string docNo, DateOnly on) => new JournalDraft(docNo, on, on, "manual", docNo, "Gate entry",
            new[]
            {
                new LineDraft("QLL", ThrowawayDebit, "__OVERHEAD__", new Fils(10000), Fils.Zero, "Gate entry", null, null),
                new LineDraft("QLL", "4100", "__OVERHEAD__", Fils.Zero, new Fils(10000), "Gate entry", null, null),
            }, null);

        Console.WriteLine();
        Console.WriteLine("The Company page, the models (D-289, 312 findings 1.9 and 1.10):");
        string forBooks = Path.Combine(dir, "d289-company");
        Directory.CreateDirectory(forBooks);

        // The card reads and writes the entities row: the Company Code is untouched on save, and a
        // refused save writes nothing at all.
        using (var books = BooksFile.Create(Path.Combine(forBooks, "demo.books"), ScalePass))
        {
            DemoBooks.SeedDemoBooks(books);
            var card = new CompanyCardVm(books, "PCP");
            // The demo books carry no registration answer, and its TRN is on file: the card
            // reads "registered", from what is recorded.
            Check("1.9: the card opens on the company as the books hold it: names, TRN, registered",
                card is not null && card.NameEn == "Pearl Crescent Properties LLC"
                && card.Trn == "100000000000047" && card.RegistrationRecorded && card.IsUae
                && card.OffersArabic && card.NameAr == "شركة بيرل كريسنت للعقارات" && card.Problem() is null,
                card.Problem() ?? card.NameEn);
            // No tax_registered setting is stored, so "registered" comes from the TRN alone.
            // Without a TRN these books would not read as registered.
            Check("...books with no registration row read it from what setup left: a TRN on file reads as registered",
                books.GetSetting("PCP", "tax_registered") is null && card.RegistrationRecorded, "");

            card.NameEn = "Pearl Crescent Real Estate LLC";
            card.Trn = "100000000000055";
            const string corrected = "1.9: a corrected name and TRN are written at once; the Company Code is untouched";
            // Exactly one entity and Id "PCP" must remain after saving. This shows the save
            // updates the existing row in place and does not add a new entity.
            Check(corrected, card.Save() is null
                && EntityOf(books, "PCP") is { NameEn: "Pearl Crescent Real Estate LLC", Trn: "100000000000055",
                    Id: "PCP" } && books.GetEntities().Count == 1, "");

            var reopened = new CompanyCardVm(books, "PCP");
            Check("...and a card opened afresh reads them back, as does the Company line in Settings",
                reopened is not null && reopened.NameEn == "Pearl Crescent Real Estate LLC"
                && reopened.Trn == "100000000000055"
                && CompanyCardVm.Summary(books, "PCP").StartsWith("Pearl Crescent Real Estate LLC", StringComparison.Ordinal)
                && CompanyCardVm.Summary(books, "PCP").Contains("registered, 100000000000055", StringComparison.Ordinal),
                CompanyCardVm.Summary(books, "PCP"));

            // The save's own checks, before any write: a TRN that is not 15 digits, and a blank name or TRN on
            // registered books, are refused in setup's words and the books keep the last save.
            reopened.Trn = "12345";
            // The name and TRN saved above are now on the books. Each refused save below must
            // leave the book values unchanged, even though the card still holds the rejected
            // edits.
            string? short15 = reopened.Save();
            Check("1.9: a TRN that is not 15 digits is refused in setup's words, and the books keep the last one",
                short15 == "A UAE TRN is 15 digits." && EntityOf(books, "PCP").Trn == "100000000000055", short15 ?? "written");
            reopened.Trn = "";
            Check("...and so is a blank one on registered books",
                reopened.Save() == "A VAT-registered entity must carry its TRN."
                && EntityOf(books, "PCP").Trn == "100000000000055", "");
            // The TRN is put back to a valid value first, so the blank-name refusal is the only
            // fault on the card.
            reopened.Trn = "100000000000055";
            reopened.NameEn = "  ";
            Check("...a blank name is refused with what it is for",
                (reopened.Save()?.Contains("name", StringComparison.Ordinal) ?? false)
                && EntityOf(books, "PCP").NameEn == "Pearl Crescent Real Estate LLC", "");

            // A registration on file is shown, not asked again, and no second row is added for it.
            const string noRowTwice = "1.9: a registration on file is shown, not asked again, and its button is not offered";
            // StandardRows staying at 1 shows that Register on a card already registered adds no
            // SR row.
            Check(noRowTwice, !reopened.RegistrationPending
                && reopened.Register() is { Item1: false } again && again.Item2.Contains("already registered", StringComparison.Ordinal)
                && StandardRows(books, "PCP") == 1, "");

            // ...and Settings lists Company first.
            var shape = new SettingsVm();
            // The settings file is never written. Groups()[0] is read before and after
            // ReadBooksState, to show the Company group changes from plain text to editable only
            // once books are loaded.
            shape.Load(Path.Combine(forBooks, "settings-never-written.json"));
            var companyBefore = shape.Groups()[0];
            shape.ReadBooksState(books, "PCP");
            var companyNow = shape.Groups()[0];
            Check("Settings carries Company first: read-only with no books, editable once they are open",
                companyBefore is { Name: "Company", Kind: SettingsGroupKind.ReadOnly, Value: "Set once a books file is open" }
                && companyNow is { Name: "Company", Kind: SettingsGroupKind.Company, IsEditable: true }
                && shape.Company is not null,
                $"{companyBefore.Name} {companyBefore.Kind} / {companyNow.Name} {companyNow.Kind}");
        }

        // Setup's No is kept on the books, and a Yes on the card registers from a dated day: the rate
        // before the day stays charged, so nothing already posted is rewritten.
        var no = new FirstRunVm { Step = WizardStep.Tax, NameEn = "Harbour Lettings LLC", VatRegistered = false };
        using (BooksFile books = CountryBooks(no, "HBL", Path.Combine(forBooks, "uae-not-registered.books")))
        {
            // The date is today's, not a fixed one. Setup's nought rate row must be the one in
            // force on any run date.
            var today = DateOnly.FromDateTime(DateTime.Today);
            const string noOption = "1.10: setup's No is now kept: the books record not registered, and charge nought";
            Check(noOption, books.GetSetting("HBL", "tax_registered") == "no"
                && !TaxRegistration.IsRegistered(books, "HBL", today)
                && books.GetTaxRate("HBL", "SR", today) is { RateBasisPoints: 0 }
                && StandardRows(books, "HBL") == 1, "");

            // Registered = true only makes the registration pending. No row is written until
            // Register is called.
            var card = new CompanyCardVm(books, "HBL") { Registered = true };
            Check("1.10: a Yes opens the registration: pending, its button labelled and saying what it adds before the click",
                card.RegistrationPending && card.RegisterLabel == "Register for VAT from this date"
                && card.RegisterSays.Contains("5% standard rate", StringComparison.Ordinal)
                && card.RegisterSays.Contains("not changed", StringComparison.Ordinal), card.RegisterSays);
            Check("...and a Yes waiting for its date is not a refusal of the rest of the card",
                card.Problem() is null && card.Save() is null, "");

            // setup's own answers, one bad answer at a time, and in every refusal neither a row nor the books' TRN
            // is written: no date, no TRN, a TRN that is not 15 digits, a date on or before the rate the books
            // already hold; then the registration itself, and a second press of the button adds nothing
            (bool, string) answer = card.Register();
            Check("1.10: no date: refused, saying how to type it, and nothing added",
                !answer.Item1 && answer.Item2.StartsWith("Not registered yet: Type the date", StringComparison.Ordinal)
                && StandardRows(books, "HBL") == 1, answer.Item2);
            card.RegisteredFromText = "2025-03-01";
            answer = card.Register();
            Check("1.10: a date but no TRN: refused in setup's words with where to type it, and nothing added",
                !answer.Item1 && answer.Item2.Contains("must carry its TRN. Type it above.", StringComparison.Ordinal)
                && StandardRows(books, "HBL") == 1 && EntityOf(books, "HBL").Trn is null, answer.Item2);
            // This TRN has 14 digits, one short of the 15-digit rule.
            card.Trn = "10012345670000";
            answer = card.Register();
            Check("1.10: a TRN of 14 digits is refused by setup's 15-digit rule, and nothing added",
                !answer.Item1 && answer.Item2.Contains("A UAE TRN is 15 digits.", StringComparison.Ordinal)
                && StandardRows(books, "HBL") == 1 && EntityOf(books, "HBL").Trn is null, answer.Item2);
            // This value is 15 characters long but has letters in it. It tests the digit rule
            // apart from the length rule.
            card.Trn = "1001234567000AB";
            const string digits = "...and so is 15 characters that are not all digits";
            Check(digits, !(answer = card.Register()).Item1 && answer.Item2.Contains("15 digits", StringComparison.Ordinal)
                && StandardRows(books, "HBL") == 1, "");

            card.Trn = "100123456700003";
            // 2018-01-01 is the earliest rate the books hold here. A day on or before it would
            // leave the new row at or before setup's nought row, so Register refuses it.
            card.RegisteredFromText = "2018-01-01";
            answer = card.Register();
            Check("1.10: a date on or before the rate the books already hold is refused, naming the day to choose after",
                !answer.Item1 && answer.Item2.Contains("Choose a day after 2018-01-01", StringComparison.Ordinal)
                && StandardRows(books, "HBL") == 1, answer.Item2);

            // The date goes back to 2025-03-01 after the refused tries. By now the TRN is valid,
            // so this is the first call that can succeed.
            card.RegisteredFromText = "2025-03-01";
            answer = card.Register();
            DateOnly registeredFrom = new DateOnly(2025, 3, 1);
            Check("1.10: registered from 1 March 2025: exactly one dated 5% row added, beside setup's nought row",
                answer.Item1 && StandardRows(books, "HBL") == 2
                && books.GetTaxRates("HBL").Count(r => r.TaxCode == "SR"
                    && r.EffectiveFrom == registeredFrom && r.RateBasisPoints == 500) == 1, answer.Item2);
            const string taxableFrom = "...the day before still charges nought and the day itself 5%: no posted rate is rewritten";
            // The day before charges 0 and the day itself charges 500 basis points. The new row
            // takes effect on its date, and the nought row still covers everything earlier.
            Check(taxableFrom, books.GetTaxRate("HBL", "SR", registeredFrom.AddDays(-1)) is { RateBasisPoints: 0 }
                && books.GetTaxRate("HBL", "SR", registeredFrom) is { RateBasisPoints: 500 }, "");
            const string recorded = "...the TRN, the answer and the date are on the books, and the card says what happened";
            Check(recorded, EntityOf(books, "HBL").Trn == "100123456700003"
                && books.GetSetting("HBL", "tax_registered") == "yes"
                && TaxRegistration.RegisteredFrom(books, "HBL") == registeredFrom
                && answer.Item2.StartsWith("Registered from 2025-03-01: the standard rate of 5% applies", StringComparison.Ordinal), answer.Item2);

            // a second press, and a card opened afresh, do not duplicate the row or the record
            (bool, string) again = card.Register();
            var reopenedCard = new CompanyCardVm(books, "HBL");
            (bool, string) reopened = reopenedCard.Register();
            Check("1.10: setting it twice does not duplicate the row: the second press, and a card opened afresh, add nothing",
                !again.Item1 && !reopened.Item1 && reopened.Item2.Contains("already registered from 2025-03-01", StringComparison.Ordinal)
                && StandardRows(books, "HBL") == 2
                && reopenedCard is not null && reopenedCard.RegistrationRecorded
                && reopenedCard.RegisteredShown == "Yes, from 2025-03-01", reopened.Item2);
            // TaxRegistration.RegisterFrom is called directly for the same day and must return
            // false. The screen and the kernel both guard against a second row.
            Check("...nor does the kernel's own write, asked again for the same day", !TaxRegistration.RegisterFrom(books, "HBL", registeredFrom, 500)
                && StandardRows(books, "HBL") == 2, "");

            // ...and Settings' two surfaces, against these books
            var shown = new SettingsVm();
            shown.Load(Path.Combine(forBooks, "settings-never-written.json"));
            shown.ReadBooksState(books, "HBL");
            Check("...and Settings' Tax rates and Company lines read the registration",
                shown.Groups().First(g => g.Name == "Tax rates").Value.StartsWith("Standard rate 5% (SR)", StringComparison.Ordinal)
                && shown.Groups()[0].Value.Contains("registered, 100123456700003", StringComparison.Ordinal), shown.Groups()[0].Value);
        }

        // Outside the UAE the card uses setup's general words, asks for the rate, and asks nothing of the TRN's shape.
        var uk = new FirstRunVm { Step = WizardStep.Entity, NameEn = "Thames Lettings Ltd", CountryShown = "United Kingdom", VatRegistered = false };
        using (BooksFile gb = CountryBooks(uk, "TLL", Path.Combine(forBooks, "gb-not-registered.books")))
        {
            // Outside the UAE the rate is typed as a percent. 20 becomes 2000 basis points, as the
            // check further down shows.
            var pending = new CompanyCardVm(gb, "TLL") { Registered = true, RegisteredFromText = "2025-04-06" };
            Check("outside the UAE the card uses setup's general words and no 5%",
                pending.RegisteredFromLabel == "Registered for VAT, GST or sales tax from"
                && pending.RegisterLabel == "Register from this date"
                && !pending.RegisterSays.Contains('%')
                && pending.NotRegisteredRule == "No tax will be charged. If you register later, record it under Settings, Company, from the date it took effect, with your rate.",
                pending.RegisterSays);
            (bool, string) asked = pending.Register();
            Check("...a rate is asked: none typed is refused with an example, and nothing added", !asked.Item1
                && asked.Item2.Contains("for example 5 or 20", StringComparison.Ordinal) && StandardRows(gb, "TLL") == 1, asked.Item2);
            pending.RateText = "0";
            // A rate of 0 is refused, because registering must add a rate above the nought row
            // setup already wrote.
            Check("...nought is refused too: a registration charges a rate", !pending.Register().Item1
                && StandardRows(gb, "TLL") == 1, "");
            pending.RateText = "20";
            asked = pending.Register();
            Check("...20% typed, no number given: registered, one dated 20% row, no TRN asked of its shape",
                asked.Item1 && StandardRows(gb, "TLL") == 2
                && gb.GetTaxRate("TLL", "SR", new DateOnly(2025, 4, 6)) is { RateBasisPoints: 2000 }
                && EntityOf(gb, "TLL").Trn is null, asked.Item2);
        }

        // The card corrects a recorded registration date. A date on or before the rate the books already
        // hold is refused in setup's own words, and the row moves with the date rather than being written twice.
        // An entry already posted from the new day is not changed, and the card says so. Once an entry is dated
        // on or after the recorded date, the date is locked, on the card and in the kernel.
        Console.WriteLine();
        Console.WriteLine("The Company page, correcting a recorded registration date (D-298, Morwen's MCQ 2026-11-05):");
        var corr = new FirstRunVm { Step = WizardStep.Tax, NameEn = "Quay Lettings LLC", VatRegistered = false };
        using (BooksFile books = CountryBooks(corr, "QLL", Path.Combine(forBooks, "uae-correct-date.books")))
        {
            var march = new DateOnly(2025, 3, 1);
            var february = new DateOnly(2025, 2, 1);
            // The correction tests start from a registration on 1 March made on this card. This is
            // the only kind that records a date that can be corrected.
            var card = new CompanyCardVm(books, "QLL") { Registered = true, Trn = "100123456700011", RegisteredFromText = "2025-03-01" };
            Check("D-298 setup: registered from 2025-03-01 on the card, one dated 5% row beside setup's nought row",
                card.Register() is { Item1: true } && StandardRows(books, "QLL") == 2
                && TaxRegistration.RegisteredFrom(books, "QLL") == march, "");

            var reopened = new CompanyCardVm(books, "QLL");
            Check("D-298: with no entry posted, the recorded date is correctable and the button says what it moves before the click",
                reopened is not null && reopened.CanCorrectDate && reopened.CorrectLockedRule is null
                && reopened.CorrectFromLabel == "Correct the VAT registration date"
                && reopened.CorrectSays.Contains("from 2025-03-01 to the date typed", StringComparison.Ordinal)
                && reopened.CorrectSays.Contains("no entry is dated on or after 2025-03-01", StringComparison.Ordinal),
                reopened.CorrectSays);

            // A correction with no date typed is refused in setup's words, and nothing moves.
            (bool, string) blank = reopened.CorrectDate();
            Check("D-298: no date typed: refused, saying how to type it, and nothing moved",
                !blank.Item1 && blank.Item2.StartsWith("Not corrected: Type the date", StringComparison.Ordinal)
                && TaxRegistration.RegisteredFrom(books, "QLL") == march, blank.Item2);

            // The same date again is no change: nothing in the books moves.
            reopened.CorrectFromText = "2025-03-01";
            blank = reopened.CorrectDate();
            Check("...the date already recorded: refused as no change",
                !blank.Item1 && blank.Item2.Contains("already recorded, 2025-03-01, so nothing was changed", StringComparison.Ordinal), blank.Item2);

            // A date on or before the rate the books already hold is refused, naming the day to choose after,
            // exactly as setup's own registration refuses it.
            reopened.CorrectFromText = "2018-01-01";
            blank = reopened.CorrectDate();
            Check("...on or before setup's nought row: refused, naming the day to choose after, and nothing moved",
                !blank.Item1 && blank.Item2.Contains("Choose a day after 2018-01-01", StringComparison.Ordinal)
                && books.GetTaxRate("QLL", "SR", march) is { RateBasisPoints: 500 }, blank.Item2);

            // One entry posted before the recorded day, then corrected: the row moves with the date (one row,
            // never twice), the books still charge nought from the day before and 5% from the day itself,
            // the audit log records the move, and the card says what changed, including that the posted
            // entry is not changed.
            new PostingEngine(books).Post(Entry("GATE-298-1", new DateOnly(2025, 2, 10)));
            Check("D-298: an entry dated before the recorded date leaves it correctable",
                new CompanyCardVm(books, "QLL").CanCorrectDate, "");
            // The audit count is taken before correcting. The move must be exactly one audited
            // write, and the kernel's refused move below must add none.
            long auditBefore = books.AuditCount();
            reopened.CorrectFromText = "2025-02-01";
            blank = reopened.CorrectDate();
            // No row may remain at the old 1 March date. The 5% row is moved, not copied, so there
            // are still two SR rows.
            Check("D-298: corrected to 2025-02-01: the 5% row moves with the date, setup's nought row stays, still two rows",
                blank.Item1 && StandardRows(books, "QLL") == 2 && TaxRegistration.RegisteredFrom(books, "QLL") == february
                && books.GetTaxRate("QLL", "SR", february) is { RateBasisPoints: 500, EffectiveFrom: var moved }
                && moved == february
                && books.GetTaxRate("QLL", "SR", february.AddDays(-1)) is { RateBasisPoints: 0 }
                && !books.GetTaxRates("QLL").Any(r => r.EffectiveFrom == march), blank.Item2);
            Check("...the card says what changed and names the entry already posted from the new day, which is not changed",
                blank.Item2.StartsWith("Corrected: registered from 2025-02-01, not 2025-03-01.", StringComparison.Ordinal)
                && blank.Item2.Contains("One entry already posted from that day was worked out without it and is not changed", StringComparison.Ordinal), blank.Item2);
            Check("...the move is one audited write, and a card opened afresh shows the corrected date",
                books.AuditCount() == auditBefore + 1 && new CompanyCardVm(books, "QLL").RegisteredShown == "Yes, from 2025-02-01", "");

            // Once an entry is dated on or after the recorded date (here GATE-298-1 itself): the field locks,
            // naming the reason in place of the button, and the kernel refuses the same move.
            var locked = new CompanyCardVm(books, "QLL") { CorrectFromText = "2025-04-01" };
            const string lockedSays = "D-298: an entry now dated on or after the recorded date locks it: no field, and the reason shown in its place";
            Check(lockedSays, !locked.CanCorrectDate && locked.CorrectLockedRule is { } reason
                && reason.StartsWith("This date can no longer be corrected: one entry is dated on or after 2025-02-01", StringComparison.Ordinal)
                && reason.Contains("never rewritten", StringComparison.Ordinal), locked.CorrectLockedRule ?? "none");
            blank = locked.CorrectDate();
            Check("...pressed anyway, it is refused with that reason, and nothing moves",
                !blank.Item1 && blank.Item2.StartsWith("Not corrected: This date can no longer be corrected", StringComparison.Ordinal)
                && TaxRegistration.RegisteredFrom(books, "QLL") == february
                && books.GetTaxRate("QLL", "SR", february) is { RateBasisPoints: 500 }
                && StandardRows(books, "QLL") == 2, blank.Item2);
            bool locking = false;
            // CorrectFrom is called directly, skipping the card. The lock must hold in the kernel
            // for any caller, and the refusal is expected as an InvalidOperationException.
            try { TaxRegistration.CorrectFrom(books, "QLL", new DateOnly(2025, 4, 1)); }
            catch (InvalidOperationException) { locking = true; }
            Check("...and the kernel refuses it too, so no screen can move a rate an entry was worked out on",
                locking && TaxRegistration.RegisteredFrom(books, "QLL") == february
                && books.AuditCount() == auditBefore + 1, "");
        }

        using (BooksFile books = BooksFile.Create(Path.Combine(forBooks, "demo-correct.books"), ScalePass))
        {
            DemoBooks.SeedDemoBooks(books);
            var card = new CompanyCardVm(books, "PCP");
            // Books registered at setup record no date, so there is nothing to correct, and the card says why.
            const string nothingToCorrect = "D-298: a registration made at setup has no recorded date, so nothing is offered to correct";
            // The demo books were registered at setup with a TRN and have no recorded date.
            // Nothing can be corrected, and CorrectLockedRule stays null because nothing is
            // locked.
            Check(nothingToCorrect, card is not null && !card.CanCorrectDate && card.CorrectLockedRule is null
                && card.RegisteredFrom is null
                && card.CorrectProblem() is { } reason && reason.StartsWith("No registration date is recorded", StringComparison.Ordinal), "");
        }

        // setup's not-registered note, in the UAE and in the general words elsewhere
        var f = new FirstRunVm();
        // A FirstRunVm with no country set gives the UAE note. Setting CountryShown to the United
        // Kingdom switches to the general wording.
        var abroad = new FirstRunVm { CountryShown = "United Kingdom" };
        string uaeNotRegistered = "No VAT will be charged. If you register later, record it under Settings, Company, from the date it took effect: GardeLia adds the 5% rate from that day.";
        string generalNotRegistered = "No tax will be charged. If you register later, record it under Settings, Company, from the date it took effect, with your rate.";
        Check("setup's not-registered note names Settings, Company, and no longer points at Master data, Tax rates",
            f.NotRegisteredRule == uaeNotRegistered
            && uaeNotRegistered.Contains("Settings, Company", StringComparison.Ordinal)
            && !uaeNotRegistered.Contains("Master data", StringComparison.Ordinal),
            uaeNotRegistered);
        Check("...in the general words outside the UAE, with no 5% and no VAT-only wording",
            abroad.NotRegisteredRule == generalNotRegistered
            && generalNotRegistered.Contains("Settings, Company", StringComparison.Ordinal)
            && !generalNotRegistered.Contains('%')
            && !generalNotRegistered.Contains("VAT", StringComparison.Ordinal),
            generalNotRegistered);
    }
}
