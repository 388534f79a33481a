using System.IO;
using System.Globalization;
using System.Text.Json;
using GardeLia.Kernel;
using GardeLia.RealEstate;
using GardeLia.Rendering;

namespace GardeLia.Shell;

/// <summary>
/// The shell's self-check gate: each step makes an observation and asserts it through Check.
/// </summary>
internal static partial class Gate
{
    /// <summary>The free tier's five-lease limit and the licence.</summary>
    private static void FreeTierLimit(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("The free tier's lease limit and the licence (A4.2, A4.3, B7; D-212):");

        var today = new DateOnly(2026, 9, 25);

        static Lease End(string id, string from, int months)
            => new(id, "E1", "P-TOWER", "T", LeaseType.CommercialStandard, DateOnly.Parse(from, CultureInfo.InvariantCulture),
                [new RentSegment(months, Fils.FromMajor(5000m))]);

        // The edge lease runs a year from 26 Sep 2025, so its last day is today.
        var current = End("L-RUN", "2026-01-01", 12);
        // This lease ends on 2024-12-31, well before today, so it is active only when a cheque or
        // a part-posted recognition is passed in.
        var ended = End("L-END", "2024-01-01", 12);
        var expiringToday = End("L-EDGE", "2025-09-26", 12);
        // Running 2026-01-01 for twelve months, this lease ends on 2026-12-31, after today.
        Check("a lease whose term has not ended is active", LeaseCap.IsActive(current, today, 0, 0), "");
        // The end date is inclusive: 2025-09-26 plus twelve months ends on 2026-09-25, which is
        // today, so the lease counts today and stops counting on 2026-09-26.
        Check("a lease on its last day is still active, and the day after it is not",
            expiringToday.EndDate == today
            && LeaseCap.IsActive(expiringToday, today, 0, 0) && !LeaseCap.IsActive(expiringToday, today.AddDays(1), 0, 0),
            $"{expiringToday.EndDate}");
        Check("an ended lease with nothing outstanding is not active, so it never needs deleting",
            !LeaseCap.IsActive(ended, today, 0, 0), "");
        Check("an ended lease with a cheque still in play is active",
            LeaseCap.IsActive(ended, today, standingRecognitions: 0, openCheques: 1), "");
        // Seven of twelve months posted leaves five still to post, so the lease stays in play
        // after its term.
        Check("an ended lease whose recognition is part-posted is active",
            LeaseCap.IsActive(ended, today, standingRecognitions: 7, openCheques: 0), "");
        Check("an ended lease whose recognition is fully posted is not",
            !LeaseCap.IsActive(ended, today, standingRecognitions: 12, openCheques: 0), "");
        // Both the enum and its stored text form are checked, because states read back from the
        // book arrive as strings; unknown text must count as closed.
        Check("the cheque states in play are on hand, deposited and bounced, and no others",
            LeaseCap.IsOpenCheque(PdcState.OnHand.ToString()) && LeaseCap.IsOpenCheque(PdcState.Deposited.ToString())
            && LeaseCap.IsOpenCheque("Bounced")
            && !LeaseCap.IsOpenCheque(PdcState.Cleared.ToString()) && !LeaseCap.IsOpenCheque(PdcState.Replaced.ToString())
            && !LeaseCap.IsOpenCheque(PdcState.Returned.ToString())
            && !LeaseCap.IsOpenCheque("nonsense"), "");

        // The free tier in a real book, on a machine that has never had an answer.
        var books = LeaseBooks(dir, "free-tier.books");
        try
        {
            // A year's lease on the tower from the given day, its rent on one cheque named after it,
            // under the licence given and on the given day.
            LeaseEntryVm Entry(DateOnly on, string id, string from, string customer, EntitlementView licence)
            {
                LeaseEntryVm e = new("E1", books.GetProperties("E1"), books.GetChargeCodes("E1"),
                    books.GetLeases("E1").Select(l => l.Id).ToList(), null, LeaseEntryVm.RateFrom(books, "E1"))
                    { Licence = () => licence, Today = () => on };
                // The start text must be in yyyy-MM-dd form, or ParseExact throws. The end date is
                // one day short of a year later, so a start of 2026-06-01 gives an end of
                // 2026-05-31 in the next year.
                DateOnly open = DateOnly.ParseExact(from, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                e.LeaseId = id;
                e.PropertyId = "P-TOWER";
                e.TenantName = customer;
                e.StartDateText = from;
                e.EndDateText = open.AddMonths(12).AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                Pay(e, 0, "rent_commercial", from, $"CHQ-{id}", "63000");
                e.FillPeriods(false);
                return e;
            }

            // Lease L-n, starting on the first of month n + 1 of 2026: null when it saved, else why not.
            string? CapsSaveLease(DateOnly on, int n, EntitlementView licence)
            {
                LeaseEntryVm e = Entry(on, $"L-{n}", $"2026-{n + 1:00}-01", customer: "T", licence);
                return e.Save(books) ? null : e.SaveError ?? "refused";
            }

            // A machine with no answer and nothing saved is the free tier.
            var free = EntitlementView.FreeTier;
            // Five leases starting 2026-02-01 through 2026-06-01, all still in term on 2026-09-25,
            // so each is active and all five must fit under the free tier.
            int saved = Enumerable.Count(Enumerable.Range(1, 5),
                n => CapsSaveLease(today, n, free) is null);
            Check($"the free tier saves five active leases", saved == 5
                && LeaseCap.ActiveLeaseIds(books, "E1", today).Count == 5, $"{saved} saved");

            // The sixth starts 2026-06-01 and is still in term, so it would make six active
            // leases; the refusal text must name that count and point to About, where the purchase
            // is offered.
            var refused = Entry(today, "L-6", "2026-06-01", customer: "T", free);
            bool wasRefused = !refused.Save(books)
                && refused.CapReached && refused.SaveError?.Contains("would make 6", StringComparison.Ordinal) == true
                && refused.SaveError?.Contains("About", StringComparison.Ordinal) == true;
            Check("a sixth active lease is refused, with the purchase prompt A4.2 asks for",
                wasRefused, refused.SaveError ?? "saved");
            // The refusal must leave the book untouched, so no lease with this id may be found
            // afterwards.
            Check("...and the refusal writes nothing",
                Enumerable.All(books.GetLeases("E1"), l => l.Id != "L-6"), "");

            // A lease that has already run out of term is history being recorded, not a
            // sixth lease being opened - it is not refused.
            var back = Entry(today, "L-OLD", "2023-01-01", customer: "T", free);
            Check("a lease that ended before it was entered is not refused at the limit, so history can be recorded",
                back.Save(books) && !back.CapReached, back.SaveError ?? "");

            // The back-dated one comes with its schedule cheque on hand, and an on-hand
            // cheque is still money in play, so the lease counts until that cheque clears.
            Check("...its own cheque, entered on hand from the schedule, keeps it counting until it clears",
                LeaseCap.ActiveLeaseIds(books, "E1", today).Contains("L-OLD"), "");
            // Clearing the cheque that came with the lease's own schedule is what lets a
            // back-dated lease stop counting.
            books.UpdatePdcState("CHQ-L-OLD", "Cleared");
            Check("...and once that cheque has cleared it no longer counts",
                !LeaseCap.ActiveLeaseIds(books, "E1", today).Contains("L-OLD"), "");

            // ...and an expired lease with a cheque on hand keeps counting.
            books.AddPdc(new PdcMaster("CHQ-OLD", "L-OLD", "E1", "P-TOWER", "Received",
                Fils.FromMajor(5000m), Fils.FromMajor(5000m),
                DateOnly.Parse("2023-12-01", CultureInfo.InvariantCulture),
                DateOnly.Parse("2023-12-01", CultureInfo.InvariantCulture),
                DateOnly.Parse("2023-12-31", CultureInfo.InvariantCulture),
                PdcState.OnHand.ToString()));
            Check("an ended lease with a cheque on hand counts toward the five",
                LeaseCap.ActiveLeaseIds(books, "E1", today).Contains("L-OLD"), "");
            books.UpdatePdcState("CHQ-OLD", "Cleared");
            Check("once the cheque clears it stops counting",
                !LeaseCap.ActiveLeaseIds(books, "E1", today).Contains("L-OLD"), "");

            // ...one with recognition part-posted keeps counting while any month remains
            var resumed = ReMasters.ToLease(books.GetLeases("E1").Single(l => l.Id == "L-OLD"));
            // Posting the first straight-line month makes recognition part-posted, so the ended
            // lease counts again until it is reversed.
            var posting = new PostingEngine(books);
            var oldFirstMonth = StraightLineEngine.Generate(resumed)[0];
            long postId = posting.Post(PostingRules.RecogniseCash(resumed, oldFirstMonth));
            Check("an ended lease whose recognition is part-posted counts again",
                LeaseCap.ActiveLeaseIds(books, "E1", today).Contains("L-OLD"), "");
            // Reversing the only recognition brings the standing count back to zero, which the
            // next check relies on.
            posting.Reverse(postId, oldFirstMonth.Month, "gate: undo the only recognition");

            // ...and one whose only recognition was REVERSED back to zero does not.
            Check("...and a reversed recognition is not a posted one",
                !LeaseCap.ActiveLeaseIds(books, "E1", today).Contains("L-OLD")
                && books.StandingJournalsBySource("rent_recognition").GetValueOrDefault("L-OLD", 0) == 0, "");

            // Under GardeLia Real Estate the limit does not bind
            var real = new EntitlementView(new HashSet<string> { "caps.remove" }, EntitlementSource.Live);
            // A live grant of "caps.remove" lifts the limit, so the same L-6 refused above now
            // saves.
            var unlimited = Entry(today, "L-6", "2026-06-01", customer: "T", real);
            Check("with GardeLia Real Estate the sixth lease saves", unlimited.Save(books), unlimited.SaveError ?? "");
            // The same grants read from the saved licence instead of a live answer must also lift
            // the limit, so an offline user keeps what was bought.
            var seventh = Entry(today, "L-7", "2026-06-01", customer: "T",
                new EntitlementView(real.Grants, EntitlementSource.LastKnownGood));
            Check("...and so does a seventh on a saved licence, offline (D-27)", seventh.Save(books), seventh.SaveError ?? "");

            // The licence service, against a fake store
            string licence = Path.Combine(dir, "licence", "entitlement.lkg.json");
            // Starting unreachable with no saved file is the never-answered machine; the steps
            // below change Reachable and Owned on this one store in order, so their sequence
            // matters.
            var store = new GateStore { Reachable = false };
            var service = new LicenceService(store, licence);

            var never = service.RefreshAsync().GetAwaiter().GetResult();
            Check("a machine that never had an answer runs the free tier, with no notice",
                never.Source == EntitlementSource.NeverKnown && !never.CapsRemoved && never.Notice is null, "");

            store.Reachable = true;
            var bought = service.BuyAsync().GetAwaiter().GetResult();
            Check("a purchase lifts the limit at once and says so",
                bought.View.CapsRemoved && bought.View.Source == EntitlementSource.Live
                && bought.Message.Contains("active", StringComparison.Ordinal), bought.Message);
            Check("the live answer is saved in app-private storage", File.Exists(licence), "");

            store.Reachable = false;
            // A new service reads only the file written by the purchase, because the store is now
            // unreachable.
            var offline = new LicenceService(store, licence).RefreshAsync().GetAwaiter().GetResult();
            Check("offline, the saved licence is honoured, with the quiet notice (D-27)",
                offline.CapsRemoved && offline.Source == EntitlementSource.LastKnownGood && offline.Notice is not null, "");

            // However old it is.
            var savedLicence = JsonSerializer.Deserialize<SavedLicence>(File.ReadAllText(licence))!;
            // The saved answer is back-dated three years to show there is no expiry on a saved
            // licence.
            savedLicence.VerifiedUtc = DateTime.UtcNow.AddYears(-3);
            File.WriteAllText(licence, JsonSerializer.Serialize(savedLicence));
            Check("however old the saved answer is (three years here)",
                new LicenceService(store, licence).RefreshAsync().GetAwaiter().GetResult().CapsRemoved, "");

            // A machine with no store account cannot know the buyer does not own it
            var inert = new LicenceService(new NoStore("Gate", "not installed by a store"), licence);
            // A copy with no store cannot learn ownership either way, so it must keep the saved
            // grant rather than fall back to the free tier.
            Check("a copy no store installed is unreadable, never 'not owned', so it keeps the saved licence",
                inert.RefreshAsync().GetAwaiter().GetResult().CapsRemoved, "");

            // ...but a LIVE answer of owns=false overwrites it: a refund must take effect
            store.Reachable = true;
            // With ownership cleared and the store reachable, the next refresh is a live "not
            // owned" answer, which must replace the saved grant.
            store.Owned.Clear();
            var refunded = new LicenceService(store, licence).RefreshAsync().GetAwaiter().GetResult();
            // Saved() reads only the file, so this shows the refund was written to it and survives
            // an offline restart.
            var restarted = new LicenceService(new NoStore("Gate", "offline"), licence).Saved();
            Check("a live 'not owned' (a refund) overwrites the saved licence, and an offline restart keeps that",
                !refunded.CapsRemoved && refunded.Source == EntitlementSource.Live && !restarted.CapsRemoved, "");

            // Restore on an account that owns nothing.
            var no = new LicenceService(store, licence).RestoreAsync().GetAwaiter().GetResult();
            Check("Restore on an account that owns nothing says so and leaves the free tier",
                !no.View.CapsRemoved && no.Message.Contains("has not bought", StringComparison.Ordinal), no.Message);
            // From here every purchase on this store is cancelled, so the buy below must leave the
            // free tier in place.
            store.OnPurchase = StoreOutcome.Cancelled;
            var declined = new LicenceService(store, licence).BuyAsync().GetAwaiter().GetResult();
            Check("a cancelled purchase changes nothing and says nothing was bought",
                !declined.View.CapsRemoved && declined.Message == "Nothing was bought.", declined.Message);

            // A damaged saved licence must read as no licence, not a crash
            File.WriteAllText(licence, "{ not json !!");
            Check("a damaged saved licence is the free tier, never a crash",
                new LicenceService(new NoStore("Gate", "offline"), licence).Saved() == EntitlementView.FreeTier, "");

            // The hot path reads the licence once, not on every keystroke
            store.Reads = 0;
            var once = new LicenceService(store, licence).RefreshAsync().GetAwaiter().GetResult();
            // CheckNew takes the resolved flag, not the service, so the loop itself cannot reach
            // the store.
            for (int i = 0; i < 1000; i++) LeaseCap.CheckNew(books, "E1", current, today, 0, once.CapsRemoved);
            Check("a thousand limit checks make no store call beyond the one that resolved the licence",
                store.Reads == 1, $"{store.Reads} reads");

            Check("About's store line no longer calls the Mac purchase unbuilt",
                AboutVm.NetworkTouchpointsOn(true).All(t => !t.Contains("purchase is not built", StringComparison.Ordinal)),
                AboutVm.NetworkTouchpointsOn(true)[0]);
        }
        finally { books?.Dispose(); }
    }

    /// <summary>Whole-app formatting is one service consumed by both platforms.</summary>
    private static void Formats()
    {
        Console.WriteLine();
        Console.WriteLine("Display formats (A6.4) and the O8 glyph fallback:");

        // 123_456_789 fils is 1,234,567.89 at two decimals, the value every amount check below
        // expects.
        var amount = new Fils(123_456_789);

        var grouped = new DisplayFormat(new AppSettings { GroupDigits = true });
        var flat = new DisplayFormat(new AppSettings { GroupDigits = false });
        Check("digit grouping on", grouped.Amount(amount) == "1,234,567.89", grouped.Amount(amount));
        Check("digit grouping off", flat.Amount(amount) == "1234567.89", flat.Amount(amount));

        // With a comma decimal, grouping switches to dots, giving 1.234.567,89 rather than a mix
        // of the two.
        var comma = new DisplayFormat(new AppSettings { DecimalSeparator = DecimalSeparator.Comma });
        Check("a comma-decimal locale swaps BOTH separators, not just one",
            comma.Amount(amount) == "1.234.567,89", comma.Amount(amount));

        // Day 9 and month 3 differ, so day-first 09/03/2025 and month-first 03/09/2025 cannot be
        // confused.
        var date = new DateOnly(2025, 3, 9);
        Check("ISO dates", new DisplayFormat(new AppSettings()).Date(date) == "2025-03-09", "");
        Check("day-first dates", new DisplayFormat(new AppSettings { DateOrder = DateOrder.DayMonthYear })
            .Date(date) == "09/03/2025", "");
        Check("month-first dates", new DisplayFormat(new AppSettings { DateOrder = DateOrder.MonthDayYear })
            .Date(date) == "03/09/2025", "");

        // ISO codes and symbols, with the code as the guaranteed-renderable fallback
        var withGlyph = new DisplayFormat(new AppSettings { CurrencyDisplay = CurrencyDisplay.IsoCode }, _ => true);
        Check("with ISO codes selected, the code is shown",
            withGlyph.Currency("AED") == "AED", "");

        var symbols = new AppSettings { CurrencyDisplay = CurrencyDisplay.Symbol };
        Check("with symbols selected and the glyph present, the symbol is shown",
            new DisplayFormat(symbols, _ => true).Currency("AED") == DisplayFormat.SymbolFor("AED"), "");
        Check("O8: with symbols selected and the glyph MISSING, it falls back to the ISO code",
            new DisplayFormat(symbols, _ => false).Currency("AED") == "AED", "");
        // XYZ has no symbol, so the code is shown even when every glyph is reported present.
        Check("an unknown currency has no symbol to fall back from",
            new DisplayFormat(symbols, _ => true).Currency("XYZ") == "XYZ", "");

        GlyphFallback();

        // Which export artifacts follow the display settings.
        Check("CSV never follows display settings (it is a data feed)",
            !ExportPolicy.FollowsDisplaySettings(ExportArtifact.Csv), "");
        Check("plain xlsx never follows display settings (invariant typed values)",
            !ExportPolicy.FollowsDisplaySettings(ExportArtifact.PlainXlsx), "");
        Check("formatted xlsx and PDF do follow display settings",
            ExportPolicy.FollowsDisplaySettings(ExportArtifact.FormattedXlsx)
            && ExportPolicy.FollowsDisplaySettings(ExportArtifact.Pdf), "");
        // More than twenty characters is the minimum taken as a real sentence; every value of the
        // enum is covered, so a new artifact without one fails here.
        Check("every export artifact has the sentence A6.4 requires the dialog to show",
            Enumerable.All(Enum.GetValues<ExportArtifact>(), a => ExportPolicy.Describe(a).Length > 20), "");
    }

    // A cheque row for the register checks
    private static PdcRowVm Pdc(string chequeNo, string state, bool needsAttention) => new()
    {
        ChequeNo = chequeNo,
        Due = "2025-05-01",
        Lease = "L-1",
        Property = "P-1",
        Direction = "Received",
        Covers = "2025-05-01 to 2026-04-30",
        Gross = "77,700.00",
        State = state,
        NeedsAttention = needsAttention,
    };

    /// <summary>Every journal in the app posts on the DATE SHOWN, not on today.</summary>
    private static void JournalDatesAreRead(BooksFile books, string entityId)
    {
        var accounts = books.GetAccounts(entityId);
        var properties = books.GetProperties(entityId).Select(p => p.Id).ToList();

        // Loosely typed dates such as 2025-3-7 are padded to yyyy-MM-dd; text that does not parse
        // is handed over unchanged, so the form itself must reject it.
        JournalEntryVm Entry(string dateText)
        {
            JournalEntryVm vm = new(entityId, accounts, properties)
            {
                DocNo = "JV-TEST", Description = "Back-dated rent accrual",
                PostingDateText = DateOnly.TryParseExact(dateText, "yyyy-M-d", out var d) ? d.ToString("yyyy-MM-dd") : dateText,
            };
            // The first line is committed before the second is filled, so the second line slot
            // exists. Together they form a balanced 100.00 debit and 100.00 credit pair on
            // overhead.
            vm.Lines[0].AccountCode = ThrowawayDebit;
            vm.Lines[0].PropertyId = "__OVERHEAD__";
            vm.Lines[0].DebitText = "100.00";
            vm.CommitLine();
            vm.Lines[1].AccountCode = "4100";
            vm.Lines[1].PropertyId = "__OVERHEAD__";
            vm.Lines[1].CreditText = "100.00";
            return vm;
        }

        var when = Entry("2025-03-17");
        long? posted = when.Post(books);

        // The ledger holds the date the form was given.
        var line = posted is { } id
            ? books.GetAllPostedLines().FirstOrDefault(l => l.JournalId == id) : null;
        Check("a back-dated journal posts on the date typed, not on today",
            line is not null && line.PostingDate == new DateOnly(2025, 3, 17),
            line is not null ? line.PostingDate.ToString("yyyy-MM-dd") : when.PostError ?? "did not post");

        // ...and a date the form cannot read must be REFUSED there and then, not defaulted
        // to today.
        var garbled = Entry("the 17th");
        // The form must report "is not a date" and post nothing, instead of posting on today.
        Check("a date the form cannot read is REFUSED rather than defaulted to today",
            !garbled.Post(books).HasValue
            && garbled.Problems().Any(p => p.Message.Contains("is not a date", StringComparison.Ordinal)),
            garbled.PostError ?? "it posted");

        // An empty date is not a date either, and says its own thing rather than "is not a date".
        var empty = Entry("");
        // An empty date gets the "needs a date" wording, so the two refusals can be told apart.
        Check("an empty date is refused with its own sentence",
            !empty.Post(books).HasValue
            && empty.Problems().Any(p => p.Message.Contains("needs a date", StringComparison.Ordinal)),
            empty.PostError ?? "it posted");
    }

    /// <summary>
    /// A document number, once used, advances the series, and a hand-typed number from an
    /// older file does not break it.
    /// </summary>
    private static void DocumentSeriesAdvances(BooksFile books, string entityId)
    {
        string first = books.NextDocumentNumber("JV");
        PostOneLiner(books, entityId, first);

        string second = books.NextDocumentNumber("JV");
        Check("the series ADVANCES once a number is used, so two journals cannot share one",
            second != first, $"{first} then {second}");
        Check("...and it advances by exactly one, in a sortable fixed-width form",
            Series(second) == Series(first) + 1 && second.Length == first.Length, $"{first} -> {second}");

        PostOneLiner(books, entityId, second);
        // JV-OPENING has no number after its dash, so Series gives -1 for it; the series must
        // continue from the second number and ignore it.
        PostOneLiner(books, entityId, "JV-OPENING");
        string third = books.NextDocumentNumber("JV");
        Check("a hand-typed number from an older file does not break the series",
            Series(third) == Series(second) + 1, $"{second} then JV-OPENING -> {third}");
    }

    /// <summary>The number after a document number's last dash, or -1 when it is not one.</summary>
    private static int Series(string docNo)
    {
        // The text after the last dash is parsed; with no dash, LastIndexOf returns -1 and the
        // whole string is parsed, and a non-numeric tail gives -1.
        return int.TryParse(docNo.AsSpan(docNo.LastIndexOf('-') + 1), out int number)
            ? number : -1;
    }

    /// <summary>A live one-line journal on a named document number - consumes a number.</summary>
    private static void PostOneLiner(BooksFile books, string entityId, string docNo)
    {
        var day = new DateOnly(2025, 6, 30);
        string g = ThrowawayDebit;
        // A balanced pair of 100 fils each way, so the posting is accepted and uses up the
        // document number.
        var lines = new[]
        {
            new LineDraft(entityId, g, "__OVERHEAD__", new Fils(100), Fils.Zero, "dr"),
            new LineDraft(entityId, "4100", "__OVERHEAD__", Fils.Zero, new Fils(100), "cr"),
        };
        new PostingEngine(books).Post(new JournalDraft(docNo, day, day, "manual", null, "Consumes a number", lines));
    }

    /// <summary>
    /// A reversal names the counterparty of the entry it reverses, and names none
    /// when the original named none.
    /// </summary>
    private static void ReversalKeepsItsParty(BooksFile books, string entityId)
    {
        var engine = new PostingEngine(books);
        long id = engine.Post(TwoLiner(entityId, "JV-PARTY", "Posted against a party") with
        {
            CounterpartyName = "Vertex Elevator Services LLC",
        });
        // The reversal is posted on a later date than the original, which was 2025-07-31.
        long reversal = engine.Reverse(id, new DateOnly(2025, 8, 2), "wrong supplier");

        // ...one ledger, one spelling of one party
        Check("a reversal names the same counterparty as the entry it reverses, so both sit under one party",
            books.GetJournal(reversal)?.Counterparty == "Vertex Elevator Services LLC"
            && books.GetJournal(id)?.Counterparty == "Vertex Elevator Services LLC",
            $"reversal '{books.GetJournal(reversal)?.Counterparty ?? "none"}', original '{books.GetJournal(id)?.Counterparty ?? "none"}'");

        // ...and a party-less original still reverses party-less, naming none rather than
        // inventing one.
        long plain = engine.Post(TwoLiner(entityId, "JV-NOPARTY", "Posted against nobody"));
        // This is the control case: an original with no party must reverse with a null
        // counterparty.
        long plainReversal = engine.Reverse(plain, new DateOnly(2025, 8, 2), "control");
        Check("control: reversing an entry with no party names none, rather than inventing one",
            books.GetJournal(plainReversal)?.Counterparty is null,
            books.GetJournal(plainReversal)?.Counterparty ?? "none");
    }

    private static JournalDraft TwoLiner(string entityId, string docNo, string description)
    {
        var day = new DateOnly(2025, 7, 31);
        string g = ThrowawayDebit;
        // Unlike PostOneLiner, this passes the document number as the reference too, and each side
        // is 10000 fils so it balances.
        return new JournalDraft(docNo, day, day, "manual", docNo, description,
        [
            new LineDraft(entityId, g, "__OVERHEAD__", new Fils(10000), Fils.Zero, description),
            new LineDraft(entityId, "4100", "__OVERHEAD__", Fils.Zero, new Fils(10000), description),
        ]);
    }

    /// <summary>
    /// Every count reads entity "RE"; a kind not listed counts zero.
    /// </summary>
    private static int CountOf(BooksFile books, MasterKind kind) => kind switch
    {
        MasterKind.Account => books.GetAccounts("RE").Count,
        MasterKind.Property => books.GetProperties("RE").Count,
        MasterKind.BankAccount => books.GetBankAccounts("RE").Count,
        MasterKind.ChargeCode => books.GetChargeCodes("RE").Count,
        MasterKind.TaxRate => books.GetTaxRates("RE").Count,
        _ => 0,
    };

    /// <summary>
    /// Key columns get values with a gate prefix so they cannot clash with sample rows; any column
    /// not listed uses its own Example.
    /// </summary>
    private static string ExampleFor(MasterKind kind, MasterColumn column) => (kind, column.Header) switch
    {
        (MasterKind.Account, "Account code") => "9911",
        (MasterKind.Property, "Property code") => "GATE-P1",
        (MasterKind.BankAccount, "Bank account code") => "GATE-B1",
        (MasterKind.BankAccount, "Posts to account") => "1100",
        (MasterKind.ChargeCode, "Charge code") => "GATECHG",
        (MasterKind.ChargeCode, "Posts to account") => "4100",
        _ => column.Example,
    };

    private static ManualDoc? ManualShipsAndReads()
    {
        var doc = ManualDoc.Beside(ManualHome);
        Check("the manual is where the built app reads it, so the app ships with it", doc is not null, $"no manual/ tree under {ManualHome}");
        // Without the manual every later check would fail for the same reason, so it stops here
        // and returns null.
        if (doc is null) return null;

        // The copy the build carries must match the manual in the repository.
        ShippedManualMatchesTheRepo(doc.Root);

        // At least twelve chapters must parse, so a truncated or partly copied tree fails.
        Check($"it parsed into chapters ({doc.Chapters.Count})", doc.Chapters.Count >= 12,
            string.Join(", ", doc.Chapters.Select(c => c.FileName)));
        Check("every line of the manual is a construct the renderers can draw", doc.Unsupported.Count == 0,
            string.Join("; ", doc.Unsupported.Take(6)));

        // Part of a word must find it.
        var hits = doc.Search("reconcil", 60);
        Check($"searching part of a word finds it across chapters ({hits.Count} hits)",
            hits.Count > 0 && hits.Select(h => h.ChapterIndex).Distinct().Count() > 1,
            $"{hits.Select(h => h.ChapterIndex).Distinct().Count()} chapters");
        // A term absent from the manual guards against a search that matches everything.
        Check("...and a term the manual does not contain finds nothing", doc.Search("zzzquux", 60).Count == 0, "");

        // A hit is addressable: chapter and heading, ready for the search screen's rows.
        Check("...and a hit carries the chapter and the heading it was found under, not just the words",
            hits.All(h => h.ChapterTitle.Length > 0 && h.Heading.Length > 0), "");

        return doc;
    }
}
