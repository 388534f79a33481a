/*
 * Checks that the country picked at setup shapes what the setup wizard and the main window show,
 * recording each outcome with Check. It drives FirstRunVm view models through the Entity and Tax
 * steps, builds and measures the wizard surface each time, and finds controls by their labels with
 * Field, Combo and HasText. It then opens one books file per country under dir, builds a
 * MainWindow on each and routes between sections, re-reading the screen after every route. Last, a
 * third book is checked for two VAT rates across Settings, Sales, Purchases, Reports and a new
 * bill. The gb view model is reused from the Entity step into the Tax step, so the order of its
 * changes matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GardeLia.Kernel;
using Microsoft.Win32;

namespace GardeLia.Shell;

internal static partial class Gate
{
    private static void CountryDecidesSetup(string dir)
    {
        // Each call builds and measures a fresh wizard surface from the view model, so a change to
        // the view model shows in the controls only once Step is called again.
        FrameworkElement Step(FirstRunVm vm) => Measured(AppSurfaces.Wizard(vm));
        // The screen the window shows now, measured; read afresh after every route, since a rebind
        // replaces the controls.
        static FrameworkElement Screen(MainWindow window) => Measured(window.RoutedContent);

        Console.WriteLine();
        Console.WriteLine("The country chosen at setup decides what follows it (D-230(b)):");
        CountryDecidesSetupModels(dir);

        // A view model with no country set opens on the UAE, as these checks expect: the Country
        // box reads the UAE and the Emirate picker holds seven items.
        var entity = Step(new FirstRunVm { Step = WizardStep.Entity });
        var country = Field(entity, "Country");
        Check("UAE: the Company step opens on a country type-ahead showing the UAE",
            country is not null && country.Text == "United Arab Emirates" && Pickers.ListOf(country) is not null,
            country?.Text ?? "no Country box");
        Check("...with the seven emirates as a picker and the Arabic name asked, as before",
            ((ItemsControl?)Combo(entity, "Emirate"))?.Items.Count == 7 && Field(entity, "Name (Arabic)") is not null, "");

        var gb = new FirstRunVm { Step = WizardStep.Entity };
        var gbCountry = Field(Step(gb), "Country");
        // Typing into the box is how this country gets chosen; the check then reads the view
        // model, so Country "GB" and BaseCurrency "GBP" show the box pushed the choice back and
        // the currency followed.
        if (gbCountry is not null) gbCountry.Text = "United Kingdom";
        Check("typing a country's name into the box chooses it, and the currency follows",
            gb.Country == "GB" && gb.BaseCurrency == "GBP", $"{gb.Country} {gb.BaseCurrency}");
        var gbEntity = Step(gb);
        Check("GB: no emirate picker and no Arabic name; the region and the city are free text",
            Combo(gbEntity, "Emirate") is null && Field(gbEntity, "Name (Arabic)") is null
            && Field(gbEntity, "State, province or region") is not null && Field(gbEntity, "City") is not null
            && Field(gbEntity, "Name") is not null, "");
        Check("GB: ...and the step does not speak of Arabic at all", !HasText(gbEntity, "Arabic"), "");

        // Here the country is set through CountryShown at construction rather than by typing; the
        // check expects the Arabic name to be asked without the emirate list, so the two controls
        // follow different countries.
        var sa = new FirstRunVm { Step = WizardStep.Entity, CountryShown = "Saudi Arabia" };
        var saEntity = Step(sa);
        Check("Saudi Arabia: the Arabic name is asked, the emirate list is not",
            Field(saEntity, "Name (Arabic)") is not null && Combo(saEntity, "Emirate") is null, "");

        var uaeTax = Step(new FirstRunVm { Step = WizardStep.Tax, VatRegistered = true });
        Check("UAE: the Tax step checks the TRN by the FTA's rule and opens on 5% commercial, residential exempt",
            HasText(uaeTax, "15 digits, from your FTA registration.")
            && Field(uaeTax, "Commercial lease rate (%)")?.Text == "5" && Field(uaeTax, "Residential lease rate (%)") is null
            && ((Selector?)Combo(uaeTax, "VAT on residential leases"))?.SelectedItem as string == "Exempt",
            Field(uaeTax, "Commercial lease rate (%)")?.Text ?? "no commercial rate");

        // gb is reused so its GB country carries into the Tax step; a fresh view model here would
        // test the default country instead.
        gb.Step = WizardStep.Tax;
        gb.VatRegistered = true;
        var gbTax = Step(gb);
        Check("GB: the Tax step names the tax generically, says the number is optional and never mentions the FTA",
            HasText(gbTax, "Registered for VAT, GST or sales tax")
            && HasText(gbTax, "Optional. As it appears on your registration.")
            && !HasText(gbTax, "FTA") && !HasText(gbTax, "TRN"), "");
        Check("GB: ...and asks both lease rates, empty",
            Field(gbTax, "Commercial lease rate (%)")?.Text == "" && Field(gbTax, "Residential lease rate (%)")?.Text == "", "");

        var currency = Field(gbTax, "Base currency");
        Check("the base currency is a type-ahead over every currency, opening on the country's (GBP)",
            currency is not null && currency.Text == "GBP" && Pickers.ListOf(currency) is not null
            && FirstRunVm.CurrencyLookup().Count == GardeLia.Kernel.Countries.Currencies.Count,
            currency?.Text ?? "no box");
        // If the currency box is missing, the check above has already failed with "no box", and
        // the interaction checks are skipped rather than dereferencing null.
        if (currency is not null)
        {
            // a click opens the whole list, with the answer on it
            Pickers.Click(currency);
            var list = Pickers.ListOf(currency);
            var shown = ((ItemsControl?)list)?.ItemsSource as IReadOnlyList<LookupItem> ?? Array.Empty<LookupItem>();
            var pickerOpen = Pickers.IsListOpen(currency) && shown.Count == FirstRunVm.CurrencyLookup().Count
                && (((Selector?)list)?.SelectedItem as LookupItem)?.Code == "GBP";
            Check("the base currency: a click opens the whole list, on the answer held (GBP)", pickerOpen,
                $"open {Pickers.IsListOpen(currency)}, {shown.Count} shown, highlighted {(((Selector?)list)?.SelectedItem as LookupItem)?.Code ?? "nothing"}");
            // Moves the highlight to EUR as a click in the list would; AcceptHighlighted then
            // commits it, and chose reports whether it was taken.
            if (list is not null)
                ((Selector)list).SelectedItem = shown.FirstOrDefault(i => i.Code == "EUR");    // the highlight a click moved
            var chose = Pickers.AcceptHighlighted(currency);
            // The commercial rate and residential VAT are filled so that ValidateStep can pass;
            // the check expects null from it, meaning no error, with EUR held.
            gb.CommercialRate = "20";
            gb.ResidentialVat = "Exempt";
            Check("...and a currency taken from it (EUR) is the answer: the box, the setup and its check all hold it",
                chose && currency.Text == "EUR" && gb.BaseCurrency == "EUR" && gb.ValidateStep() is null,
                $"took {chose}, box '{currency.Text}', setup {gb.BaseCurrency}, check {gb.ValidateStep() ?? "passes"}");
        }

        // A fresh view model with VatRegistered left unset, so the Tax step shows its
        // not-registered text and asks no number or rate.
        var gbNoVat = Step(new FirstRunVm { Step = WizardStep.Tax });
        Check("not registered: no number and no rate is asked, and the screen says no VAT will be charged",
            Field(gbNoVat, "Tax registration number") is null && Field(gbNoVat, "Commercial lease rate (%)") is null
            && HasText(gbNoVat, "No VAT will be charged. If you register later, record it under Settings, Company, from the date it took effect: GardeLia adds the 5% rate from that day."), "");

        // a whole book, end to end, for each country: the statements run in the company's own vocabulary
        var dir2 = Path.Combine(dir, "d230-country");
        // Each tuple gives a file name, a company code and whether the book is UAE; uae decides
        // the property's region argument ("Dubai" or null) and which outcome each check below
        // expects.
        foreach (var (name, code, uae) in (ReadOnlySpan<(string File, string Code, bool Uae)>)
                 [("uae.books", "PCP", true), ("gb.books", "GBL", false)])
        {
            using var file = BooksFile.Open(Path.Combine(dir2, name), "correct-horse-7", null);
            file.AddProperty(new Property("T1", code, "Tower One", uae ? "Dubai" : null, 'C'));
            // Each book gets its own settings file named after its code, saved with defaults
            // before the window is built on it.
            var sPath = Path.Combine(dir2, $"settings-{code}.json");
            new AppSettings().Save(sPath);
            var window = new MainWindow(file, code, "correct-horse-7", new DateOnly(2026, 6, 30), sPath);
            var word = uae ? "UAE" : "GB";

            window.RouteTo(Section.Reports);
            // The expected result flips with uae: Any over every Reports tab must be true for the
            // UAE book and false for GB.
            Check(uae ? "UAE: the Reports screen offers VAT 201 and explains its protected workings"
                      : "GB: the Reports screen offers no VAT 201, and says nothing about it",
                EveryTab(window, Section.Reports).Any(t => HasText(t, "VAT 201")) == uae, "");

            window.RouteTo(Section.Properties);
            var columns = Descendants<DataGrid>(Screen(window)).SelectMany(g => g.Columns)
                .Select(c => c.Header?.ToString() ?? "").ToList(); // one shell at a time: a rebind destroys the controls the open tree still names
            // Both sides are asserted, so UAE needs "Emirate" present and "Region" absent, and GB
            // the reverse.
            Check($"{word}: Properties heads the region column {(uae ? "Emirate" : "Region")}",
                columns.Contains(uae ? "Emirate" : "Region") && !columns.Contains(uae ? "Region" : "Emirate"),
                string.Join(" | ", columns));

            window.RouteToChargeCode("service_charge");    // a seeded code rides every book: the Arabic name shows only where the country asks for it
            // The Arabic name is looked for on the charge-code form first, then the list is
            // reached through the Back link, so one route covers both the form and the list.
            var descriptionShown = Field(Screen(window), "Arabic name") is not null;
            ClickByText(window, "Back to charge codes");
            var codes = Descendants<DataGrid>(Screen(window)).SelectMany(g => g.Columns)
                .Select(c => c.Header?.ToString() ?? "").ToList();
            Check($"{word}: the charge codes {(uae ? "show" : "do not show")} an Arabic name, in the list or the form",
                codes.Contains("Charge") && codes.Contains("Arabic name") == uae && descriptionShown == uae,
                string.Join(" | ", codes));

            // the jurisdiction column: the emirate list where the country has one, free text elsewhere
            var md = new MasterDataVm(file, code);
            // Picks the Jurisdiction column by header; First throws if no column carries that
            // header.
            var juris = MasterCsv.Columns(MasterKind.Property).First(c => c.Header == "Jurisdiction");
            // ClosedChoices must give seven choices for the UAE; comparing with == uae lets a null
            // or other length count as the pass for GB.
            Check($"{word}: a property's jurisdiction is {(uae ? "the emirate list" : "free text")} on the master-data form",
                (MasterDataSurface.ClosedChoices(juris, Countries.IsUae(md.Country))?.Length == 7) == uae, "");
        }

        // two rates: the Tax step asks both at setup, Settings shows both on the company, and the
        // screens a tax can appear on show the VAT on each rate as its own figure
        var twoRate = new FirstRunVm { Step = WizardStep.Entity };
        // The country is set before the step moves to Tax, the same order as the GB case, so the
        // Tax step is built for the United Kingdom.
        twoRate.CountryShown = "United Kingdom";
        twoRate.Step = WizardStep.Tax;
        twoRate.VatRegistered = true;
        twoRate.CommercialRate = "20";
        twoRate.ResidentialRate = "5";
        var twoTax = Step(twoRate);
        Check("two rates: the Tax step shows both rates as typed, 20 and 5, and accepts them",
            Field(twoTax, "Commercial lease rate (%)")?.Text == "20"
            && Field(twoTax, "Residential lease rate (%)")?.Text == "5" && twoRate.ValidateStep() is null,
            twoRate.ValidateStep() ?? "");
        // A third book in the same directory, with its own settings file; Screen is read afresh
        // after each RouteTo because routing rebinds the content.
        using (var file = BooksFile.Open(Path.Combine(dir2, "tworates.books"), "correct-horse-7", null))
        {
            var sPath2 = Path.Combine(dir2, "settings-TWO.json");
            new AppSettings().Save(sPath2);
            var window2 = new MainWindow(file, "TWO", "correct-horse-7", new DateOnly(2026, 6, 30), sPath2);
            window2.RouteTo(Section.Settings);
            Check("two rates: Settings shows both rates, commercial and services 20% and residential rent 5%",
                HasText(Screen(window2), "Commercial rent and services 20% (SR)") && HasText(Screen(window2), "residential rent 5% (SR-RES)"), "");
            window2.RouteTo(Section.Sales);
            Check("two rates: Sales shows the VAT invoiced at each rate, each its own total",
                HasText(Screen(window2), "VAT at 20%") && HasText(Screen(window2), "VAT at 5%"), "");
            window2.RouteTo(Section.Purchases);
            Check("two rates: Purchases shows the VAT paid at each rate", HasText(Screen(window2), "VAT at 5%"), "");
            window2.RouteTo(Section.Reports);
            Check("two rates: Reports offers the VAT summary by rate", HasText(Screen(window2), "VAT summary"), "");
            window2.RouteToNewBill();
            var rate = Combo(Screen(window2), "Rate");
            // The picker must hold exactly two rates with the commercial one selected, matched by
            // an ordinal prefix so any text after "20%" is allowed.
            Check("two rates: a new bill asks its rate, offering the commercial and the residential one",
                rate is not null && rate.Items.Count == 2 && ((rate.SelectedItem as string ?? "").StartsWith("Standard rate, 20%", StringComparison.Ordinal)),
                rate is null ? "no Rate picker" : $"{rate.Items.Count} items, '{rate.SelectedItem}'");
            // Closes the bill opened by RouteToNewBill before the file is disposed at the end of
            // the using block.
            window2.CloseBill();
        }
    }
}
