/*
 * Checks, end to end, what the country chosen in the first-run wizard decides: the country list
 * itself, the wizard's defaults and step checks, the books a create writes, and what charge
 * resolution, reports, settings, master data and charge codes make of those books. Each scenario
 * fills a FirstRunVm, validates its steps, hands it to CountryBooks to write a books file under
 * one work folder, then opens those books in a using block so they are disposed before the next
 * scenario starts. The UAE runs first as the control for the United Kingdom, then Saudi Arabia, an
 * unregistered company and the two-rate cases. A file created without any country is reopened last
 * to show that an absent country reads as the UAE.
 */
using System.IO;
using GardeLia.Kernel;
using GardeLia.RealEstate;

namespace GardeLia.Shell;

internal static partial class Gate
{
    /// <summary>
    /// The country choice at the seams the views open: the wizard's own code (nothing staged), the books a
    /// fresh create leaves (the country written, the currency in the table), master data reading
    /// the books, and the reports an entity gets.
    /// </summary>
    static void CountryDecidesSetupModels(string dir)
    {
        // Every books file below is written into this one folder, so later scenarios share it, and
        // CreateDirectory does nothing if the folder is already there.
        string work = Path.Combine(dir, "d230-country");
        Directory.CreateDirectory(work);

        // The library carries the whole list, every code distinct and two capital letters: the
        // combo and the Find are the same data.
        const string iso = "the country list carries all 249 ISO 3166-1 codes, each once, as two capital letters";
        // Requiring both the count and the distinct count to be 249 rules out duplicates. The
        // character test limits each code to the ASCII capitals A to Z.
        Check(iso, Countries.All.Count == 249
            && Countries.All.Select(c => c.Code).Distinct().Count() == 249
            && Countries.All.All(c => c.Code.Length == 2 && c.Code.All(char.IsAsciiLetterUpper)), $"{Countries.All.Count} rows");
        // A country with an empty currency is let through. Only a non-empty currency must be one
        // IsCurrency knows, and any offenders are listed as "code currency" in the detail.
        List<Country> nonStandard = [.. Countries.All.Where(c => c.Currency.Length > 0 && !Countries.IsCurrency(c.Currency))];
        Check("...and every country's currency is one the base-currency picker offers", nonStandard.Count == 0, string.Join(", ", nonStandard.Select(c => $"{c.Code} {c.Currency}")));
        const string arab = "the Arabic options belong to the Arab League's 22 members: the UAE and Saudi Arabia yes, the United Kingdom no";
        // The count alone could hold the wrong 22 members, so three spot checks pin two members
        // and one non-member.
        Check(arab, Countries.All.Count(c => c.ArabLeague) == 22
            && Countries.IsArabicSpeaking("AE") && Countries.IsArabicSpeaking("SA") && !Countries.IsArabicSpeaking("GB"), $"{Countries.All.Count(c => c.ArabLeague)} members");
        const string find = "a typed code or full name chooses a country; a partial name chooses none (Niger is not Nigeria)";
        // "Niger" must give NE rather than Nigeria, and "Nige", a prefix of both names, must give
        // null. Together they show that only a whole code or a whole name matches, and that case
        // is ignored.
        Check(find, Countries.Find("gb")?.Code == "GB" && Countries.Find("united kingdom")?.Code == "GB"
            && Countries.Find("Niger")?.Code == "NE" && Countries.Find("Nige") is null, "");

        // The wizard, opened as it opens by default: the UAE, 5%, the TRN.
        FirstRunVm uae = new();
        // The VAT choices are held as the display strings the wizard shows, so the checks compare
        // text such as "Charged at a rate", not enum values.
        Check("a new wizard opens on the UAE, with 5% on commercial leases and residential exempt pre-filled",
            uae.Country == "AE" && uae.IsUae && uae.CommercialVat == "Charged at a rate" && uae.CommercialRate == "5"
            && uae.ResidentialVat == "Exempt" && uae.BaseCurrency == "AED",
            $"{uae.Country} {uae.CommercialVat} {uae.CommercialRate} {uae.ResidentialVat} {uae.BaseCurrency}");
        // The step is set directly instead of walking the wizard through Next, so ValidateStep
        // judges the Tax step alone.
        uae.Step = WizardStep.Tax;
        uae.VatRegistered = true;
        uae.Trn = "12345";
        // "is true" turns a null result, meaning the step was accepted, into a failed check. The
        // detail calls ValidateStep again to show what came back.
        Check("UAE: the TRN's shape is checked, as before", uae.ValidateStep()?.Contains("15 digits", StringComparison.Ordinal) is true, uae.ValidateStep() ?? "accepted");
        uae.Trn = "100000000000047";
        Check("...and a 15-digit TRN with the pre-filled rates advances", uae.ValidateStep() is null, uae.ValidateStep() ?? "");
        string uaeFile = Path.Combine(work, "uae.books");
        // The entity is PCP, and the books stay open only inside this block.
        using (BooksFile books = CountryBooks(uae, "PCP", uaeFile))
        {
            const string d = "UAE: the books record the UAE, and the charge vocabulary is the 2026-08-06 set at 5% from 2018";
            // Rates are in basis points, so 500 is 5%. The lookup one day before the rate row
            // begins must return null, which proves the row has a start date and is not
            // open-ended.
            Check(d, GardeLia.Kernel.EntityJurisdiction.CountryOf(books, "PCP") == "AE"
                && books.GetChargeCode("PCP", "rent_commercial") is { Treatment: VatTreatment.Standard }
                && books.GetChargeCode("PCP", "rent_residential") is { Treatment: VatTreatment.Exempt }
                && books.GetChargeCode("PCP", "service_charge") is { Treatment: VatTreatment.Standard }
                && books.GetChargeCode("PCP", "security_deposit") is { Treatment: VatTreatment.OutOfScope }
                && books.GetTaxRate("PCP", "SR", new DateOnly(2018, 1, 1))?.RateBasisPoints == 500
                && books.GetTaxRate("PCP", "SR", new DateOnly(2017, 12, 31)) is null, RatesOf(books, "PCP"));
            // The property's region is null. For UAE books, Resolve must throw rather than post a
            // declarable supply with no emirate.
            Check("UAE: a declarable supply on a property with no emirate still refuses", Refuses(() =>
                ChargeResolver.Resolve(books, "PCP", "rent_commercial", new Fils(100_000), new DateOnly(2026, 1, 1), new Property("NOEM", "PCP", "No emirate", null, 'C'))), "");
            // BuildReports receives only the IsUae flag, so the Reports list depends on nothing
            // but that flag.
            Check("UAE: VAT 201 is on the Reports screen", MoneyPath.BuildReports(GardeLia.Kernel.EntityJurisdiction.IsUae(books, "PCP")).Rows.Any(r => r.Name == "VAT 201 workings"), "");
            // Running the report here shows it works on UAE books, so the GB refusal further down
            // can only come from the country.
            Check("UAE: ...and it runs, writing its workings (the control for the refusal below)",
                ReportRunner.Run("VAT 201 workings", books, "PCP", default, new DateOnly(2026, 1, 1), new DateOnly(2026, 3, 31), Path.Combine(work, "uae-vat201")).Count > 0, "");
            SettingsVm settings = new();
            // ReadBooksState has to run before Groups, or the statutory profile group has nothing
            // to report.
            settings.ReadBooksState(books, "PCP");
            Check("UAE: Settings still names the one statutory profile installed",
                settings.Groups().First(g => g.Name == "Statutory profile").Value.Contains("only profile installed"),
                settings.Groups().First(g => g.Name == "Statutory profile").Value);
            // The model is built from the books, not from the wizard, so the country here comes
            // back from what was written.
            MasterDataVm master = new(books, "PCP");
            Check("UAE: master data reads the books' country, so the jurisdiction stays the emirate list", master.Country == "AE", "");
        }

        // The United Kingdom, where the rates are asked rather than pre-filled.
        FirstRunVm gb = new() { Step = WizardStep.Entity, EntityId = "GBL", NameEn = "Thames Lettings Ltd", NameAr = "x" };
        // Setting the shown text resolves it to a code and reopens the base currency to match,
        // which is why GBP appears without being set.
        gb.CountryShown = "United Kingdom";
        Check("choosing the United Kingdom chooses GB and opens the base currency on GBP",
            gb.Country == "GB" && gb.BaseCurrency == "GBP", $"{gb.Country} {gb.BaseCurrency}");
        // A region left empty passes outside the UAE, where the emirate is not required.
        Check("...the emirate is not carried over, and the region is free text and optional",
            gb.Region == "" && !gb.IsUae && gb.ValidateStep() is null, gb.ValidateStep() ?? gb.Region);
        gb.Region = "Greater London";
        gb.City = "London";
        // "Unit" matches no country, so the step must refuse rather than keep GB in the books
        // while the box shows other text.
        gb.CountryShown = "Unit";
        Check("a country typed but not chosen is refused, so the box never says one country while the books are for another",
            gb.ValidateStep()?.Contains("country", StringComparison.OrdinalIgnoreCase) is true, gb.ValidateStep() ?? "advanced");
        // The full name is restored so that Next can leave the Entity step.
        gb.CountryShown = "United Kingdom";
        gb.Next();
        gb.VatRegistered = true;
        const string blank = "GB: the lease rates are asked, not assumed (no 5%, no exemption pre-filled)";
        // "is { } gbMsg" needs a message to exist and to name commercial leases. A blank
        // commercial rate must stop the step.
        Check(blank, gb.CommercialRate == "" && gb.ResidentialVat == "Charged at a rate"
            && gb.ValidateStep() is { } gbMsg && gbMsg.Contains("commercial leases", StringComparison.Ordinal), gb.ValidateStep() ?? "advanced");
        gb.CommercialRate = "20";
        gb.ResidentialRate = "5";
        Check("GB: two different positive rates are ACCEPTED (D-232): 20% commercial, 5% residential",
            gb.ValidateStep() is null, gb.ValidateStep() ?? "");
        const string both = "...and the answers carry both: SR at 20%, and the residential 5% as the second rate";
        // 20% becomes 2000 basis points and 5% becomes 500. The residential rate differs from the
        // standard one, so it comes back as the second rate.
        Check(both, gb.TaxAnswers() is { StandardRateBasisPoints: 2000 } and { SecondRateBasisPoints: 500 }, $"{gb.TaxAnswers().StandardRateBasisPoints} {gb.TaxAnswers().SecondRateBasisPoints}");
        gb.ResidentialRate = "20";
        const string same = "control: two EQUAL rates are one rate, no second code";
        // At 20 and 20 the residential rate equals the standard one, so SecondRateBasisPoints is
        // null.
        Check(same, gb.TaxAnswers().SecondRateBasisPoints is null, "");
        gb.ResidentialRate = "0";
        // A rate of 0 under "Charged at a rate" gives ZeroRated, which is kept apart from Exempt.
        Check("GB: residential at 0% is zero-rated, which is not exempt", gb.ValidateStep() is null && gb.TaxAnswers().Residential == VatTreatment.ZeroRated, gb.ValidateStep() ?? "");
        // This is the residential answer the GB books are written with, which is why the seeded
        // check below expects Exempt.
        gb.ResidentialVat = "Exempt";
        gb.Trn = "GB 123 4567 89";
        Check("GB: no TRN shape check: a registration number of any shape advances", gb.ValidateStep() is null, gb.ValidateStep() ?? "");
        gb.Trn = "";
        Check("GB: ...and so does none at all, since it is optional outside the UAE", gb.ValidateStep() is null, gb.ValidateStep() ?? "");
        // The registration number is put back so that the books are created with one.
        gb.Trn = "GB 123 4567 89";

        string gbFile = Path.Combine(work, "gb.books");
        using (BooksFile books = CountryBooks(gb, "GBL", gbFile))
        {
            // Single makes sure the create wrote exactly one entity.
            GardeLia.Kernel.Entity row = books.GetEntities().Single();
            Check("GB: the books record the country, the region and the city, and the currency chosen",
                GardeLia.Kernel.EntityJurisdiction.CountryOf(books, "GBL") == "GB" && GardeLia.Kernel.EntityJurisdiction.RegionOf(books, "GBL") == "Greater London"
                && GardeLia.Kernel.EntityJurisdiction.CityOf(books, "GBL") == "London" && row.BaseCurrency == "GBP",
                $"{GardeLia.Kernel.EntityJurisdiction.CountryOf(books, "GBL")} {GardeLia.Kernel.EntityJurisdiction.RegionOf(books, "GBL")} {row.BaseCurrency}");
            // The wizard was built with NameAr "x". Because GB does not offer Arabic, the books
            // carry the English name in the Arabic slot instead.
            Check("GB: the Arabic name is not asked, so the English name fills its slot", row.NameAr == row.NameEn, row.NameAr);
            const string seeded = "GB: the rates as entered seed the vocabulary: commercial and services standard at 20%, residential exempt";
            Check(seeded, books.GetChargeCode("GBL", "rent_commercial") is { Treatment: VatTreatment.Standard }
                && books.GetChargeCode("GBL", "service_charge") is { Treatment: VatTreatment.Standard }
                && books.GetChargeCode("GBL", "rent_residential") is { Treatment: VatTreatment.Exempt }
                && books.GetChargeCode("GBL", "security_deposit") is { Treatment: VatTreatment.OutOfScope }
                && books.GetTaxRate("GBL", "SR", new DateOnly(2026, 1, 1)) is { RateBasisPoints: 2000 }, RatesOf(books, "GBL"));
            // The property has no region: outside the UAE a declarable supply still posts.
            ChargeTerms? resolved = Resolved(() => ChargeResolver.Resolve(books, "GBL", "rent_commercial", new Fils(100_000), new DateOnly(2026, 1, 1), new Property("NOREG", "GBL", "No region", null, 'C')));
            // The amount is 100_000 fils, which is 1,000.00. At 2000 basis points, 100_000 × 2000
            // / 10_000 = 20_000, which is 200.00.
            const string resolves = "GB: a declarable supply on a property with no region posts, at the rate entered (200.00 on 1,000.00)";
            Check(resolves, resolved is { Vat.Value: 20_000 }, resolved?.Vat.ToString() ?? "refused");
            Check("GB: VAT 201 is not on the Reports screen", !MoneyPath.BuildReports(GardeLia.Kernel.EntityJurisdiction.IsUae(books, "GBL")).Rows.Any(r => r.Name == "VAT 201 workings"), "");
            // The same folder receives the trial balance below, so the check that the folder does
            // not exist has to come before that run.
            string out201 = Path.Combine(work, "gb-vat201");
            string? blocked = null;
            try
            {
                ReportRunner.Run("VAT 201 workings", books, "GBL", default, new DateOnly(2026, 1, 1), new DateOnly(2026, 3, 31), out201);
            }
            catch (InvalidOperationException e)
            {
                // Only InvalidOperationException counts as a refusal. Any other exception escapes
                // the scenario.
                blocked = e.Message;
            }
            Check("GB: ...and running it anyway is refused, writing nothing, and says why",
                blocked is not null && blocked.Contains("UAE's VAT return", StringComparison.Ordinal) && !Directory.Exists(out201), blocked ?? "it ran");
            // The dates are left at their defaults, since only the entity's country is in question
            // here.
            Check("control: the same books still run a report that is not the UAE's",
                ReportRunner.Run("Trial balance", books, "GBL", default, default, default, out201).Count > 0, "");
            SettingsVm settings = new();
            settings.ReadBooksState(books, "GBL");
            // An exact match is needed, so a value that named the UAE's profile would fail.
            Check("GB: Settings says no statutory profile is installed for the United Kingdom, rather than naming the UAE's",
                settings.Groups().First(g => g.Name == "Statutory profile").Value == "None installed for United Kingdom", settings.Groups().First(g => g.Name == "Statutory profile").Value);
            Check("GB: master data reads the books' country", new MasterDataVm(books, "GBL").Country == "GB", "");
            // A charge code with no Arabic name, where Arabic is not offered: the English label
            // fills the Arabic slot.
            ChargeCodesVm charges = new("GBL", books.GetAccounts("GBL")) { ArabicNames = false };
            // BeginNew has to come first so that Editing holds a new row before its fields are
            // set.
            charges.BeginNew();
            charges.Editing.Code = "parking";
            charges.Editing.LabelEn = "Parking fee";
            charges.Editing.AccountCode = "4630";
            // Save reports success as a bool and puts its reason in Error. The saved row is then
            // read back to see the English label in LabelAr.
            Check("GB: a charge code saves with no Arabic name, which carries the English label",
                charges.Save(books) && books.GetChargeCode("GBL", "parking")?.LabelAr == "Parking fee", charges.Error ?? "");
            // ...and does not weaken the Arabic rule where Arabic is offered.
            ChargeCodesVm arabic = new("GBL", books.GetAccounts("GBL"));
            arabic.BeginNew();
            arabic.Editing.Code = "valet";
            arabic.Editing.LabelEn = "Valet";
            arabic.Editing.AccountCode = "4630";
            const string rule = "control: where Arabic is offered, the same code without one is still refused";
            Check(rule, !arabic.Save(books) && arabic.Error?.Contains("Arabic", StringComparison.Ordinal) is true, arabic.Error ?? "saved");
        }

        // Saudi Arabia, and the UAE chosen again after the country moved away.
        FirstRunVm sa = new() { Step = WizardStep.Entity };
        // The short code is accepted as well as a full name.
        sa.CountryShown = "SA";
        Check("Saudi Arabia: the Arabic name is offered, the emirate list is not, and the currency opens on SAR",
            sa.OffersArabic && !sa.IsUae && sa.BaseCurrency == "SAR" && sa.RegionLabel != "Emirate", $"{sa.OffersArabic} {sa.IsUae} {sa.BaseCurrency}");
        // backToUae starts from the state sa reached with Saudi Arabia chosen, so this checks
        // switching back rather than a fresh model.
        FirstRunVm backToUae = sa;
        backToUae.CountryShown = "United Arab Emirates";
        // Region coming back as Dubai shows the emirate default is set again when the UAE is
        // chosen.
        Check("...and choosing the UAE again restores the emirate and the UAE's rates",
            backToUae.IsUae && backToUae.Region == "Dubai" && backToUae.CommercialRate == "5" && backToUae.ResidentialVat == "Exempt" && backToUae.BaseCurrency == "AED",
            $"{backToUae.Region} {backToUae.CommercialRate} {backToUae.ResidentialVat}");

        // Not registered for VAT: the country still defaults to the UAE, and the standard rate
        // seeds at 0%, so the entity charges no VAT.
        FirstRunVm unregistered = new() { EntityId = "NOV", NameEn = "No VAT Co" };
        // Country and VatRegistered are never set, so this runs on the wizard's defaults: the UAE,
        // not registered.
        Check("not registered: the default setup is the UAE's, so this is the unregistered UAE company", unregistered.IsUae, unregistered.Country);
        string unregFile = Path.Combine(work, "unregistered.books");
        using (BooksFile books = CountryBooks(unregistered, "NOV", unregFile))
        {
            const string zero = "UAE, not registered: no VAT is charged (the standard rate seeds at nought, 0%) and no rate question is answered";
            // The property names Dubai, so the emirate rule does not refuse. At 0 basis points,
            // VAT on 100_000 fils is zero.
            Check(zero, books.GetTaxRate("NOV", "SR", new DateOnly(2026, 1, 1)) is { RateBasisPoints: 0 }
                && Resolved(() => ChargeResolver.Resolve(books, "NOV", "rent_commercial", new Fils(100_000), new DateOnly(2026, 1, 1), new Property("P", "NOV", "P", "Dubai", 'C'))) is { Vat.IsZero: true },
                RatesOf(books, "NOV"));
            const string alsoUae = "...and the treatments stay, so registering later is a new dated rate row and never a re-treated built-in code";
            // Only the rate is zero. The charge codes keep their treatments, so registering later
            // needs only a new dated rate row.
            Check(alsoUae, books.GetChargeCode("NOV", "rent_commercial") is { Treatment: VatTreatment.Standard }
                && books.GetChargeCode("NOV", "rent_residential") is { Treatment: VatTreatment.Exempt }, "");
        }

        // The two-rate scenarios write into the same work folder.
        TwoRatesModels(work);

        // A books file written before any of this opens as the UAE with the statutory things
        // offered, with nothing written to say so.
        string old = Path.Combine(work, "before-d230.books");
        // The books are created directly, not through the wizard, so no country setting is ever
        // written for OLD.
        using (BooksFile books = BooksFile.Create(old, ScalePass))
        {
            books.AddEntity(new GardeLia.Kernel.Entity("OLD", "Old Books LLC", "Old Books LLC", "AED", "100000000000047"));
            CoaTemplate.SeedInto(books, "OLD");
        }
        // Reopening with Open reads the file as it was stored rather than as it was just built.
        using (BooksFile books = BooksFile.Open(old, ScalePass))
        {
            SettingsVm settings = new();
            settings.ReadBooksState(books, "OLD");
            const string also = "a books file written before D-230 opens as the UAE: VAT 201 offered, the emirate required, the profile unchanged";
            // CountryOf gives AE even though no country row exists, and IsUae, the VAT 201
            // listing, the emirate refusal and the profile text all follow from that.
            Check(also, GardeLia.Kernel.EntityJurisdiction.CountryOf(books, "OLD") == "AE"
                && GardeLia.Kernel.EntityJurisdiction.IsUae(books, "OLD")
                && MoneyPath.BuildReports(GardeLia.Kernel.EntityJurisdiction.IsUae(books, "OLD")).Rows.Any(r => r.Name == "VAT 201 workings")
                && Refuses(() => ChargeResolver.Resolve(books, "OLD", "rent_commercial", new Fils(100_000), new DateOnly(2026, 1, 1), new Property("X", "OLD", "X", null, 'C')))
                && settings.Groups().First(g => g.Name == "Statutory profile").Value.Contains("only profile installed"), "");
            // The null setting proves the UAE comes from the country being absent, and the schema
            // version must still read 18.
            Check("...and nothing was written to say so: no country row appears in the file, and no schema change was needed",
                books.GetSetting("OLD", "country") is null && books.ReadSchemaVersion() == 18, "");
        }
    }
}
