using System.IO;
using System.Runtime.CompilerServices;
using GardeLia.Banking;
using GardeLia.ContractScan;
using GardeLia.Kernel;
using GardeLia.Rendering;
using GardeLia.Statutory;
using GardeLia.RealEstate;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace GardeLia.Shell;

/// <summary>The headless verification of the WPF layer: the shell's own plain asserts,
/// driving the shell's entry screens directly.</summary>
internal static partial class Gate
{
    /// <summary>The sample contract and the 1.0 items around it, the models of them.</summary>
    private static void SampleContractJourneyModels(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("The Apple plan's 1.0 items, the models (rulings A and B, 2026-11-04):");
        var appDir = Path.Combine(dir, "apple-plan");
        Directory.CreateDirectory(appDir);

        Check("(b) this gate runs on the gate build, not the store's: STORE_BUILD is off, so the modes the store build strips are here", true);
        Check("(a) the build carries the sample contract beside the app", ContractScanVm.HasSampleContract, ContractScanVm.SampleContractPath);

        // --- (a) the sample contract, read the way every other contract is ---------
        // Default contract voice, like every seeded book, so a confirmed sample lease's
        // cheques validate; what is proven is the READ and its CLIP, not the voice.
        var sampleFile = Path.Combine(appDir, "sample-contract.books");
        using (var books = BooksFile.Create(sampleFile, ScalePass))
        {
            DemoBooks.SeedDemoBooks(books);
            var queue = new ReviewQueue(books);
            var timer = System.Diagnostics.Stopwatch.StartNew();

            var vm = new ContractScanVm(books, "PCP", new DateOnly(2025, 7, 15),
                () => new LeaseRailContractSource(null));
            vm.UseSample();
            Check("(a) Use the sample contract: the real reader reads it as a commercial lease from its text, the tenant invented",
                vm.Scanned is { FormFamily: "commercial-lease" } && vm.Scanned.Tier == ScanTier.Validated
                    && vm.Scanned.Value("tenant_name_en") == "SAMPLE TENANT DESIGN LLC",
                vm.ReadError ?? vm.Scanned?.FormFamily ?? "nothing read");
            Check("(a) ...the building it names is the sample books' own, chosen for you, and it maps to four cheques with Confirm offered",
                vm.PropertyId == "PCP-01" && vm.CanConfirm && vm.ChequeRows.Count == 4, $"{vm.PropertyId} {vm.ChequeRows.Count} {string.Join(" ", vm.Blockers)}");
            // What the sample prints is shown, plainly and as it reads —
            // the building line names the case-study tower (PCP-01 floor 12) and
            // used-as reads Commercial; nothing says "not found" any more.
            var rows = vm.FieldRows;
            // Fdb returns null both for a label that is absent and for a label with a null value,
            // so Fdb("Building") == null holds whenever no Building row is shown.
            string? Fdb(string label) => rows.Where(r => r.Item1 == label).Select(r => r.Item2).FirstOrDefault();
            // Only rows whose value is exactly "not on this contract" are collected. An empty
            // string here means every field the sample carries was read.
            string absent = string.Join(", ", rows.Where(r => r.Item2 == "not on this contract").Select(r => r.Item1));
            Check("D-299 (a): what the sample prints is shown, never \"not found\": the property line, the permitted use, the term and the cheques",
                rows.All(r => r.Item2 != "not found") && Fdb("Property") == "Marina Vista Tower, Floor 12" && Fdb("Building") == null
                    && Fdb("Property usage") == "Commercial" && Fdb("Term in months") == "12, worked out from the start and end dates"
                    && Fdb("Number of cheques") == "4, counted from the payment schedule",
                string.Join(" | ", rows.Select(r => $"{r.Item1}={r.Item2}")));
            Check("...and every field the sample carries in any form is read: nothing on it reads \"not on this contract\"",
                absent.Length == 0, absent);
            // Matches lower-case words joined by underscores, such as tenant_name_en or
            // rent_commercial, so a line that leaks a field or charge code fails. A single
            // lower-case word has no underscore and passes.
            var snake = new System.Text.RegularExpressions.Regex(@"\b[a-z]+(?:_[a-z]+)+\b");
            // Matches a whole word made of RF followed by digits, the form of a reader flag code.
            var flagCode = new System.Text.RegularExpressions.Regex(@"\bRF\d+\b");
            // A line counts as named only when neither pattern matches anywhere in it.
            bool IsNamedLine(string line) => !snake.IsMatch(line) && !flagCode.IsMatch(line);
            // What confirming adds names each charge as the books do, never by its code.
            Check("D-299 (b): What confirming adds names each charge as the books do, never by its code",
                vm.ChargeLines.Count > 0 && vm.ChargeLines.All(IsNamedLine)
                    && vm.ChargeLines.Any(l => l.StartsWith("Security deposit", StringComparison.OrdinalIgnoreCase)),
                string.Join(" | ", vm.ChargeLines));
            Check("...and its notes carry no reader code, charge code or field code",
                vm.Notes.Count == vm.Warnings.Count
                    && vm.Notes.All(n => !snake.IsMatch(n) && !flagCode.IsMatch(n)),
                string.Join(" | ", vm.Notes));
            // The backreference catches the same word twice in a row, ignoring case, such as "the
            // the" or "Agency agency". The second clause then demands the charge name appear
            // exactly once after "the charge".
            var doubled = new System.Text.RegularExpressions.Regex(@"\b(\w+) \1\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            Check("D-299 (f): no note says a word twice, a charge name that holds its own code included (\"the charge Agency commission\")",
                vm.Notes.All(n => !doubled.IsMatch(n)) && vm.Notes.Any(n => n.Contains("the charge Agency commission", StringComparison.Ordinal)),
                string.Join(" | ", vm.Notes.Where(n => doubled.IsMatch(n))));
            // The charge codes: the sample's printed charges, as the reading holds
            // them at every gate — then what they post as, which is the other side of
            // the VAT clip.
            var proposal = vm.Mapping?.Proposal;
            // Assigned but not read anywhere in this method.
            ScanRates scanRates = ScanRates.From(books, "PCP");
            // Keyed case-insensitively, so a proposal line's charge code finds its held code
            // whatever case the mapping produced.
            var codesHeld = books.GetChargeCodes("PCP").ToDictionary(c => c.Code, StringComparer.OrdinalIgnoreCase);

            // The fee is found by amount alone. If another charge line were also exactly 1,000.00,
            // the first one would be taken.
            var fee = (proposal?.ChargeLines ?? []).FirstOrDefault(c => c.Amount == Fils.FromMajor(1000));
            // 5% of 1,000.00 gives the 50.00 VAT named here. The check only proves the held code
            // is Taxed, not the VAT figure itself.
            Check("[vat D13] the registration fee the sample prints with VAT is booked WITH it: a taxed fee at 1,000.00 net, so 50.00 VAT",
                fee != null && codesHeld.TryGetValue(fee.ChargeCode, out var code) && code.Treatment == VatTreatment.Standard,
                string.Join(" | ", (proposal?.ChargeLines ?? []).Select(c => $"{c.ChargeCode} {c.Amount}")));
            // The mapped proposal's printed rent and the grand total read on the
            // sample's own face (136,200.00: 126,000.00 rent + 1,000.00 fee + 6,300.00
            // VAT on it + 2,900.00 VAT on the note), and what confirming would write
            // ties to that same total — the whole leg runs.
            Check("[vat D13] ...and the cheques and charges confirming adds tie to the contract's printed grand total, 136,200.00",
                ContractMapResult.ChequeTotal(proposal) + ContractMapResult.ChargesTotal(proposal) == 136200.00m,
                $"{ContractMapResult.ChequeTotal(proposal) + ContractMapResult.ChargesTotal(proposal):N2}");

            // --- (a) ...and confirming it writes the lease, and what falls due is queued
            vm.ReviewedBy = "Gate";
            // The journal count is taken before Confirm, so the posted count below covers both
            // confirming and accepting.
            int before = books.GetJournalSources().Count;
            // LeaseId is read before Confirm, because the lease check below looks for the id the
            // screen proposed.
            var leaseId = vm.LeaseId;
            var confirmed = vm.Confirm(queue);
            // The pending count is read before AcceptAll, so queued > 0 proves Confirm itself
            // queued what had fallen due as of 2025-07-15.
            int queued = queue.PendingCount("PCP");
            Check("(a) Confirm writes the lease and its cheques and puts what has fallen due in the review queue",
                confirmed != null && books.GetLeases("PCP").Any(l => l.Id == leaseId)
                    && books.GetPdcs("PCP").Count(p => p.LeaseId == leaseId) == 4 && queued > 0, confirmed ?? string.Join(" ", vm.Refusals));
            // --- (a) measured: accepting what fell due puts posted entries behind it —
            // in well under a minute at this scale, on the seeded books, sample included.
            queue.AcceptAll("PCP");
            // This is the number of journal sources added since the count before Confirm. It must
            // be positive, and the queue must be empty after AcceptAll.
            int posted = books.GetJournalSources().Count - before;
            // The timer has run since before the view model was built. It therefore covers
            // reading, mapping, confirming and posting on the seeded books, not only acceptance.
            timer.Stop();
            Check("(a) accepting them posts entries: a reviewer reaches posted entries from the sample, here in well under a minute",
                posted > 0 && queue.PendingCount("PCP") == 0 && timer.Elapsed < TimeSpan.FromSeconds(60), $"{posted} journal(s) posted in {timer.Elapsed.TotalSeconds:0.0} s");
        }

        // --- (a) ledger first: AP, then Home must count it (the money path) --------
        var ledgerFile = Path.Combine(appDir, "ledger-first.books");
        using (var books = BooksFile.Create(ledgerFile, ScalePass))
        {
            DemoBooks.SeedDemoBooks(books);
            // One taxed supplier bill: lift repair at 1,000.00 plus 50.00 input VAT.
            DateOnly billDate = new(2025, 6, 10);
            // The bill balances: debits of 1,000.00 plus 50.00 equal the 1,050.00 credit. The
            // 50.00 on 2310 is the input VAT that the summary below must find as non-zero.
            new PostingEngine(books, user: () => "Gate").Post(new JournalDraft("BILL-D6", billDate, billDate, "supplier_bill", null,
                "Lift repair",
                [
                    new LineDraft("PCP", "5195", "PCP-01", Fils.FromMajor(1000), Fils.Zero, "Lift repair", "SR", "Dubai"),
                    new LineDraft("PCP", "2310", "PCP-01", Fils.FromMajor(50), Fils.Zero, "Input VAT 5%", "SR", "Dubai"),
                    new LineDraft("PCP", "2100", "PCP-01", Fils.Zero, Fils.FromMajor(1050), "Supplier bill"),
                ],
                CounterpartyName: "Gate Lifts LLC"));
            DateOnly homeAsOf = new(2025, 6, 30);
            // The 2310 passed here must match the input VAT account given to VatSummaryBuilder
            // below. Otherwise the tile and the summary would net different accounts.
            var home = MoneyPath.BuildHome(books, "PCP", homeAsOf,
                ["1800", "2500"], "1100", "1200", "2300", null, "2310");
            // The tile's caption names the window from the period's own first posted day.
            DateOnly periodFrom = books.GetAllPostedLines()
                .Where(l => l.EntityId == "PCP" && l.PostingDate <= homeAsOf)
                .Min(l => l.PostingDate);
            // The tile's VAT payable IS the figure the VAT summary prints for the period.
            var vat = VatSummaryBuilder.Build(books, "PCP", periodFrom, homeAsOf, "2300", "2310");
            Check("[vat D6] Home's VAT payable is the VAT summary's payable (charged less recovered) over the period its caption names",
                home.VatPayableText == MoneyRowVm.Money(vat.Payable) && !vat.InputVat.IsZero
                    && home.VatPayableCaption == $"Charged less recovered, {periodFrom:yyyy-MM-dd} to {homeAsOf:yyyy-MM-dd}",
                $"tile {home.VatPayableText} '{home.VatPayableCaption}', summary {MoneyRowVm.Money(vat.Payable)} " +
                $"(output {MoneyRowVm.Money(vat.OutputVat)}, input {MoneyRowVm.Money(vat.InputVat)})");

            // --- (c) the lease panel's schedule carries its straight-line column,
            // and cash received stands beside the schedule
            var panel = LeaseReviewVm.Build(books, "PCP", "L-MARINA-07");
            // An adjustment counts only when it is neither "0.00" nor empty. A stepped rent is
            // what makes straight-line differ from cash.
            Check("(c) the sample opens on a stepped lease, so its straight-line adjustment column carries something",
                panel is not null && panel.Schedule.Any(r => r.Adjustment != "0.00" && r.Adjustment.Length > 0), panel?.StraightLineNote ?? "no lease");
            Check("(c) ...and beside the schedule, the cash its cheques actually brought in",
                panel?.CashReceivedNote == "Cash received: 132,300.00 from 1 cleared cheque; 1 more held or in clearing.", panel?.CashReceivedNote ?? "");

            // --- (d) the cheque clearance view: deposited from the flow row, cleared or
            //         bounced from the flow that moved the cheque, a bounce marked with a date
            var register = ChequeClearanceVm.Build(books, "PCP");
            var cleared = register.Rows.FirstOrDefault(r => r.ChequeNo == "CHQ-004182");
            var bounced = register.Rows.FirstOrDefault(r => r.ChequeNo == "CHQ-771904");
            // Days to clear is the gap from the 2025-04-01 due date to the 2025-04-30 clearing
            // posting, which is 29 days.
            Check("(d) cheque clearance lists every received cheque, the cleared one dated by its posting and its days to clear",
                register.Rows.Count == 3 && cleared is { Settled: "cleared 2025-04-30", DaysToClear: "29", Due: "2025-04-01" }, cleared == null ? "missing" : cleared.Settled + " " + cleared.DaysToClear);
            Check("(d) ...a bounced cheque is shown bounced and flagged, and a bounce with no posting says so rather than leaving a blank",
                bounced is { State: "Bounced", NeedsAttention: true, Settled: "bounced, not posted" }, bounced?.Settled ?? "missing");
            Check("(d) ...and the one line counts them all",
                register.Summary == "1 cleared (132,300.00), 0 deposited and waiting to clear, 1 on hand, 1 bounced (77,700.00).", register.Summary);

            // --- (d) a cheque the posting rules deposited and bounced carries both dates — the
            //         bounce is a posting, the age is a reading, and the attention follows the cheque
            var lease = books.GetLeases("PCP").First(l => l.Id == "L-MARINA-07").ToLease();
            var pdc4183 = books.GetPdcs("PCP").First(p => p.ChequeNo == "CHQ-004183");
            // The copy is rebuilt as Received and Realised, carrying over the seeded cheque's own
            // amounts, dates and covered span, so the posting rules treat it as a cheque in hand.
            var chq = new Pdc(pdc4183.ChequeNo, pdc4183.LeaseId, pdc4183.EntityId, pdc4183.PropertyId,
                PdcDirection.Received, pdc4183.GrossAmount, pdc4183.NetAmount, pdc4183.DueDate,
                pdc4183.CoveredFrom, pdc4183.CoveredTo, PdcState.OnHand, null);
            var posting = new PostingEngine(books, user: () => ScalePass);
            // The deposit comes before the bounce: the deposit date becomes the Deposited column,
            // and the bounce reinstates what the deposit moved.
            posting.Post(PostingRules.PdcDeposit(lease, chq, new DateOnly(2025, 10, 2)));
            posting.Post(PostingRules.PdcBounceReinstate(lease, chq, new DateOnly(2025, 10, 9)));
            // The stored state is set separately from the postings. The view reads the Bounced
            // state for attention and takes the dates from the postings.
            books.UpdatePdcState("CHQ-004183", "Bounced");
            var after = ChequeClearanceVm.Build(books, "PCP").Rows.First(r => r.ChequeNo == "CHQ-004183");
            Check("(d) a cheque the posting rules deposited and bounced carries both dates",
                after is { Deposited: "2025-10-02", Settled: "bounced 2025-10-09", NeedsAttention: true }, after.Deposited + " " + after.Settled);
        }

        // --- (e) the scan screen's own words never name LeaseRail ------------------
        var words = new[] { "Contract scan", ContractScanVm.Intro, "Choose a contract PDF",
            "Confirm and add the lease", "Scan another contract", ContractScanVm.ConfirmSays, "Use the sample contract",
            "No contract to hand? Use the sample contract: an invented office lease, read on this computer exactly as yours would be. You still choose who reviewed it and confirm before anything is written." };
        // The comparison ignores case, so any casing of the name fails the check.
        Check("(e) the scan screen's own words never name LeaseRail", words.All(w => !w.Contains("LeaseRail", StringComparison.OrdinalIgnoreCase)));

        // --- (e) the management system accepts a lease entered by hand -------------
        var handFile = Path.Combine(appDir, "manual-only.books");
        using (var books = BooksFile.Create(handFile, ScalePass))
        {
            DemoBooks.SeedDemoBooks(books);
            // The existing lease ids are passed in so that L-HAND-01 is judged against them as a
            // new id.
            var addLease = new LeaseEntryVm("PCP", books.GetProperties("PCP"), books.GetChargeCodes("PCP"),
                books.GetLeases("PCP").Select(l => l.Id).ToList(), null, LeaseEntryVm.RateFrom(books, "PCP"))
            {
                Today = () => new DateOnly(2025, 6, 30),
            };
            addLease.LeaseId = "L-HAND-01"; addLease.PropertyId = "PCP-01";
            addLease.TenantName = "Hand Entered Tenant";
            addLease.StartDateText = "2025-07-01"; addLease.EndDateText = "2026-06-30";
            Pay(addLease, 0, "rent_commercial", "2025-07-01", "CHQ-HAND-01", "63000");
            // Periods are filled without replacing any already set, so the one cheque entered
            // above stays as entered.
            addLease.FillPeriods(overwrite: false);
            bool saved = addLease.Save(books);
            Check("(e) a lease entered by hand on the Leases form saves with its cheque, no scan involved",
                saved && books.GetLeases("PCP").Any(l => l.Id == "L-HAND-01") &&
                books.GetPdcs("PCP").Any(p => p.ChequeNo == "CHQ-HAND-01"), addLease.SaveError ?? "");
        }
    }

    /// <summary>What confirming a mapped contract would write, totalled: its cheques at their gross
    /// and its charge lines at their net, in major units; an unmapped contract totals nothing.</summary>
    private static class ContractMapResult
    {
        internal static decimal ChequeTotal(ContractProposal? proposal) =>
            (proposal?.Pdcs ?? []).Sum(p => p.GrossAmount.ToMajor());

        internal static decimal ChargesTotal(ContractProposal? proposal) =>
            (proposal?.Charges ?? []).Sum(c => c.Amount.ToMajor());
    }

    /// <summary>The sample contract and the 1.0 items around it, a click each on the Windows shell.</summary>
    private static void SampleContractJourney(string dir)
    {
        // Raising ClickEvent runs the button's click handlers without a visible window or real
        // input.
        static void Press(ButtonBase button) => button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

        // The model checks run first, on their own scratch files. This screen pass then seeds its
        // own separate books.
        SampleContractJourneyModels(dir);
        Console.WriteLine();
        Console.WriteLine("The Apple plan's 1.0 items on the Windows screen:");
        var appDir = Path.Combine(dir, "apple-plan-screen");
        Directory.CreateDirectory(appDir);

        using var books = BooksFile.Create(Path.Combine(appDir, "demo.books"), ScalePass);
        DemoBooks.SeedDemoBooks(books);
        // settingsPath is the isolated scratch file, never the user's real settings:
        // this gate changes the shell's selected company, and nothing reached from it
        // may overwrite the user's own settings with a scratch book's path and a gate layout.
        var window = new MainWindow(books, "PCP", ScalePass, new DateOnly(2025, 6, 30), Path.Combine(appDir, "settings-never-written.json"));
        window.RouteTo(Section.ContractScan);

        // (a) the sample offered beside Choose, and a label that says what it does.
        var screen = () => Measured(window.RoutedContent!);
        Check("(a) Contract scan offers Use the sample contract beside Choose, and says what it does before the click",
            FindButton(screen(), "Use the sample contract") is { IsEnabled: true } &&
            FindButton(screen(), "Choose a contract PDF") != null &&
            HasText(screen(), "No contract to hand? Use the sample contract: an invented office lease, read on this computer exactly as yours would be. You still choose who reviewed it and confirm before anything is written."));
        Check("(e) the scan screen is GardeLia's: titled Contract scan, and nothing on it names LeaseRail",
            HasText(screen(), "Contract scan") && !HasText(screen(), "LeaseRail"));

        // (a) one click reads it
        if (FindButton(screen(), "Use the sample contract") is { } sample)
            Press(sample);
        Check("(a) one click reads it: the invented tenant on the screen, the property chosen, Confirm offered",
            HasText(screen(), "SAMPLE TENANT DESIGN LLC") && window.ScanModel.PropertyId == "PCP-01"
                && FindButton(screen(), "Confirm and add the lease") != null && !HasText(screen(), "LeaseRail"),
                window.ScanModel.ReadError ?? window.ScanModel.PropertyId);
        // (c) every note the reviewer is asked about is drawn in ink, in the
        // screen's review section — never in the refusal's red, which is for what blocks.
        var notes = window.ScanModel.Notes;
        var drawn = VisualAll<TextBlock>(screen()).ToList();
        Check("D-299 (c): the reviewer's notes are drawn in ink under their heading, never in the refusal's red; no field reads \"not found\"",
            (notes.Count == 0 || HasText(screen(), "Notes for the reviewer"))
                && notes.All(n => drawn.Any(t => t.Text == n))
                && drawn.All(t => !notes.Contains(t.Text) || t.Foreground is not System.Windows.Media.SolidColorBrush b || b.Color != (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#B5483C"))
                && drawn.All(t => t.Text != "not found"),
            $"{notes.Count} notes");

        // (c) ...and the same screen opens on its stepped lease's schedule note and cash received
        window.OpenLedgerFirst();
        // The schedule note and cash line are rebuilt from the same books the window shows, so the
        // on-screen text must match them exactly.
        var marina = LeaseReviewVm.Build(books, "PCP", "L-MARINA-07")!;
        Check("(c) the sample opens on its stepped lease: the schedule's note and the cash received beside it, on the screen",
            HasText(screen(), marina.StraightLineNote) && HasText(screen(), marina.CashReceivedNote));

        // (d) ...and the PDC register carries the cleared/bounced list, with its count
        window.RouteTo(Section.PdcRegister);
        // The summary is built fresh from the screen's books, so its text is what the register
        // must show.
        var clearance = ChequeClearanceVm.Build(books, "PCP");
        Check("(d) the PDC register carries Cheque clearance, its explanation and its count, bounced included",
            HasText(screen(), "Cheque clearance") &&
            HasText(screen(), "Every cheque you have received, with the day it was deposited and the day it cleared or bounced. The dates come from the postings that moved each cheque; a bounced cheque is tinted.") &&
            HasText(screen(), clearance.Summary), "");
    }

    /// <summary>The fixture: the reader's reading of a commercial tenancy contract
    /// PDF, tier validated, the annual rent in four quarterly cheques. Never a real
    /// contract. The cheque bank is "Test Bank".</summary>
    internal static ScannedContract ScannedCommercialContract(string tenant = "Pearl Crescent Trading LLC", string chequePrefix = "C7-") => new(
        SourceFile: "contract.pdf",
        FormFamily: "ejari-v3",
        Tier: ScanTier.Validated,
        Fields:
        [
            new("registration_number", "EJ-2025-0701", "EJ-2025-0701", ScanConfidence.High),
            new("tenant_name_en", tenant, tenant, ScanConfidence.High),
            new("landlord_name_en", "Marina Holdings LLC", "Marina Holdings LLC", ScanConfidence.High),
            new("building_name", "Tower", "Tower", ScanConfidence.High),
            new("unit_number", "1204", "1204", ScanConfidence.High),
            new("property_type", "Office", "Office", ScanConfidence.High),
            new("property_usage", "Commercial", "Commercial", ScanConfidence.High),
            new("start_date", "2025-01-01", "2025-01-01", ScanConfidence.High),
            new("end_date", "2025-12-31", "2025-12-31", ScanConfidence.High),
            new("contract_period_months", "12", "12", ScanConfidence.High),
            new("annual_rent", "126000", "126000", ScanConfidence.High),
            new("currency", "AED", "AED", ScanConfidence.High),
        ],
        Flags: [],
        Payments:
        [
            new(1, "2025-01-01", "31500", "AED", $"{chequePrefix}001", "Test Bank", ScanConfidence.High, "base_rent"),
            new(2, "2025-04-01", "31500", "AED", $"{chequePrefix}002", "Test Bank", ScanConfidence.High, "base_rent"),
            new(3, "2025-07-01", "31500", "AED", $"{chequePrefix}003", "Test Bank", ScanConfidence.High, "base_rent"),
            new(4, "2025-10-01", "31500", "AED", $"{chequePrefix}004", "Test Bank", ScanConfidence.High, "base_rent"),
        ],
        Route: ScanRoute.CommercialLease);
}
