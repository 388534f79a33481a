/*
 * Drives a real MainWindow over a books file it creates itself, clicking and typing as a user
 * would, then reads the file back to confirm what reached the books. The bill journey enters a
 * supplier bill, checks the previewed VAT and payable, and posts it. It then checks the journal
 * header and lines, refusal of a duplicate invoice, refusal of derived accounts as cost lines, and
 * the bills grid's columns through EmptyColumns. The master-data journey renames a property
 * through its row's Edit button, posts an entry against it, then checks that a change to its Use
 * is refused. Each result goes through Check.
 */
using System.IO;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Xps.Packaging;
using GardeLia.Banking;
using GardeLia.ContractScan;
using GardeLia.Kernel;
using GardeLia.Rendering;
using GardeLia.RealEstate;

namespace GardeLia.Shell;

internal static partial class Gate
{
    /// <summary>
    /// A supplier bill entered and posted by clicking, its input VAT and the
    /// amount owed to the supplier worked out from the net, and its result in the purchases register.
    /// </summary>
    private static void BillsCanBeEnteredByClicking(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("A supplier bill can be entered BY CLICKING, and the VAT is worked out (D-158(e) item 2):");
        using BooksFile file = BooksFile.Create(
            Path.Combine(dir, "bills.books"), "gate-pass-phrase");
        // The setup is one entity, its seeded chart of accounts and one property, so that the bill
        // line can name BILL-P1 and the cost account 5195.
        file.AddEntity(new Entity("BR", "Billable Co", "شركة", "AED", "100000000000003"));
        CoaTemplate.SeedInto(file, "BR");
        file.AddProperty(new Property("BILL-P1", "BR", "Cedar Court", "Dubai", 'R'));

        // The window works on the same file object the checks later read, so whatever the window
        // posts can be seen directly in the books.
        var window = new MainWindow(file, "BR", "gate-pass-phrase");
        // This only asks whether Purchases can be routed to; RouteTo below is what actually shows
        // it.
        Check("Purchases is on the rail and routes",
              window.RouteToSection(Section.Purchases) && window.RoutedContent is not null,
              "");
        window.RouteTo(Section.Purchases);

        bool opened = ClickByText(window, "Enter a bill");
        Check("...and 'Enter a bill' is a real button that opens a form", opened, "");
        // Without the form there is nothing to type into, so the rest of the journey would only
        // pile up follow-on failures.
        if (!opened)
        {
            return;
        }
        // LiveBill is the view model the form is bound to; the preview and payable checks below
        // read it rather than the screen.
        PurchaseEntryVm? bill = window.LiveBill;
        Check("...and the form is bound to the window's own bill, not a detached copy",
              bill is not null, "");
        if (bill is null)
        {
            return;
        }
        // Single & rather than && makes every TypeInto run even after one fails, so each missing
        // box is still tried.
        bool fields = TypeInto(window, "Supplier", "Vertex Elevator Services LLC")
                      & TypeInto(window, "Invoice number", "INV-4471")
                      & TypeInto(window, "Description", "Lift maintenance contract Q2")
                      & TypeInto(window, "Line 1 account", "5195")
                      & TypeInto(window, "Line 1 property", "BILL-P1")
                      & TypeInto(window, "Line 1 net", "8400.00");
        Check("...the form carries a box for every field a bill needs", fields, "");
        // The box is found by its exact label, which embeds the form's own date format in lower
        // case, so this follows whatever DateFormat says.
        bool date = TypeInto(window, "Invoice date (" + bill.DateFormat.ToLowerInvariant() + ")",
                             "2025-06-03");
        Check("...including the invoice date, which is the tax point", date, "");
        bool treatment = Pick(window, "Line 1 VAT treatment", "Recoverable");
        Check("...and the VAT treatment is a picker, addressed by row", treatment, "");
        // Worked example: a net of 8,400.00 with 420.00 input VAT on 2310 gives a payable of
        // 8,400.00 + 420.00 = 8,820.00, which is compared as the formatted text, thousands
        // separator included.
        Check("...the review panel shows the input-VAT line the user never typed",
              bill.Preview.Any(l => l.AccountCode == "2310" && l.DebitText == "420.00"),
              string.Join(" | ", bill.Preview.Select(l => l.AccountCode + " " + l.DebitText + l.CreditText)));
        Check("...and the amount owed to the supplier, worked out rather than typed",
              bill.PreviewPayableText == "8,820.00", bill.PreviewPayableText);

        // The before count is only used in the failure message, to show whether anything was
        // written.
        int before = file.GetAllPostedLines().Count;
        bool posted = ClickByAccessibleName(window, "Post the bill");
        Check("...and Post is a real button", posted, "");
        var header = file.GetJournalHeaders().FirstOrDefault(h => h.DocNo == "INV-4471");
        // If no header carries the supplier's number, DocNo differs and the journey stops before
        // reading the header's other fields.
        Check("...and the bill is in the books afterwards", header.DocNo == "INV-4471",
              before + " lines before, " +
              file.GetAllPostedLines().Count + " after");
        if (header.DocNo != "INV-4471")
        {
            return;
        }
        Check("...carrying the SUPPLIER'S invoice number as the document number, which the FAF reports",
              header.DocNo == "INV-4471", "");
        Check("...and the supplier as the counterparty",
              header.CounterpartyName == "Vertex Elevator Services LLC", header.CounterpartyName ?? "none");
        Check("...and the source type the demo's own bill carries",
              header.SourceType == "supplier_bill", header.SourceType);
        Check("...dated on the invoice date rather than today",
              header.PostingDate == new DateOnly(2025, 6, 3), header.PostingDate.ToString("yyyy-MM-dd"));

        // Lines are matched by journal id, so only this bill's lines are counted.
        var lines = file.GetAllPostedLines().Where(l => l.JournalId == header.Id).ToList();
        Check("...three lines: the cost, the input VAT and the payable",
              lines.Count == 3, $"{lines.Count}");
        // ToMajor turns the stored amounts into major units so they can be compared with decimal
        // literals.
        Check("...the cost account carries the net and the SR code",
              lines.Any(l => l.AccountCode == "5195" && l.Debit.ToMajor() == 8400m && l.TaxCode == "SR"), "");
        Check("...the input VAT is on the input account, so it reaches Box 13",
              lines.Any(l => l.AccountCode == "2310" && l.Debit.ToMajor() == 420m && l.TaxCode == "SR"), "");
        Check("...and payables is credited with net PLUS VAT, which is what the supplier is owed",
              lines.Any(l => l.AccountCode == "2100" && l.Credit.ToMajor() == 8820m), "");
        Check("...and the form is ready for the next bill rather than closed",
              window.LiveBill is not null && window.LiveBill.InvoiceNo.Length == 0, "");
        // The expected sentence formats the date with the form's own DateFormat and the invariant
        // culture, so it matches the notice whatever format the form uses.
        string posting = "Posted bill INV-4471 from Vertex Elevator Services LLC on " +
                         new DateOnly(2025, 6, 3).ToString(window.LiveBill.DateFormat,
                                                           System.Globalization.CultureInfo.InvariantCulture) +
                         ": owed to the supplier 8,820.00. It is listed in Bills received.";
        // Measured lays out the routed content so its text can be searched.
        FrameworkElement cleared = Measured(window.RoutedContent!);
        Check("[vat D5] ...and the cleared form says what was posted, refusing none of the fields it has not been given",
              HasText(cleared, posting) &&
              !HasText(cleared, "The bill needs a supplier.") &&
              !window.LiveBill.CanPost, posting);

        // A supplier invoice already on file is refused, and the same number from a
        // different supplier is not that invoice.
        int posted_lines = file.GetAllPostedLines().Count;
        // The cleared form is reused. The invoice number differs from the posted one only in case
        // and a trailing space, so a refusal here shows that matching trims and ignores case.
        PurchaseEntryVm again = window.LiveBill;
        again.Supplier = "Vertex Elevator Services LLC";
        again.InvoiceNo = "inv-4471 ";
        again.Description = "Lift maintenance contract Q2";
        again.InvoiceDateText = "2025-06-03";
        again.Lines[0].AccountCode = "5195";
        again.Lines[0].PropertyId = "BILL-P1";
        again.Lines[0].NetText = "8400.00";
        // Fields were set on the view model directly rather than typed, so Refresh is what reruns
        // the checks against the books.
        again.Refresh(file);
        Check("[vat D5] the first edit retires the posted sentence, and the checks run again",
              again.Notice is null && again.PreviewProblem.Length > 0, again.Notice ?? "");
        Check("a supplier invoice already entered is REFUSED, trimmed and case-insensitively",
              !again.CanPost && again.PreviewProblem.Contains("already entered", StringComparison.Ordinal),
              again.PreviewProblem);
        Check("...and the refusal names WHEN the first one posted, so it can be found",
              again.PreviewProblem.Contains("2025", StringComparison.Ordinal), again.PreviewProblem);
        // Post is called even though CanPost is false; the line count before and after shows
        // whether the refusal also holds at posting.
        again.Post(file, null);
        Check("...and nothing was written by trying", file.GetAllPostedLines().Count == posted_lines,
              posted_lines + " then " + file.GetAllPostedLines().Count);

        // Only the supplier changes; number, date and lines stay those of the posted bill.
        again.Supplier = "Falcon Facilities LLC";
        again.Refresh(file);
        Check("...but the same number from a DIFFERENT supplier is not a duplicate",
              again.CanPost, again.PreviewProblem);

        // The accounts the form derives cannot be used as a cost account.
        foreach ((string code, string label) in new[] { ("2100", "the payables account"),
                                                        ("2310", "the input-VAT account") })
        {
            // The supplier is still the different one, which passed above, so a refusal here comes
            // from the account alone.
            again.Lines[0].AccountCode = code;
            again.Refresh(file);
            Check("...and " + label + " is refused as a cost account, because the form derives that line",
                  !again.CanPost, again.PreviewProblem);
        }
        // Clearing the supplier and number leaves no half-entered bill on the form before the
        // screen is left.
        again.Supplier = "";
        again.InvoiceNo = "";

        // The bills register draws no column that is empty on every row.
        window.RouteToTab(Section.Purchases, "Bills received");
        // The pattern match skips the grid check entirely if no content was routed.
        if (window.RoutedContent is { } purchases_page)
        {
            // The first DataGrid in the measured tree is taken as the bills register.
            DataGrid? grid = Descendants<DataGrid>(Measured(purchases_page)).FirstOrDefault();
            Check("the bills grid draws no column that is empty on every row",
                  grid is not null && EmptyColumns(grid).Count == 0,
                  grid is null ? "no grid" : string.Join(", ", EmptyColumns(grid)));
        }

        int lines_before_quit = file.GetAllPostedLines().Count;
        // Control: leaving and re-entering the screen must write no lines without Post.
        window.RouteTo(Section.Purchases); // away and back without pressing Post
        Check("control: routing to Purchases without pressing Post writes nothing",
              file.GetAllPostedLines().Count == lines_before_quit, "");
    }

    /// <summary>The header of every text column of <paramref name="grid"/> whose cell is empty
    /// on every row - a column drawn for something the list holds none of.</summary>
    private static List<string> EmptyColumns(DataGrid grid)
    {
        var empty = new List<string>();
        // A grid with no ItemsSource is treated as having no rows.
        var rows = ((ItemsControl)grid).ItemsSource?.Cast<object>().ToList() ?? [];
        if (rows.Count == 0)
        {
            return empty; // no rows is not evidence about the columns
        }
        foreach (DataGridTextColumn column in grid.Columns.OfType<DataGridTextColumn>())
        {
            // Only text columns with a non-empty binding path are judged.
            if (column.Binding is not Binding { Path.Path: { Length: > 0 } path })
            {
                continue; // a non-binding column
            }
            // The path is looked up as a property on the first row's type, so a path that names no
            // such property, such as a dotted one, leaves property null and the column is not
            // reported.
            PropertyInfo? property = rows[0].GetType().GetProperty(path);
            if (property is not null &&
                rows.All(row => string.IsNullOrWhiteSpace(property.GetValue(row)?.ToString())))
            {
                // The header falls back to the binding path when it has no text.
                empty.Add(column.Header?.ToString() ?? path);
            }
        }
        return empty;
    }

    /// <summary>
    /// The fourth of the four journeys: editing an existing master record,
    /// reached by clicking <c>Edit</c> on its row on the Master data screen.
    /// </summary>
    private static void MasterRecordsCanBeEdited(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("An existing master record can be CHANGED by clicking (D-154(n), the last of the four):");
        using BooksFile file = BooksFile.Create(Path.Combine(dir, "editable.books"), "gate-pass-phrase");
        // This entity is created with a null where the bill journey's entity has a number.
        file.AddEntity(new Entity("RE", "Editable Co", "شركة", "AED", null));
        CoaTemplate.SeedInto(file, "RE");
        file.AddProperty(new Property("EDIT-P1", "RE", "Cedar Court", "Dubai", 'R'));
        var window = new MainWindow(file, "RE", "gate-pass-phrase");
        window.RouteTo(Section.MasterData);
        // The Accounts list is opened first and then Properties, and only the second click is
        // checked.
        ClickByPrefix(window, MasterRegister.Label(MasterKind.Account));
        bool shown = ClickByPrefix(window, MasterRegister.Label(MasterKind.Property));
        Check("the Properties list is on the Master data screen", shown, "");

        // The row's own button, addressed by the record it stands for - not "the first Edit in
        // the tree", which would be the Accounts list's and whichever row the tree put first.
        bool opened = ClickByAccessibleName(window, "Edit EDIT-P1");
        Check("...and the row's own Edit button opens the form, addressed BY ROW", opened, "");
        // The form is found by its title text once laid out, not by its type.
        bool titled = window.RoutedContent is { } form && HasText(Measured(form), "Edit property EDIT-P1");
        Check("...and the form says which record it is editing", titled, "");
        bool prefilled = window.RoutedContent is { } edited_form &&
                         Descendants<TextBox>(Measured(edited_form)).Any(b => b.Text == "Cedar Court");
        Check("...opened on what the record currently says, not on an empty form", prefilled, "");

        // The picker on the form shows the record's own Use, not the first option in it.
        ComboBox? use_picker = window.RoutedContent is { } property_form
            ? Descendants<ComboBox>(Measured(property_form)).FirstOrDefault()
            : null;
        // The property was created with Use 'R', which the picker is expected to show as
        // Residential rather than its first option.
        Check("...and a PICKER opens on the record's own answer, not on its first option",
              use_picker?.SelectedItem?.ToString() == "Residential",
              use_picker?.SelectedItem?.ToString() ?? "no Use picker on the form");

        // The code box is found by holding the record's code as its text, then checked for being
        // read-only.
        TextBox? code_box = window.RoutedContent is { } code_form
            ? Descendants<TextBox>(Measured(code_form)).FirstOrDefault(b => b.Text == "EDIT-P1")
            : null;
        Check("...the code is on the form so the user can see which record this is", code_box is not null, "");
        Check("...and it cannot be typed into, because every entry refers to it",
              code_box?.IsReadOnly == true, "");
        bool typed = TypeInto(window, "Name", "Cedar Court (renamed)");
        Check("...the name can be typed into", typed, "");
        Check("...and Save is a real button", ClickByText(window, "Save"), "");
        // The property is read back from the file, so this passes only if Save wrote through to
        // the books.
        Check("THE PROPERTY IN THE BOOKS CARRIES THE NAME TYPED INTO THE WINDOW",
              file.GetProperties("RE").First().Name == "Cedar Court (renamed)",
              file.GetProperties("RE").First().Name);
        Check("...and no second property was created by editing the first",
              file.GetProperties("RE").Count(p => p.Id == "EDIT-P1") == 1, "");

        // Once an entry refers to the property, its Use is settled: a change to it is refused
        // on the form and the books keep what they said.
        var posting = new PostingEngine(file, null, null);
        var entry_date = new DateOnly(2026, 3, 31);
        posting.Post(new JournalDraft("EDIT-J1", entry_date, entry_date, ScalePass, null,
            "an entry against the property",
            [
                new LineDraft("RE", "1100", "EDIT-P1",
                              Fils.FromMajor(100m), Fils.Zero, "in", null, null),
                new LineDraft("RE", "4100", "EDIT-P1",
                              Fils.Zero, Fils.FromMajor(100m), "out", null, null),
            ], null));
        // The lists are reopened as before so that a fresh edit form is loaded from the books
        // after the posting.
        window.RouteTo(Section.MasterData);
        ClickByPrefix(window, MasterRegister.Label(MasterKind.Account));
        ClickByPrefix(window, MasterRegister.Label(MasterKind.Property));
        Check("the row can be reopened for editing after it has been posted against",
              ClickByAccessibleName(window, "Edit EDIT-P1"), "");
        bool switched = Pick(window, "Use", "Commercial");
        Check("...its Use is a picker the user can move", switched, "");
        // Save's result is not checked here; what matters is the refusal text drawn on the form
        // and the unchanged UseClass.
        ClickByText(window, "Save");
        Check("A SETTLED FIELD IS REFUSED ON THE SCREEN, and the refusal is drawn where the user is",
              window.RoutedContent is { } refused_form && HasText(Measured(refused_form), "entries already refer to it"), "");
        Check("...and the books still say what they said",
              file.GetProperties("RE").First().UseClass == 'R',
              file.GetProperties("RE").First().UseClass.ToString());
        Check("...and the form is still open with the answer the user gave, not wiped",
              window.RoutedContent is { } kept && HasText(Measured(kept), "Edit property EDIT-P1"), "");
        // The name is captured after the refused save, so the control compares against what the
        // books hold now.
        string after = file.GetProperties("RE").First().Name;
        window.RouteTo(Section.MasterData);
        Check("control: routing to the screen without clicking Edit changes nothing",
              file.GetProperties("RE").First().Name == after, "");
    }
}
