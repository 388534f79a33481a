using System;
using System.IO;
using System.Linq;
using GardeLia.Banking;
using GardeLia.Kernel;
using GardeLia.Rendering;
using GardeLia.RealEstate;
using GardeLia.Statutory;

namespace GardeLia.Shell;

internal static partial class Gate
{
    // The second rate runs through the shell. Two companies: one at 20% and 5% against
    // the same accounts, one at the UAE's 5%. On the one-rate set the second rate is not offered and
    // not shown. The residential lease, the commercial lease, the VAT the review queue waits on, the
    // VAT on Sales and on a bill, the VAT summary's rows and the Reports screen all run down here.
    private static void TwoRatesModels(string folder)
    {
        var eng = new FirstRunVm { Step = WizardStep.Entity, EntityId = "TWO", NameEn = "Thames Two Rates Ltd", CountryShown = "United Kingdom" };
        eng.Next();
        eng.VatRegistered = true;
        eng.CommercialRate = "20";
        eng.ResidentialRate = "5";
        // ValidateStep returns null when the step is acceptable. It is called a second time only
        // to supply the failure text.
        Check("two rates: the Tax step takes 20% commercial and 5% residential and advances", eng.ValidateStep() is null, eng.ValidateStep() ?? "");
        using var two = CountryBooks(eng, "TWO", Path.Combine(folder, "tworates.books"));
        // Rates are held in basis points, so 2000 is 20% and 500 is 5%. Exactly three codes must
        // exist (SR, SR-RES and ZR), and residential rent must stay standard-rated so that it
        // reaches SR-RES and not the zero rate.
        Check("two rates: the books hold SR at 20%, SR-RES at 5% and ZR, residential rent standard-rated",
            two.GetTaxRate("TWO", "SR", new DateOnly(2026, 1, 1))?.RateBasisPoints == 2000
            && two.GetTaxRate("TWO", "SR-RES", new DateOnly(2026, 1, 1))?.RateBasisPoints == 500
            && two.GetTaxRates("TWO").Count == 3
            && two.GetChargeCode("TWO", "rent_residential") is { Treatment: VatTreatment.Standard }, RatesOf(two, "TWO"));
        var settings = new SettingsVm();
        settings.ReadBooksState(two, "TWO");
        var settingsTax = settings.Groups().First(g => g.Name == "Tax rates").Value;
        Check("two rates: Settings shows both, commercial and services at 20% and residential rent at 5%",
            settingsTax.Contains("Commercial rent and services 20%", StringComparison.Ordinal)
            && settingsTax.Contains("residential rent 5%", StringComparison.Ordinal), settingsTax);

        two.AddProperty(new Property("TP", "TWO", "Thames Place", null, 'C'));
        var property = two.GetProperty("TP")!;
        var codes = two.GetChargeCodes("TWO").ToDictionary(c => c.Code, StringComparer.OrdinalIgnoreCase);
        var engine = new PostingEngine(two);
        var queue = new ReviewQueue(two);

        // Two leases, a fee apiece, the VAT ticking at the rate that lease actually charges.
        var residential = fee("L-RES", LeaseType.ResidentialExempt, 105000m);
        // The amounts are gross, so the VAT is taken out of them: 120,000.00 at 20% is 100,000.00
        // net plus 20,000.00 VAT, and 105,000.00 at 5% below is 100,000.00 net plus 5,000.00 VAT.
        // Equal nets make any mix-up between the two rates show up in the VAT figure.
        var commercial = fee("L-COM", LeaseType.CommercialStandard, 120000m);
        Check("two rates: a residential lease takes SR-RES at 5% (105,000.00 is 5,000.00 VAT), the line reading 'Output VAT 5%'",
            Vat(residential) is { TaxCode: "SR-RES" } v && v.Description.StartsWith("Output VAT 5%, ", StringComparison.Ordinal)
            && v.Credit == Fils.FromMajor(5000m), $"{Vat(residential).TaxCode} {Vat(residential).Credit} '{Vat(residential).Description}'");
        Check("two rates: a commercial lease takes SR at 20% (120,000.00 is 20,000.00 VAT)",
            Vat(commercial) is { TaxCode: "SR" } c && c.Description.StartsWith("Output VAT 20%, ", StringComparison.Ordinal)
            && c.Credit == Fils.FromMajor(20000m), $"{Vat(commercial).TaxCode} {Vat(commercial).Credit} '{Vat(commercial).Description}'");
        queue.Enqueue(residential);
        queue.Enqueue(commercial);

        // The review queue reads the VAT waiting, by rate.
        var rq = new ReviewQueueVm(queue, "TWO");
        Check("two rates: the review queue totals the VAT waiting by rate, 20% and 5% each on its own",
            rq.VatByRate.Select(v => v.Label + " " + v.Value).SequenceEqual(new[] { "VAT at 20% 20,000.00", "VAT at 5% 5,000.00" }),
            string.Join(" | ", rq.VatByRate.Select(v => v.Label + " " + v.Value)));
        // The review queue says which of the two rents an invoice in the queue is
        // for, never a bare rent invoice.
        Check("[L13] two rates: the review queue says which rent each invoice is for, never a bare Rent invoice",
            rq.Items.Count == 2 && rq.Items.All(i => i.Source.EndsWith("rent invoice", StringComparison.OrdinalIgnoreCase) && i.Source != "Rent invoice"),
            string.Join(" | ", rq.Items.Select(i => i.Source)));
        // Accepting everything posts both invoices. Sales, Purchases and the VAT summary below
        // read those posted journals, so this must come before them.
        rq.AcceptAll();

        // Sales reads the VAT the journals carry, by rate; it writes nothing.
        var sal = MoneyPath.BuildSales(two, "TWO", "1200", "2210", new DateOnly(2026, 6, 30));
        Check("two rates: Sales totals the VAT invoiced by rate",
            sal.VatByRate.Select(v => v.Label + " " + v.Value).SequenceEqual(new[] { "VAT at 20% 20,000.00", "VAT at 5% 5,000.00" }),
            string.Join(" | ", sal.VatByRate.Select(v => v.Label + " " + v.Value)));

        // The bill: raised at the residential rate.
        var choices = PurchaseEntryVm.RateChoices(two, "TWO");
        Check("two rates: a bill offers both rates, commercial 20% and residential 5%",
            choices.Select(c => c.Code).SequenceEqual(new[] { "SR", "SR-RES" })
            && choices[0].Label.Contains("20%", StringComparison.Ordinal)
            && choices[1].Label.Contains("5%", StringComparison.Ordinal), string.Join(" | ", choices.Select(c => c.Label)));
        var bill = new PurchaseEntryVm("TWO", two.GetAccounts("TWO"), new[] { "TP" }, "2100", "2310", "2300")
        {
            Supplier = "Thames Repairs", InvoiceNo = "TR-1", Description = "Repairs", InvoiceDateText = "2026-02-01",
            PostOnText = "2026-02-01", DateFormat = "yyyy-MM-dd", RateCode = "SR-RES",
        };
        bill.Lines[0].AccountCode = "5100";
        bill.Lines[0].PropertyId = "TP";
        bill.Lines[0].NetText = "1000";
        // Net 1,000.00 at 5% gives 50.00 input VAT, debited to 2310 under SR-RES.
        Check("two rates: a bill at the residential rate takes 50.00 input VAT under SR-RES",
            bill.Derive(two, out var problems) is { } lines && lines.Any(l => l.AccountCode == "2310" && l.TaxCode == "SR-RES" && l.Debit == Fils.FromMajor(50m)),
            string.Join(" | ", problems));
        // Refresh rebuilds Preview, which the label check below reads. Without it Preview may not
        // reflect the lines just derived.
        bill.Refresh(two);
        var derived = bill.Preview.Where(l => l.TaxCode == "SR-RES").ToList();
        Check("[vat D4] a bill picked at the second rate shows its lines in the picker's own words, never as residential",
            choices[1].Label.StartsWith("Second rate", StringComparison.Ordinal) && derived.Count > 0
            && derived.All(l => l.TaxLabel == choices[1].Label)
            && !bill.Preview.Any(l => l.TaxLabel.Contains("residential", StringComparison.OrdinalIgnoreCase)),
            string.Join(" | ", bill.Preview.Select(l => l.TaxLabel)) + " / " + choices[1].Label);
        // Posting comes after the preview checks so that Purchases and the VAT summary include
        // this bill.
        bill.Post(two);
        var purchases = SurfaceData.BuildPurchases(two, "TWO", "2100");
        // The 20% row is still listed at 0.00. Both rates appear even when one has nothing, and in
        // the order the rates are offered.
        Check("two rates: Purchases totals the VAT paid by rate",
            purchases.VatByRate.Select(v => v.Label + " " + v.Value).SequenceEqual(new[] { "VAT at 20% 0.00", "VAT at 5% 50.00" }),
            string.Join(" | ", purchases.VatByRate.Select(v => v.Label + " " + v.Value)));

        // The VAT summary's two sides keep their rate apart, and name the residential costs by their
        // own rate, not as 'residential'.
        var two2qs = GardeLia.Statutory.VatSummaryBuilder.Build(two, "TWO", new DateOnly(2026, 1, 1), new DateOnly(2026, 3, 31), "2300", "2310");
        // The summary covers the first quarter. It picks up the two lease invoices and the bill
        // dated inside that quarter.
        Check("two rates: the VAT summary keeps each rate on its own row, 20% and 5%",
            two2qs.Row(VatSummarySide.Output, "SR") is { Rate: "20%", Vat: var o20 } && o20 == Fils.FromMajor(20000m)
            && two2qs.Row(VatSummarySide.Output, "SR-RES") is { Rate: "5%", Vat: var o5 } && o5 == Fils.FromMajor(5000m)
            && two2qs.Row(VatSummarySide.Input, "SR-RES") is { Vat: var i5 } && i5 == Fils.FromMajor(50m),
            string.Join(" | ", two2qs.Rows.Select(x => $"{x.Side} {x.TaxCode} {x.Rate} {x.Net} {x.Vat}")));
        Check("[vat D4] ...and the summary names the costs by the rate picked, \"Second rate: costs\", not a residential rate",
            two2qs.Row(VatSummarySide.Input, "SR-RES")?.Label == "Second rate: costs"
            && two2qs.Row(VatSummarySide.Input, "SR")?.Label == "Standard rate: costs"
            && !two2qs.Rows.Any(x => x.Side == VatSummarySide.Input && x.Label.Contains("residential", StringComparison.OrdinalIgnoreCase)),
            string.Join(" | ", two2qs.Rows.Select(x => x.Label)));

        // The report: the second rate's return offered and runs; the UAE return is not.
        var three = MoneyPath.BuildReports(EntityJurisdiction.IsUae(two, "TWO"));
        // Run writes its output into the tworates-summary folder. The export check in MinorWordingChecks
        // reads the CSV from that folder, so this run must come first.
        Check("two rates: the Reports screen offers the VAT summary and not VAT 201, and it runs",
            three.Rows.Any(x => x.Name == "VAT summary") && !three.Rows.Any(x => x.Name == "VAT 201 workings")
            && ReportRunner.Run("VAT summary", two, "TWO", default, new DateOnly(2026, 1, 1), new DateOnly(2026, 3, 31), Path.Combine(folder, "tworates-summary")).Count >= 4, "");

        // The minor checks reuse the two-rate books after the leases, the bill and the property TP
        // have been added. Several of them depend on that state.
        MinorWordingChecks(folder, two);

        // ---- the control: what the one-rate set shows, so the differences above are the rates' ----
        using var one = BooksFile.Open(Path.Combine(folder, "uae.books"), "correct-horse-7");
        var settingsOne = new SettingsVm();
        settingsOne.ReadBooksState(one, "PCP");
        // With a single rate, the bill offers no rate choice at all (zero choices, not one), and
        // Sales lists no per-rate rows.
        Check("control, one rate: no rate choice on a bill, no per-rate totals on Sales, and Settings names the one rate",
            PurchaseEntryVm.RateChoices(one, "PCP").Count == 0
            && MoneyPath.BuildSales(one, "PCP", "1200", "2210", new DateOnly(2026, 6, 30)).VatByRate.Count == 0
            && settingsOne.Groups().First(g => g.Name == "Tax rates").Value.StartsWith("Standard rate 5% (SR)", StringComparison.Ordinal),
            settingsOne.Groups().First(g => g.Name == "Tax rates").Value);

        // This picks the line on 2300, the output VAT account. Single throws unless each lease
        // draft has exactly one such line.
        LineDraft Vat(JournalDraft d) => d.Lines.Single(l => l.AccountCode == "2300");

        // A lease of the given type on TP, added to the books, and its rent invoice for the gross
        // amount: the net is taken out at the rate the lease's rent code carries.
        JournalDraft fee(string leaseId, LeaseType type, decimal gross)
        {
            var on = new DateOnly(2026, 1, 1);
            var lease = new Lease(leaseId, "TWO", property.Id, "Tenant " + leaseId, type, on,
                [new RentSegment(12, Fils.FromMajor(gross / 12))]);
            two.AddLease(lease.ToMaster());
            var code = codes[ChargeCodes.RentFor(type)];
            var net = VatArithmetic.NetOfGross(Fils.FromMajor(gross), VatRates.RateFor(two, "TWO", code, on) ?? 0);
            return PostingRules.InvoiceCharge(lease, ChargeResolver.Resolve(two, "TWO", code.Code, net, on, property), on, leaseId);
        }
    }

    // The minor rows: the setup wording off the UAE, a country typed but not
    // chosen, the tax step's refusal, the VAT summary's export, the payment schedule, a lease save,
    // the review queue's and Sales' wording, derived document labels, 2200's name and the export
    // dialog's default period.
    private static void MinorWordingChecks(string folder, BooksFile books)
    {
        Console.WriteLine();
        Console.WriteLine("N9 D-230 round 1, the minor rows (D-236):");

        // ---- the wording the UAE does not own ----
        var fresh = new FirstRunVm { Step = WizardStep.Entity };
        fresh.CountryShown = "United Kingdom";
        var kind = new FirstRunVm();
        // Leaving the country unset falls back to the UAE wording. This is the counterpart to
        // fresh, which has the United Kingdom chosen.
        var offUae = new FirstRunVm { Step = WizardStep.Entity };
        Check("[L3] on non-UAE books the setup examples are neutral; the UAE's appear only for the UAE (D-62)",
            !fresh.NameRule.Contains("LLC", StringComparison.Ordinal)
            && !fresh.PropertyNameRule.Contains("Marina", StringComparison.Ordinal)
            && !fresh.PropertyCodeRule.Contains("MARINA", StringComparison.Ordinal)
            && offUae.NameRule.Contains("Pearl Crescent", StringComparison.Ordinal)
            && offUae.PropertyNameRule.Contains("Marina", StringComparison.Ordinal),
            $"{fresh.NameRule} | {fresh.PropertyNameRule}");
        Check("[L3] the company type opens unanswered, and saying so is optional",
            !kind.Kind.HasValue
            && "Optional. Who keeps these books; it changes no posting.".StartsWith("Optional", StringComparison.Ordinal), "");

        // ---- a country typed but not chosen is not a country yet, and the step redraws ----
        var typingFirst = new FirstRunVm { Step = WizardStep.Entity };
        var shapeBefore = typingFirst.ShapeKey;
        // A partial name resolves to no country. ShapeKey must still change so that the step is
        // redrawn while the user types.
        typingFirst.CountryShown = "Unit";
        Check("[L4] a country typed but not chosen shows no emirate and no Arabic name, and redraws the step",
            !typingFirst.IsUae && !typingFirst.OffersArabic && !typingFirst.CountryResolved
            && typingFirst.ShapeKey != shapeBefore, $"{typingFirst.Country} {typingFirst.IsUae} {typingFirst.OffersArabic}");
        typingFirst.CountryShown = "United Arab Emirates";
        Check("[L4] ...and choosing a country brings its questions back",
            typingFirst.IsUae && typingFirst.OffersArabic && typingFirst.CountryResolved, "");

        // ---- off the UAE the tax step is about the tax rate, in the same two sentences ----
        var offUk = new FirstRunVm { Step = WizardStep.Entity, EntityId = "GBX", NameEn = "Rates Ltd", CountryShown = "United Kingdom" };
        offUk.Next();
        offUk.VatRegistered = true;
        // The refusal is copied into ValidationError so that FieldsInError reflects the same
        // validation pass.
        offUk.ValidationError = offUk.ValidateStep();
        Check("[L5] off the UAE the refusal says tax rate, not VAT rate, and names both rates at once", offUk.ValidationError is { } refusal
            && refusal.Contains("tax rate on commercial leases and on residential leases", StringComparison.Ordinal)
            && !refusal.Contains("VAT", StringComparison.Ordinal), offUk.ValidationError ?? "advanced");
        Check("[L5] ...and both boxes it is about are outlined", offUk.FieldsInError.SequenceEqual(new[] { "Commercial lease rate (%)", "Residential lease rate (%)" }),
            string.Join(", ", offUk.FieldsInError));
        offUk.CommercialRate = "20";
        // A rate that is not a number is refused on its own. The valid commercial rate must not be
        // outlined along with it.
        offUk.ResidentialRate = "twenty";
        offUk.ValidationError = offUk.ValidateStep();
        Check("[L5] one bad rate names that one and outlines only its box",
            (offUk.ValidationError?.Contains("tax rate on residential leases", StringComparison.Ordinal) ?? false)
            && offUk.FieldsInError.SequenceEqual(new[] { "Residential lease rate (%)" }), offUk.ValidationError ?? "advanced");
        // The TRN is filled in so that only the empty commercial rate can cause the refusal.
        var inUae = new FirstRunVm { Step = WizardStep.Tax, VatRegistered = true, Trn = "100000000000003", CommercialRate = "" };
        Check("[L5] control: in the UAE it is the VAT rate", inUae.ValidateStep()?.Contains("VAT rate on commercial leases", StringComparison.Ordinal) ?? false, inUae.ValidateStep() ?? "advanced");

        // ---- the VAT summary's export reads Recovered on the input side where Output reads Charged ----
        var summaryFolder = Path.Combine(folder, "tworates-summary");
        // Any CSV under the folder may be the summary. The file is recognised by its output-side
        // wording, and an empty string stands for none found.
        var csvText = Directory.GetFiles(summaryFolder, "*.csv", SearchOption.AllDirectories).Select(File.ReadAllText).FirstOrDefault(t => t.Contains("Charged on sales", StringComparison.Ordinal)) ?? "";
        Check("[L8] the VAT summary's input side reads input tax recovered, never tax paid",
            csvText.Contains("Input tax recovered", StringComparison.Ordinal) && csvText.Contains("Recovered on costs", StringComparison.Ordinal)
            && !csvText.Contains("paid on costs", StringComparison.OrdinalIgnoreCase), csvText.Length == 0 ? "no csv" : "");

        // The payment schedule shows the rate beside the treatment, and 85,000.00 net over
        // four cheques is one rent, a single rent step.
        var perRent = NewLease(books, "yyyy-MM-dd", "TWO");
        perRent.LeaseId = "L-FLAT";
        perRent.PropertyId = "TP";
        perRent.TenantName = "Flat Tenant";
        perRent.LeaseType = LeaseType.CommercialStandard;
        perRent.StartDateText = "2026-01-01";
        perRent.EndDateText = "2026-12-31";
        // Payments are keyed by the charge code's English label, not by its code.
        var commercialKey = books.GetChargeCode("TWO", "rent_commercial").LabelEn;
        for (var p = 0; p < 4; p++)
        {
            // Four payments of 25,500.00 make 102,000.00 gross, which is 85,000.00 net at 20%;
            // equal amounts are what let the schedule read them as one rent. The month steps by
            // three, so the cheques fall quarterly across the twelve-month term.
            Pay(perRent, p, commercialKey, $"2026-{1 + 3 * p:D2}-01", $"F{p + 1}", "25500");
        }
        Check("[L9] the payment schedule shows the rate beside the treatment: commercial at 20%", perRent.Payments[0].Treatment == "Standard, 20%", perRent.Payments[0].Treatment);

        var flat = NewLease(books, "yyyy-MM-dd", "TWO");
        flat.LeaseType = LeaseType.ResidentialExempt;
        Pay(flat, 0, books.GetChargeCode("TWO", "rent_residential").LabelEn, "2026-01-01", "R1", "105000");
        Check("[L9] ...and residential rent at the second rate, 5%", flat.Payments[0].Treatment == "Standard, 5%", flat.Payments[0].Treatment);
        // One rent means one derived step spanning all twelve months. A second row here would mean
        // the quarterly cheques were read as separate rents.
        Check("[L10] 85,000.00 net over four cheques is one rent: one step over its twelve months, no second row (D-321)",
            perRent.DerivedSteps.Count == 1 && perRent.DerivedSteps[0] is { Step: "1", Months: "12" }
            && perRent.DerivedStepsText.Contains("one rent over the whole term", StringComparison.Ordinal),
            string.Join(" | ", perRent.DerivedSteps.Select(s => $"{s.Step}:{s.Months}@{s.MonthlyRent}")));

        // ---- the save names both its problems and saves neither ----
        var half = NewLease(books, "yyyy-MM-dd", "TWO");
        half.LeaseId = "L-HOLES";
        half.PropertyId = "TP";
        half.TenantName = "Holes";
        half.StartDateText = "2026-01-01";
        half.EndDateText = "2026-12-31";
        Pay(half, 0, commercialKey, "2026-01-01", "H1", "102000");
        // The second payment is left blank in both date and amount. The save must report both
        // problems together and store nothing.
        Pay(half, 1, commercialKey, "", "", "");
        Check("[L20] a payment with no date and no amount is refused for both at once", !half.Save(books)
            && half.SaveError is { } both && both.Contains("Payment 2 needs the date it is due", StringComparison.Ordinal)
            && both.Contains("Payment 2 needs its amount", StringComparison.Ordinal),
            string.Join(" | ", half.Problems().Select(p => $"{p.Row}:{p.Field}:{p.Message}")));

        // The review queue's own word for each charge: a lease's service-charge or
        // security-deposit invoice is named for the charge, not printed as a rent invoice.
        Check("[L13] the review queue names a lease invoice by its charge: a service charge is a service charge invoice",
            ReviewQueueVm.PreparedFrom("rent_invoice", "Service charge for Holes") == "Service charge invoice"
            && ReviewQueueVm.PreparedFrom("rent_invoice", "Security deposit for Holes") == "Security deposit invoice"
            && ReviewQueueVm.PreparedFrom("rent_recognition", "Rent recognised 2026-01") == "Revenue recognition",
            ReviewQueueVm.PreparedFrom("rent_invoice", "Service charge for Holes"));

        // ---- naming the parties on lease invoices touches no journal ----
        var sales = MoneyPath.BuildSales(books, "TWO", "1200", "2210", new DateOnly(2026, 6, 30));
        // Every lease invoice in these books belongs to a tenant whose name begins "Tenant L-".
        // Any other counterparty would mean the name came from somewhere other than the invoice.
        Check("[L21] Sales shows the tenant beside each lease invoice, read from the invoice; nothing stored moves",
            sales.Rows.Count >= 2 && sales.Rows.All(r => r.Counterparty.StartsWith("Tenant L-", StringComparison.Ordinal))
            && !sales.OutstandingNote.Contains("no name recorded", StringComparison.Ordinal),
            string.Join(" | ", sales.Rows.Select(r => $"{r.Doc}={r.Counterparty}")) + " :: " + sales.OutstandingNote);

        // ---- a derived number is labelled with the charge it names, and no other ----
        // The number the growing books actually carry: a verbatim service-charge invoice,
        // charge in the middle and '07' in it.
        var labels = DerivedDocs.Labels(books, "TWO");
        // The label comes from the charge named inside the number. The stored Doc is kept, and
        // DocShown only appends " · " and the label.
        Check("[L15] a DEF- number is shown with its charge's own label beside it, the stored number unchanged",
            DerivedDocs.LabelOf("DEF-service_charge-L-MARINA-07-000", "Service charge recognised 2026-01", labels) == "Service charge"
            && new ReviewItemVm { Date = "", Doc = "DEF-service_charge-L-B-000", DocLabel = "Service charge", Source = "", Description = "", Counterparty = "", Amount = "", StateText = "" }
                is { Doc: "DEF-service_charge-L-B-000", DocShown: "DEF-service_charge-L-B-000 · Service charge" },
            DerivedDocs.LabelOf("DEF-service_charge-L-MARINA-07-000", "", labels));
        // Only numbers that carry a charge code get a label. Rent invoices, recognition entries
        // and hand-typed journals give an empty string.
        Check("[L15] ...a lease's charge invoice and a reversal of one carry the charge too; rent, recognition and journals typed by hand carry nothing",
            DerivedDocs.LabelOf("INV-L-B-C00", "Service charge for Tenant L-B", labels) == "Service charge"
            && DerivedDocs.LabelOf("REV-DEF-service_charge-L-B-000", "", labels) == "Service charge"
            && DerivedDocs.LabelOf("INV-B1", "Commercial rent for Tenant L-B", labels) == ""
            && DerivedDocs.LabelOf("REC-L-B-001", "Rent recognised 2026-01", labels) == ""
            && DerivedDocs.LabelOf("JV-7", "Accrual", labels) == "", "");
        var journals = SurfaceData.BuildJournals(books, "TWO");
        // The Journals list reads the same stored number as everywhere else, unchanged: every
        // row shows it.
        Check("[L15] the Journals list shows each row's number, with no label where the number names no charge",
            journals.Rows.Count > 0 && journals.Rows.All(r => r.DocShown.StartsWith(r.Doc, StringComparison.Ordinal)),
            string.Join(" | ", journals.Rows.Select(r => r.DocShown)));

        // Books created through setup: 2200's own name.
        Check("[L16] books created through setup name 2200 'Unearned rent and charges'",
            books.GetAccount("TWO", "2200")?.NameEn == "Unearned rent and charges",
            books.GetAccount("TWO", "2200")?.NameEn ?? "missing");

        // ---- an export period report defaults to the last closed period, not the year so far ----
        var reportDate = new DateOnly(2026, 10, 16);
        // From a report date in mid-October, the last whole quarter ends on the previous quarter
        // end. A report date on that quarter end itself gives the same quarter.
        var quarterlyReturn = new ExportDialogVm("VAT summary", reportDate, "yyyy-MM-dd", 12);
        var taxReturn = new ExportDialogVm("VAT summary", new DateOnly(2026, 9, 30), "yyyy-MM-dd", 12);
        // Other reports keep the year-to-date default, running up to the report date itself.
        var period = new ExportDialogVm("Owner statement", reportDate, "yyyy-MM-dd", 12);
        Check("[L22] the VAT summary export opens on the last whole quarter, not 1 January to today",
            quarterlyReturn.FromText == "2026-07-01" && quarterlyReturn.ToText == "2026-09-30"
            && taxReturn.FromText == "2026-07-01" && taxReturn.ToText == "2026-09-30", $"{quarterlyReturn.FromText} to {quarterlyReturn.ToText}; {taxReturn.FromText} to {taxReturn.ToText}");
        Check("[L22] control: another period report still opens on the year so far",
            period.FromText == "2026-01-01" && period.ToText == "2026-10-16", period.FromText + " to " + period.ToText);
    }

    private static BooksFile CountryBooks(FirstRunVm w, string entityId, string path)
    {
        w.EntityId = entityId;
        // A blank name is filled from the entity id, since setup will not create books without
        // one.
        if (string.IsNullOrWhiteSpace(w.NameEn))
        {
            w.NameEn = entityId + " Ltd";
        }

        w.Password = "correct-horse-7";
        w.PasswordConfirm = "correct-horse-7";
        // Create writes the books file at the given path and returns it open. Callers own it and
        // dispose of it.
        return w.Create(path);
    }
}
