using System.IO;
using System.Windows.Controls;
using GardeLia.Kernel;
using GardeLia.Shell;
using GardeLia.RealEstate;

namespace GardeLia.Shell;

/// <summary>
/// The money-path capture: a new scratch GardeLia file under the out dir (the SeedInto codes,
/// the settings written beside it), walked through the real MainWindow — each page's empty
/// state, Home after a property is added, the journal half out of balance, and the bill
/// validation errors.
/// </summary>
internal static class ShotsMoney
{
    internal static void Run(string outDir, Action<MainWindow, string, int> capture)
    {
        var moneyFile = Path.Combine(outDir, "shots-new-books.books");
        // Leftovers from an earlier run are removed first so Create starts on an empty path.
        foreach (var sidecar in BooksFile.SidecarPaths(moneyFile))
            if (File.Exists(sidecar)) File.Delete(sidecar);
        {
            // The using block disposes the books before the cleanup below deletes its files.
            using var books = BooksFile.Create(moneyFile, "shots-pass-phrase-1");
            books.AddEntity(new Entity("NEW", "Cedar Holdings LLC", "Cedar Holdings LLC", "AED", null));
            CoaTemplate.SeedInto(books, "NEW");
            var settingsPath = Path.Combine(outDir, "shots-money-settings.json");
            // Day-month-year order is saved before the window is built, so dates render that way.
            new AppSettings { DateOrder = DateOrder.DayMonthYear, Theme = Shots.ShotTheme }.Save(settingsPath);
            // The date is fixed, so captured pages do not move with the day the run happens.
            var moneyWindow = new MainWindow(books, "NEW", "shots-pass-phrase-1",
                new DateOnly(2025, 6, 30), settingsPath);
            // Each page's empty state on the new books.
            foreach (var (section, name) in new[]
            {
                (Section.Home, "money-1-home-new-books"),
                (Section.Journals, "money-2-journals-empty"),
                (Section.Banking, "money-3-banking-empty"),
                (Section.Sales, "money-4-sales-empty"),
                (Section.Purchases, "money-5-purchases-empty"),
                (Section.PdcRegister, "money-6-pdc-empty"),
                (Section.Properties, "money-7-properties-empty"),
            })
            {
                // Pages are captured before any property exists so each shows its empty state.
                moneyWindow.RouteTo(section);
                capture(moneyWindow, name, 900);
            }
            // With a property added, Home again.
            books.AddProperty(new Property("CEDAR-1", "NEW", "Cedar Court", "Dubai", 'R'));
            moneyWindow.RouteTo(Section.Home);
            capture(moneyWindow, "money-1-home-one-step-done", 900);
            // A half-made entry: one debit line, a one-sided sum.
            moneyWindow.RouteTo(Section.Journals);
            var half = moneyWindow.LiveEntry;
            // LiveEntry can be null; then the journal is captured as routing leaves it.
            if (half is not null)
            {
                half.Description = "Opening balances";
                half.Lines[0].AccountCode = "1100";
                half.Lines[0].PropertyId = "CEDAR-1";
                // Only the debit side is filled, so the entry stays out of balance.
                half.Lines[0].DebitText = "8400";
                // Shaped the way the row is left (the focus boundary; the capture has no keystrokes).
                half.ShapeAmounts(0);
                half.ResolveAccount(0);
            }
            moneyWindow.RouteToTab(Section.Journals, "New journal");
            capture(moneyWindow, "money-2-journal-half-out-of-balance", 1300);

            // The bill path: a half-made bill (an account-less line), refreshed — the errors
            // shown plainly by row.
            moneyWindow.RouteToNewBill();
            // The bill line gets no account, which is what makes the refresh report errors.
            var bill = moneyWindow.LiveBill;
            if (bill is not null)
            {
                bill.Supplier = "Vertex Elevator Services LLC";
                bill.InvoiceNo = "INV-4471";
                bill.Lines[0].PropertyId = "CEDAR-1";
                bill.Lines[0].NetText = JournalEntryVm.ShapeAmount("8400");
            }
            // The refresh runs even when LiveBill is null, so the capture still reflects the
            // route.
            moneyWindow.RefreshBill();
            capture(moneyWindow, "money-5-bill-error-post-off", 1300);
        }
        // The scratch file and its sidecars go afterwards.
        foreach (var sidecar in BooksFile.SidecarPaths(moneyFile))
            try { if (File.Exists(sidecar)) File.Delete(sidecar); } catch (IOException) { }
    }
}
