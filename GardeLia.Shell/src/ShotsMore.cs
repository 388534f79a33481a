using System.IO;
using GardeLia.Shell;
using GardeLia.Kernel;
using System.Windows.Automation;
using System.Windows.Controls;
using GardeLia.Rendering;
using GardeLia.RealEstate;

namespace GardeLia.Shell;

/// <summary>
/// The capture mode's remaining surfaces, split out of <see cref="Shots"/>: leases, master
/// data, reports, settings, About, Help and the export dialog on a new file, then the
/// filled-books captures on a seeded demo file.
/// </summary>
internal static class ShotsMore
{
    internal static void Run(string outDir, Action<MainWindow, string, int> capture)
    {
        // The new-books half — a scratch GardeLia file of its own (the filled half has
        // another, so the two never share one).
        var moneyFile = Path.Combine(outDir, "shots-more-new.books");
        // Each half uses its own file and pass phrase, so a stale file from either never reaches
        // the other.
        ShotsMore.Clear(moneyFile);
        {
            using var books = BooksFile.Create(moneyFile, "shots-pass-phrase-2");
            books.AddEntity(new Entity("NEW", "Cedar Holdings LLC", "Cedar Holdings LLC", "AED", null));
            CoaTemplate.SeedInto(books, "NEW");
            var settingsPath = Path.Combine(outDir, "shots-more-settings.json");
            new AppSettings { DateOrder = DateOrder.DayMonthYear, Theme = Shots.ShotTheme }.Save(settingsPath);
            var moneyWindow = new MainWindow(books, "NEW", "shots-pass-phrase-2",
                new DateOnly(2025, 6, 30), settingsPath);
            foreach (var (section, name) in new[]
            {
                (Section.Leases, "more-08-leases-empty"),
                (Section.MasterData, "more-09-master-data-new-books"),
                (Section.ContractScan, "more-10-contract-scan"),
                (Section.Reports, "more-11-reports-new-books"),
                (Section.Settings, "more-12-settings-new-books"),
                (Section.About, "more-13-about"),
                (Section.Help, "more-14-help"),
            })
            {
                moneyWindow.RouteTo(section);
                // These pages are captured at 1300 high, taller than the default, so their full
                // height is on the page.
                capture(moneyWindow, name, 1300);
            }
            moneyWindow.RouteToReviewQueue();
            capture(moneyWindow, "more-15-review-queue-empty", 900);
            // Each master kind's empty form; the property form also half-filled and then
            // saved, to show its refusal.
            foreach (var kind in System.Enum.GetValues<MasterKind>())
            {
                // Enum.GetValues walks every MasterKind, so a new kind gets its empty-form capture
                // with no change here.
                var masterState = moneyWindow.RouteToNewMasterEntry(kind);
                capture(moneyWindow, $"more-09-master-{kind.ToString().ToLowerInvariant()}-form-empty", 1300);
                if (kind == MasterKind.Property)
                {
                    // Only field 0 is set, so the save below meets a half-filled property form.
                    masterState.Set(0, "CEDAR-1");
                    // Routing back to master data brings the form on screen before the half
                    // capture.
                    moneyWindow.RouteTo(Section.MasterData);
                    capture(moneyWindow, "more-09-master-property-half", 1300);
                    moneyWindow.SaveMasterEntryNow();
                    capture(moneyWindow, "more-09-master-property-refused", 1300);
                }
            }
            // The lease form, half-filled, then saved to show its refusal.
            books.AddProperty(new Property("CEDAR-1", "NEW", "Cedar Court", "Dubai", 'R'));
            moneyWindow.RouteToTab(Section.Leases, "New lease");
            // If no lease form is live, both lease captures are skipped.
            if (moneyWindow.LiveLeaseEntry is { } holdLease)
            {
                holdLease.LeaseId = "L-CEDAR-01";
                holdLease.PropertyId = "CEDAR-1";
                // Refreshing after setting fields is what puts them on screen; the same holds
                // after Save.
                moneyWindow.RefreshLeases();
                capture(moneyWindow, "more-08-lease-form-half", 1600);
                // The lease has only an id and property, so Save is expected to refuse it.
                holdLease.Save(books, null, null);
                moneyWindow.RefreshLeases();
                capture(moneyWindow, "more-08-lease-form-refused", 1600);
            }
            // The export dialog over the new books.
            moneyWindow.RouteToExport("Trial balance");
            capture(moneyWindow, "more-11-export-dialog-new-books", 900);
        }
        // The file is cleared once its using block has closed it, before the demo half starts.
        ShotsMore.Clear(moneyFile);
        // The filled-books half — the demo books with their review queue and a bank
        // statement adopted: every page populated, the review queue, a lease and a charge
        // code opened, a new bill, the export dialog and a Help search.
        var demoFile = Path.Combine(outDir, "shots-more-demo.books");
        ShotsMore.Clear(demoFile);
        {
            using var books = BooksFile.Create(demoFile, "shots-pass-phrase-3");
            DemoBooks.SeedDemoBooks(books);
            // The review queue is seeded after the demo books, from the same file.
            DemoBooks.SeedReviewQueue(new ReviewQueue(books));

            var settingsPath = Path.Combine(outDir, "shots-more-demo-settings.json");
            new AppSettings { Theme = Shots.ShotTheme }.Save(settingsPath);
            // "PCP" is the entity the demo seed is expected to provide.
            var demoWindow = new MainWindow(books, "PCP", "shots-pass-phrase-3",
                new DateOnly(2025, 6, 30), settingsPath);
            // The statement is adopted before the page walk, so banking shows it.
            demoWindow.AdoptStatement(DemoBooks.DemoStatement(books, "PCP"),
                "account …3456, from the file statement-2025-06.sta");
            foreach (var section in System.Enum.GetValues<Section>())
            {
                demoWindow.RouteTo(section);
                // Section numbers are padded to two digits and offset by one, so the first section
                // is "filled-01".
                capture(demoWindow, $"filled-{(int)section + 1:00}-{section.ToString().ToLowerInvariant()}", 1600);
            }
            demoWindow.RouteToReviewQueue();
            capture(demoWindow, "filled-review-queue", 900);
            demoWindow.RouteToLease("L-MARINA-07");
            capture(demoWindow, "filled-lease-open", 2400);
            demoWindow.RouteToChargeCode("service_charge");
            capture(demoWindow, "filled-charge-code-edit", 2400);
            demoWindow.RouteToNewBill();
            capture(demoWindow, "filled-bill-new", 1300);
            // The bill is closed first so the export dialog is not captured over it.
            demoWindow.CloseBill();
            demoWindow.RouteToExport("Trial balance");
            capture(demoWindow, "filled-export-dialog", 900);
            demoWindow.RouteToHelpSearch("reversal");
            capture(demoWindow, "filled-help-search", 1300);
        }
        // Failed deletes are swallowed so a locked file does not end the run.
        ShotsMore.Clear(demoFile);
    }

    /// <summary>Clears a scratch file and its sidecars.</summary>
    private static void Clear(string path)
    {
        // Each sidecar is deleted on its own; an IOException on one still lets the others be
        // tried.
        foreach (var sidecar in BooksFile.SidecarPaths(path))
            try { if (File.Exists(sidecar)) File.Delete(sidecar); } catch (IOException) { }
    }

}
