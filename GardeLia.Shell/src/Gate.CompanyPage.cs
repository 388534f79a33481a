/*
 * Drives the Settings screen's Company page through a real MainWindow over books files on disk,
 * checking both what the page shows and what reaches the books. The first block uses seeded demo
 * books for "PCP" to cover a name edit, a rejected TRN and an accepted TRN. The second block uses
 * books built from a not-registered wizard answer for "HBL" to cover registering for VAT with a
 * date and then correcting that date. Each text edit is followed by Settle before the books or
 * screen are read. After each press or choice, the screen is measured again.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GardeLia.Kernel;
using GardeLia.Rendering;
namespace GardeLia.Shell;
internal static partial class Gate
{
  private static void CompanyPage(string dir)
  {
    // Raises ClickEvent on the button itself, so the button's Click handlers run synchronously
    // without any mouse or keyboard input.
    void Press(ButtonBase button) => button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

    // The Saved indicator the cards cite: its text element, shown.
    bool SavedShown(FrameworkElement root)
    {
      // Takes the first TextBlock whose text is exactly "Saved" and requires it to be Visible. A
      // hidden or collapsed indicator, or none at all, reads as not shown.
      TextBlock? saved = VisualAll<TextBlock>(root).FirstOrDefault(t => t.Text == "Saved");
      return saved != null && saved.Visibility == Visibility.Visible;
    }

    // The not-registered company's tax rate rows, read back from the books.
    int TaxRateCount(BooksFile books) => books.GetTaxRates("HBL").Count;

    CompanyPageModels(dir);
    Console.WriteLine();
    Console.WriteLine("The Company page on the Windows Settings screen (D-289):");
    string cp = Path.Combine(dir, "d289-company-screen");
    Directory.CreateDirectory(cp);
    // The books file is disposed when this block ends, before the second books file is created in
    // the same folder.
    using (var books = BooksFile.Create(Path.Combine(cp, "demo.books"), ScalePass))
    {
      // Looks the entity up again on every call, so each check reads the books as they are now;
      // Single throws unless exactly one "PCP" exists.
      Entity Company() => books.GetEntities().Single(e => e.Id == "PCP");

      DemoBooks.SeedDemoBooks(books);
      var w = new MainWindow(books, "PCP", ScalePass,
        new DateOnly(2025, 6, 30), Path.Combine(cp, "settings-never-written.json"));
      w.RouteTo(Section.Settings);
      FrameworkElement settings = Measured(w);
      // The "Registered for VAT" combo must be absent here: these books already carry a TRN, so
      // the answer is shown rather than asked.
      Check("1.9: Settings opens on a Company card carrying the name, the registration and the TRN in setup's own fields",
        HasText(settings, "Company")
        && FindNamed<TextBox>(settings, "Name (English)")?.Text == "Pearl Crescent Properties LLC"
        && FindNamed<TextBox>(settings, "Tax registration number")?.Text == "100000000000047"
        && FindNamed<ComboBox>(settings, "Registered for VAT") == null
        && HasText(settings, "Set when the books were created."));

      // If the box is not found, the edit is skipped and the following Check fails instead of
      // throwing.
      TextBox? name = FindNamed<TextBox>(settings, "Name (English)");
      if (name != null)
        name.Text = "Pearl Crescent Real Estate LLC";                   // the user's edit
      Settle();
      Check("1.9: typing a corrected name writes it at once, says Saved, and the Company line reads it",
        Company().NameEn == "Pearl Crescent Real Estate LLC"
        && HasText(settings, "Saved")
        && HasText(settings, "Pearl Crescent Real Estate LLC · United Arab Emirates · registered, 100000000000047"));

      // "12345" has 5 digits, not 15, so the stored TRN must stay "100000000000047".
      TextBox? trn = FindNamed<TextBox>(settings, "Tax registration number");
      if (trn != null)
        trn.Text = "12345";
      Settle();
      Check("1.9: a TRN that is not 15 digits is not written; the card says why and that the books keep the last one",
        Company().Trn == "100000000000047"
        && HasText(settings, "Not saved yet: A UAE TRN is 15 digits. The books keep the company as it was."));
      Check("N9 D1: ...and the name's Saved comes down while the refusal shows, so nothing reads as the bad TRN written",
        !SavedShown(settings));
      // A 15-digit value passes the length rule, so it replaces the stored TRN.
      if (trn != null)
        trn.Text = "100000000000055";
      Settle();
      Check("...a whole one is written and the refusal goes",
        Company().Trn == "100000000000055" && !HasText(settings, "Not saved yet"));
      Check("N9 D1: ...and Saved is back, after the write", SavedShown(settings));

      w.RouteTo(Section.Home);
      Check("...and the next screen's header carries the corrected name",
        HasText(Measured(w), "Pearl Crescent Real Estate LLC"));
    }

    // These answers feed both the wizard surface and CountryBooks below, so the not-registered
    // books match what the wizard was told.
    var first = new FirstRunVm { Step = WizardStep.Tax, NameEn = "Harbour Lettings LLC", VatRegistered = false };
    Check("the wizard's Tax step, answered No, names the Company page",
      HasText(Measured(AppSurfaces.Wizard(first, null, null, null, null, null, null)),
        "No VAT will be charged. If you register later, record it under Settings, Company, from the date it took effect: GardeLia adds the 5% rate from that day."));

    // Not registered: the page asks the question and opens the field when it is answered Yes.
    using (var books = CountryBooks(first, "HBL", Path.Combine(cp, "uae-not-registered.books")))
    {
      var screen = new MainWindow(books, "HBL", "correct-horse-7", new DateOnly(2025, 6, 30),
        Path.Combine(cp, "settings-never-written-2.json"));
      screen.RouteTo(Section.Settings);
      FrameworkElement s = Measured(screen);
      ComboBox? ask = FindNamed<ComboBox>(s, "Registered for VAT");
      Check("1.10: not-registered books are asked Registered for VAT, No, with the note naming this page",
        ask?.SelectedItem as string == "No"
        && HasText(s, "No VAT will be charged. If you register later, record it under Settings, Company, from the date it took effect: GardeLia adds the 5% rate from that day.")
        && FindNamed<TextBox>(s, "Tax registration number") == null);

      if (ask != null)
        ask.SelectedItem = "Yes";                                       // the user's answer
      // Choosing Yes changes which fields exist, so the tree is measured again and s is replaced
      // before searching it.
      s = Measured(screen);
      // Dates are formatted with the default settings' pattern and the invariant culture, so the
      // expected strings match what the page renders.
      var format = new DisplayFormat(new AppSettings()).DateFormat;
      string Dated(DateOnly date) => date.ToString(format!, System.Globalization.CultureInfo.InvariantCulture);
      Check("1.10: Yes opens the TRN and the date, and the button says what it adds before it is pressed",
        FindNamed<TextBox>(s, "Tax registration number") != null
        && FindNamed<TextBox>(s, "Registered for VAT from") != null
        && FindButton(s, "Register for VAT from this date") != null
        && HasText(s, "Adds the 5% standard rate from that day and records the TRN above."));

      Button? register = FindButton(s, "Register for VAT from this date");
      // No date has been typed yet; the refusal must leave the single existing rate row, so the
      // count stays at 1.
      if (register != null)
        Press(register);                                              // no date is said
      s = Measured(screen);
      Check("1.10: pressed with no date, it refuses in words that say what to type, and adds nothing",
        HasText(s, "Not registered yet: Type the date your registration took effect")
        && TaxRateCount(books) == 1);
      Check("N9 D1: ...and no Saved stands under the refusal", !SavedShown(s));

      TextBox? trn = FindNamed<TextBox>(s, "Tax registration number");
      if (trn != null)
        trn.Text = "100123456700003";
      TextBox? from = FindNamed<TextBox>(s, "Registered for VAT from");
      if (from != null)
        from.Text = new DateOnly(2025, 3, 1).ToString(format!, System.Globalization.CultureInfo.InvariantCulture);
      Settle();
      // The button is looked up again after Settle, since the earlier reference may no longer be
      // in the current tree.
      register = FindButton(s, "Register for VAT from this date");
      if (register != null)
        Press(register);
      s = Measured(screen);
      // RateBasisPoints 500 is 500/10000, i.e. 5%. A count of 2 means exactly one row was added to
      // the original one.
      Check("1.10: pressed with the TRN and the date: one dated 5% row, and the card says so",
        TaxRateCount(books) == 2
        && books.GetTaxRate("HBL", "SR", new DateOnly(2025, 3, 1))?.RateBasisPoints == 500
        && HasText(s, "the standard rate of 5% applies to entries dated from that day"));
      Check("...the answer is shown, not asked, the button is gone, and Tax rates reads 5%",
        FindNamed<ComboBox>(s, "Registered for VAT") == null
        && FindButton(s, "Register for VAT from this date") == null
        && HasText(s, "Yes, from") && HasText(s, "Standard rate 5% (SR)"));

      // The registration is corrected while no entry has been posted.
      Check("D-298: with no entry posted, the card offers the date's correction and says what it moves before the press",
        FindNamed<TextBox>(s, "Correct the VAT registration date") != null
        && FindButton(s, "Correct the date") != null
        && HasText(s, $"Moves the registration, and the standard rate it added, from {Dated(new DateOnly(2025, 3, 1))} to the date typed."));
      TextBox? correct = FindNamed<TextBox>(s, "Correct the VAT registration date");
      if (correct != null)
        correct.Text = Dated(new DateOnly(2025, 2, 1));
      Settle();
      Button? correctDate = FindButton(s, "Correct the date");
      if (correctDate != null)
        Press(correctDate);
      s = Measured(screen);
      // A count still at 2 means the row was moved, not duplicated. The lookup on 28 February
      // falls inside the new range starting 1 February, which proves the rate now covers days
      // before the old 1 March start.
      Check("D-298: pressed with 1 February: the 5% row moves to that day, and the card says what changed",
        TaxRateCount(books) == 2
        && books.GetTaxRate("HBL", "SR", new DateOnly(2025, 2, 1))?.RateBasisPoints == 500
        && books.GetTaxRate("HBL", "SR", new DateOnly(2025, 2, 28))?.RateBasisPoints == 500
        && HasText(s, $"Corrected: registered from {Dated(new DateOnly(2025, 2, 1))}, not {Dated(new DateOnly(2025, 3, 1))}.")
        && HasText(s, "Yes, from " + Dated(new DateOnly(2025, 2, 1))));
    }
  }
}
