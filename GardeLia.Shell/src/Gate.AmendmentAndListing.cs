using GardeLia.Kernel;
using GardeLia.RealEstate;

namespace GardeLia.Shell;

/// <summary>
/// Amending a lease, entered and shown on the Windows screen, and
/// the listing's own features, walked on the Windows screen.
/// </summary>
internal static partial class Gate
{
    private static void LeaseIsAmended(string dir)
    {
        // Two twelve-month rent steps, the second at the higher rent.
        static GardeLia.RealEstate.Lease Escalating(string id, System.DateOnly start) =>
            new(id, "E1", "P-TOWER", "Tenant " + id, LeaseType.CommercialStandard, start,
                [new RentSegment(12, Fils.FromMajor(ScaleRows)),
                 new RentSegment(12, Fils.FromMajor(12_000m))]);

        System.Console.WriteLine();
        System.Console.WriteLine("Amending a lease (D-247 G11):");
        BooksFile books = LeaseBooks(dir, "d247-amendment.books");
        try
        {
            ReviewQueue queue = new(books);
            var today = new System.DateOnly(2027, 1, 20);
            // An empty amendment list counts the same as none.
            bool NoneAmended() => books.GetLeases("E1").All(l =>
                l.Amendments is not { Count: > 0 });

            books.AddLease(ReMasters.ToMaster(Escalating("L-A1",
                new System.DateOnly(2025, 1, 1))));
            books.AddLease(ReMasters.ToMaster(Escalating("L-A2",
                new System.DateOnly(2026, 1, 1))));
            books.AddLease(ReMasters.ToMaster(Escalating("L-A3",
                new System.DateOnly(2025, 1, 15))));          // a mid-month start
            books.AddLease(ReMasters.ToMaster(Escalating("L-A4",
                new System.DateOnly(2025, 1, 1))));

            // The form is read before any click, so its wording is checked as the user first sees
            // it.
            RegisterEntryVm form = Form(books, RegisterForm.Amendment, today);
            Check("Amend a lease says before the click what Save does and that nothing "
                  + "goes to the queue; Back goes to leases",
                form.Title == "Amend a lease"
                && form.Intro.Contains("nothing goes to the review queue")
                && form.BackLabel == "Back to leases" && form.SaveLabel == "Amend the lease", "");
            Check("it offers every lease still running to its term",
                form.Fields[0].Choices.Select(c => c.Code).SequenceEqual(new[]
                    { "L-A1", "L-A2", "L-A3", "L-A4" }), "");

            string Refused(string lease, string from, string steps)
            {
                RegisterEntryVm vm = Form(books, RegisterForm.Amendment, today,
                    ("Lease", lease), ("From month", from), ("New rent steps", steps));
                return vm.Save(queue) is null ? string.Join(" ", vm.Refusals) : "SAVED";
            }

            // These first refusals need no prior state. Each one builds a fresh form, so values
            // never carry over between them.
            string d = Refused("L-A1", "2025-07-01", "twelve at ten thousand");
            Check("REFUSED: rent steps that are not months at a rent",
                d.Contains("is not months at a rent"), d);
            d = Refused("L-A1", "2024-12-01", "12 at 10,500");
            Check("REFUSED: a month before the lease began",
                d.Contains("after that month"), d);
            d = Refused("L-A1", "2027-01-01", "12 at 10,500");
            Check("REFUSED: a month after its end, which is a renewal",
                d.Contains("its renewal"), d);

            // A lease that starts part-way through a month: Modify refuses it, so
            // the form must too and name the matter.
            d = Refused("L-A3", "2025-07-01", "18 at 10,500");
            // L-A3 starts on 2025-01-15, so its mid-month start is refused whatever month the
            // amendment is from.
            Check("REFUSED: a lease that starts mid-month, which Modify refuses",
                d.Contains("part of the way through a month"), d);

            // A lease already ended early refuses the amendment naming its date,
            // and is no longer offered.
            RegisterEntryVm ter = Form(books, RegisterForm.Termination, today,
                ("Lease", "L-A4"), ("Last day", "2025-06-30"));
            // L-A4 has to be ended before it is amended, so the refusal names the last day and the
            // lease drops out of the choices.
            _ = ter.Save(queue);
            d = Refused("L-A4", "2025-04-01", "12 at 10,500");
            Check("REFUSED: a lease already ended early, which is no longer offered",
                d.Contains("ended early on 2025-06-30")
                && Form(books, RegisterForm.Amendment, today).Fields[0].Choices
                    .All(c => c.Code != "L-A4"), d);

            // A month already recognised refuses the amendment until it is reversed.
            LeaseCatchUp.Run(books, queue, "E1", new System.DateOnly(2025, 6, 30), today);
            queue.AcceptAll("E1");
            d = Refused("L-A1", "2025-04-01", "21 at 10,500");
            Check("REFUSED: a month from the amendment already recognised, until it is reversed",
                d.Contains("from 2025-04 are already recognised"), d);

            // A proposal waiting in the review queue at the old rent refuses it,
            // naming the months.
            LeaseCatchUp.Run(books, queue, "E1", new System.DateOnly(2025, 9, 30), today);
            d = Refused("L-A1", "2025-08-01", "17 at 10,500");
            Check("REFUSED: recognition for those months waiting in the review queue at the old rent",
                d.Contains("for 2025-08 waits in the review queue"), d);
            // This runs before any save, so every refusal above is shown to have written nothing.
            Check("...and nothing refused amended a lease", NoneAmended(), "");

            // The proposals for L-A1 waiting at the old rent are rejected first.
            foreach (ReviewItem item in queue.Pending("E1")
                .Where(i => i.Draft.SourceDocumentId == "L-A1").ToList())
            {
                queue.Reject(item.Id, "amended from July");
            }

            // The saved amendment: prior steps kept, timing said, the lease its
            // answer, and nothing sent to the queue.
            int before = queue.PendingCount("E1");
            // A date of 2025-07-15 is taken as the month 2025-07, so the amendment starts at
            // lease-month 6 of L-A1.
            RegisterEntryVm saved = Form(books, RegisterForm.Amendment, today,
                ("Lease", "L-A1"), ("From month", "2025-07-15"),
                ("New rent steps", "6 at 10,500; 12 at 11,000"));
            string? said = saved.Save(queue);
            GardeLia.Kernel.LeaseMaster a1 = books.GetLeases("E1").Single(l => l.Id == "L-A1");
            // The count taken before the save shows that an amendment adds nothing to the queue.
            Check("saved: L-A1 is amended from 2025-07 and now runs to 2026-12-31, "
                  + "and nothing went to the queue",
                said is not null && said.Contains(
                        "amended from 2025-07 and now runs to 2026-12-31, 24 months")
                && queue.PendingCount("E1") == before, said ?? string.Join(" ", saved.Refusals));

            // The old six steps kept to July and the new ones from it, prior
            // detail kept as proof; and the schedule straight-lines afresh.
            bool shape = a1.Segments.Select(s => (s.Months, s.MonthlyCashRent)).SequenceEqual([
                    (6, Fils.FromMajor(ScaleRows)),
                    (6, Fils.FromMajor(10_500m)),
                    (12, Fils.FromMajor(11_000m))])
                && a1.Amendments is { Count: 1 } am && am[0] is { FromIndex: 6 } a
                && a.PriorSegments.Count == 2;
            // The first six months of the old first step stay, and the two new steps follow them.
            // Both old steps are kept with the amendment, which starts at index 6.
            Check("the steps are the head to July plus the new ones, and the old "
                  + "steps are kept from lease-month 6", shape, "");
            IReadOnlyList<ScheduleMonth> schedule = StraightLineEngine.Generate(
                ReMasters.ToLease(a1));
            string due = "prospective: the six months before July keep 11,000.00, "
                + "every month from July is 10,500.00";
            // Only months from July take the new straight-line rent. The six months already past
            // keep their old figure.
            Check(due, schedule.Count == 24
                && schedule.Take(6).All(m => m.StraightLine == Fils.FromMajor(11_000m))
                && schedule.Skip(6).All(m => m.StraightLine == Fils.FromMajor(10_500m)),
                string.Join(", ", schedule.Select(m => m.StraightLine)));
            const string read = "the lease reads back with its amendment";
            LeaseReviewVm review = LeaseReviewVm.Build(books, "E1", "L-A1");
            Check(read, review is not null && review.Term.Contains("amended from 2025-07"), "");

            // A lease amended twice keeps both amendments, and its schedule ties
            // to what is due as amended.
            RegisterEntryVm second = Form(books, RegisterForm.Amendment, today,
                ("Lease", "L-A2"), ("From month", "2026-03-01"),
                ("New rent steps", "22 at 9,000"));
            // L-A2 is amended twice, first from 2026-03 and then from 2026-10. The second change
            // cuts into the steps the first one made, and both amendments must still be kept.
            _ = second.Save(queue);
            RegisterEntryVm too = Form(books, RegisterForm.Amendment, today,
                ("Lease", "L-A2"), ("From month", "2026-10-01"),
                ("New rent steps", "15 at 9,500"));
            said = too.Save(queue);
            GardeLia.RealEstate.Lease a2 = ReMasters.ToLease(
                books.GetLeases("E1").Single(l => l.Id == "L-A2"));
            IReadOnlyList<ScheduleMonth> wider = StraightLineEngine.Generate(a2);
            string sum = "amended twice: both amendments kept, and the schedule ties "
                + "to 225,500.00 as amended";
            // The straight-line months must add up exactly to the total as amended, so nothing is
            // lost to rounding when the rent is spread.
            Check(sum, said is not null && a2.Amendments is { Count: 2 }
                && a2.TotalNetConsideration == Fils.FromMajor(225_500m)
                && wider.Aggregate(Fils.Zero, (t, m) => t + m.StraightLine)
                    == a2.TotalNetConsideration, said ?? string.Join(" ", too.Refusals));

            // Recognised through 2026 and approved, the amended rent is what is posted.
            LeaseCatchUp.Run(books, queue, "E1", new System.DateOnly(2026, 12, 31), today);
            queue.AcceptAll("E1");
            Check("all approved: L-A1's recognised rent is the 255,000.00 due as "
                  + "amended, and its accrual is nil",
                PostedOf(books, "L-A1", "4100") == Fils.FromMajor(255_000m)
                && PostedOf(books, "L-A1", "2600") == Fils.Zero,
                $"income {PostedOf(books, "L-A1", "4100")}, accrual "
                + $"{PostedOf(books, "L-A1", "2600")}");

            // A lease that ends part-way through a month: Modify refuses
            // it, so Amend refuses it too, naming its end date and the fix.
            books.AddLease(ReMasters.ToMaster(
                Escalating("L-A5", new System.DateOnly(2026, 1, 1)) with
                { Stub = new LeaseStub(15, Fils.FromMajor(6_000m)) }));
            d = Refused("L-A5", "2026-07-01", "18 at 10,500");
            Check("REFUSED: a lease that ends part-way through a month (D-320), "
                  + "naming its end date and the fix: end it early and renew",
                d.Contains("Lease L-A5 ends on 2028-01-15, part of the way through a month")
                && d.Contains("end it early and enter the new terms as its renewal"), d);
            // A lease ending mid-month is still offered. It is only refused on saving, and
            // refusing it keeps its stub of 15 days.
            Check("...it is offered, as a lease running to 2028-01-15, and the "
                  + "refusal amended nothing",
                Form(books, RegisterForm.Amendment, today).Fields[0].Choices
                    .Any(c => c.Code == "L-A5"
                        && c.Name.EndsWith("to 2028-01-15", System.StringComparison.Ordinal))
                && books.GetLeases("E1").Single(l => l.Id == "L-A5") is
                   { Amendments: null or { Count: 0 }, StubDays: 15 }, "");

            // The window check runs inside the try, so these books stay open until the window
            // check has finished.
            LeaseIsAmendedScreen(dir);
        }
        finally
        {
            // The books are closed even when a check throws, so the file is not left open.
            books.Dispose();
        }
    }

    private static void LeaseIsAmendedScreen(string dir)
    {
        // This raises Click directly on the button, so a null lookup does nothing and the check
        // after it fails instead of this throwing.
        void Press(System.Windows.Controls.Primitives.ButtonBase? button) =>
            button?.RaiseEvent(new System.Windows.RoutedEventArgs(
                System.Windows.Controls.Primitives.ButtonBase.ClickEvent));

        System.Console.WriteLine();
        System.Console.WriteLine("Amending a lease on the Windows screen (D-247 G11):");
        string folder = System.IO.Path.Combine(dir, "d247-amendment-screen");
        System.IO.Directory.CreateDirectory(folder);
        using BooksFile books = BooksFile.Create(
            System.IO.Path.Combine(folder, "demo.books"), ScalePass);
        DemoBooks.SeedDemoBooks(books);
        var today = new System.DateOnly(2025, 6, 30);
        // The settings path is never written, so a run leaves no settings behind.
        var window = new MainWindow(books, "PCP", ScalePass, today,
            System.IO.Path.Combine(folder, "settings-never-written.json"));

        // Types into the form's box of that name, read off the screen as it stands; a missing box
        // is left alone, so the check after it fails.
        void EditValue(string label, string value)
        {
            System.Windows.Controls.TextBox? box = VisualAll<System.Windows.Controls.TextBox>(
                    Measured(window.RoutedContent))
                .FirstOrDefault(t => System.Windows.Automation.AutomationProperties.GetName(t) == label);
            if (box is not null)
            {
                box.Text = value;
            }
        }

        window.RouteTo(Section.Leases);
        Check("Leases offers Amend a lease beside End a lease early",
            FindButton(Measured(window.RoutedContent), "Amend a lease") is not null
            && FindButton(Measured(window.RoutedContent), "End a lease early") is not null, "");
        Press(FindButton(Measured(window.RoutedContent), "Amend a lease"));
        Check("it opens the form, saying before the click that the rent is "
              + "straight-lined again, with the leases as a picker",
            HasText(Measured(window.RoutedContent), "straight-lines the rent from that month again")
            && FindButton(Measured(window.RoutedContent), "Amend the lease") is not null
            && VisualAll<System.Windows.Controls.ComboBox>(Measured(window.RoutedContent)).Any(c =>
                System.Windows.Automation.AutomationProperties.GetName(c) == "Lease"
                && c.Items.Count > 0), "");

        // A month before the lease began is refused on the form; the last month
        // of its term is saved, said where the click was; and Back writes nothing.
        string lease = new RegisterEntryVm(RegisterForm.Amendment, books, "PCP",
            today, "yyyy-MM-dd").Values[0];
        GardeLia.RealEstate.Lease la = ReMasters.ToLease(books.GetLeases("PCP")
            .Single(l => l.Id == lease));
        // last is the final whole month of the term. For a term of TotalMonths months from
        // StartMonth, that is StartMonth plus TotalMonths - 1 months.
        System.DateOnly first = la.StartMonth,
            last = first.AddMonths(la.TotalMonths - 1);
        // A date years before any seeded lease gives the before-the-start refusal. The same steps
        // are reused for the save that follows.
        EditValue("From month", "2000-01-01");
        EditValue("New rent steps", "1 at 8,000");
        Press(FindButton(Measured(window.RoutedContent), "Amend the lease"));
        Check("a month before the lease began is refused on the form, and nothing "
              + "is written",
            HasText(Measured(window.RoutedContent), $"starts on {la.StartDate:yyyy-MM-dd}, after that "
                + "month")
            && books.GetLeases("PCP").All(l =>
                l.Amendments is null or { Count: 0 }), "");
        EditValue("From month", last.ToString("yyyy-MM-dd"));
        Press(FindButton(Measured(window.RoutedContent), "Amend the lease"));
        string saved = $"saved: {lease} is amended from {last:yyyy-MM}, said where the click was";
        Check(saved, HasText(Measured(window.RoutedContent), $"Lease {lease} is amended from {last:yyyy-MM}")
            && books.GetLeases("PCP").Single(l => l.Id == lease)
                .Amendments is { Count: 1 }, "");
        // Back is pressed on a fresh form, so a pass shows that closing writes nothing and leaves
        // the amendment saved above as it was.
        Press(FindButton(Measured(window.RoutedContent), "Amend a lease"));
        Press(FindButton(Measured(window.RoutedContent), "Back to leases"));
        Check("Back to leases closes it, writing nothing",
            !HasText(Measured(window.RoutedContent), "straight-lines the rent from that month again"), "");

        // A lease that ends part-way through a month: Modify refuses it,
        // so Amend refuses it too, naming its end date and the fix.
        books.AddLease(ReMasters.ToMaster(new GardeLia.RealEstate.Lease("A-PART", "PCP",
            "PCP-01", "Part Month Tenant", LeaseType.CommercialStandard,
                new System.DateOnly(2025, 1, 1), [new RentSegment(12,
                    Fils.FromMajor(5000m))], Stub: new LeaseStub(15,
                    Fils.FromMajor(2400m)))));
        Press(FindButton(Measured(window.RoutedContent), "Amend a lease"));
        EditValue("From month", "2025-07-01");
        EditValue("New rent steps", "6 at 5,500");
        Press(FindButton(Measured(window.RoutedContent), "Amend the lease"));
        // The first lease the form offers must be A-PART, so the refusal read from the screen is
        // about this lease.
        Check("a lease that ends part-way through a month is refused on the form "
              + "(D-320), saying its end date and the fix, and nothing is written",
            new RegisterEntryVm(RegisterForm.Amendment, books, "PCP",
                today, "yyyy-MM-dd").Values[0] == "A-PART"
            && HasText(Measured(window.RoutedContent), "Lease A-PART ends on 2026-01-15, part of the "
                + "way through a month")
            && HasText(Measured(window.RoutedContent), "end it early and enter the new terms as its "
                + "renewal")
            && books.GetLeases("PCP").Single(l => l.Id == "A-PART") is
                { Amendments: null or { Count: 0 } }, "");
    }

    /// <summary>
    /// The numbered features in the listing block under the features heading,
    /// each with its whitespace folded to single spaces.
    /// </summary>
    internal static IReadOnlyList<(int No, string Text)> ListingFeatures(string listingMd)
    {
        // Returns no features when the heading is missing, so the caller's count check fails
        // instead of this throwing.
        int heading = listingMd.IndexOf("## Features list", System.StringComparison.Ordinal);
        if (heading < 0)
        {
            return [];
        }
        int open = listingMd.IndexOf("```listing", heading, System.StringComparison.Ordinal);
        // The offset 10 is the length of "```listing", so the closing fence is looked for only
        // after the opening one. A missing opening fence leaves close at -1 and gives an empty
        // list.
        int close = open < 0 ? -1 : listingMd.IndexOf("```", open + 10,
            System.StringComparison.Ordinal);
        if (close < 0)
        {
            return [];
        }
        // Carriage returns are removed so the lookahead's "\n\s*\n" finds blank lines in files
        // saved with Windows line endings too.
        string block = listingMd[(open + 10)..close].Replace("\r", "");
        // Singleline lets an item's text run over wrapped lines. Each item ends at a blank line,
        // at the next numbered line, or at the end of the block, and its inner whitespace is then
        // folded to single spaces.
        return [.. System.Text.RegularExpressions.Regex.Matches(block,
                @"(?m)^(\d+)\.\s+(.+?)(?=\n\s*\n|\n\d+\.|\s*\z)",
                System.Text.RegularExpressions.RegexOptions.Singleline)
            .Select(m => (int.Parse(m.Groups[1].Value),
                System.Text.RegularExpressions.Regex.Replace(m.Groups[2].Value, @"\s+", " ")
                    .Trim()))];
    }

    /// <summary>
    /// Reads the listing's features and checks that each one naming a user
    /// action is shown on its screen, as <paramref name="shows"/> reports.
    /// </summary>
    private static void ListingFeaturesReachButtons(System.Func<Section, string, string[], string> shows)
    {
        System.Console.WriteLine();
        System.Console.WriteLine("Every listing feature reaches a button (D-247(h)):");
        // The search walks up from the build output to the folder holding GardeLia.sln, because
        // the listing lives in the source tree and not beside the binaries.
        System.IO.DirectoryInfo? root = new(System.AppContext.BaseDirectory);
        while (root is not null
            && !System.IO.File.Exists(System.IO.Path.Combine(root.FullName, "GardeLia.sln")))
        {
            root = root.Parent;
        }
        string? path = root is null ? null : System.IO.Path.Combine(
            root.FullName, "packaging", "STORE-LISTING.md");
        // A build run without its source tree is skipped rather than failed, because there is
        // nothing to read.
        if (path is null || !System.IO.File.Exists(path))
        {
            Skip("every listing feature that names a user action maps to a section "
                + "and a button the window shows",
                "no source tree beside this build, so there is no listing to read");
            return;
        }
        IReadOnlyList<(int No, string Text)> features = ListingFeatures(
            System.IO.File.ReadAllText(path));
        // Fewer features read than the table maps means the parse dropped items, so this fails
        // before the per-feature checks can pass vacuously.
        Check("the features block reads as numbered features", features.Count
            >= ListingMap.Length, $"{features.Count} read");
        foreach ((int no, string text) in features)
        {
            ListingFeature? feature = ListingMap.FirstOrDefault(m => m.No == no);
            // A feature whose text no longer starts with its mapped opening words counts as
            // unmapped. This way a renumbered or reworded listing fails instead of being checked
            // against the wrong row.
            if (feature is null || !text.StartsWith(feature.Opens, System.StringComparison.Ordinal))
            {
                Check($"feature {no} is mapped", false,
                    $"\"{text}\" is not in the table in GateD247Listing.cs: map it "
                    + "to its section and button, or say why it names no action");
                continue;
            }
            if (feature.NoAction is { } why)
            {
                // A feature that names no action must also name no screen, so a reason and a place
                // never stand together.
                Check($"feature {no}, {feature.Opens}: names no user action, {why}",
                    feature.Where.Length == 0, "");
                continue;
            }

            // The callback returns an empty string when all is shown. Only non-empty marks are
            // failures.
            List<string> marks = feature.Where
                .Select(w => shows(w.Where, w.State, w.Does)).Where(m => m.Length > 0).ToList();
            Check($"feature {no}, {feature.Opens}: " + string.Join("; ", feature.Where.Select(
                w => $"{w.Where} shows {w.State}"
                    + (w.Does.Length != 0 ? " with " + string.Join(", ", w.Does) : ""))),
                marks.Count == 0, string.Join(" ", marks));
        }
    }

    private static void ListingFeaturesOnScreen(string dir)
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(dir, "d247-listing-screen"));
        using var books = BooksFile.Create(
            System.IO.Path.Combine(dir, "d247-listing-screen", "demo.books"), ScalePass);
        DemoBooks.SeedDemoBooks(books);
        var window = new MainWindow(books, "PCP", ScalePass, new System.DateOnly(2025, 6, 30),
            System.IO.Path.Combine(dir, "d247-listing-screen", "settings-never-written.json"));
        // An element of that name on the screen, or a text that reads it: a heading, a row of a list.
        System.Windows.FrameworkElement? Named(System.Windows.FrameworkElement root, string label) =>
            VisualAll<System.Windows.FrameworkElement>(root).FirstOrDefault(e =>
                System.Windows.Automation.AutomationProperties.GetName(e) == label
                || e is System.Windows.Controls.TextBlock t && t.Text == label);
        ListingFeaturesReachButtons((section, shows, with) =>
        {
            window.RouteTo(section);
            System.Windows.FrameworkElement? shown = FindButton(Measured(window.RoutedContent), shows);
            string mark = "";
            // A missing anchor control ends the check at once, because its labels have nothing to
            // sit beside.
            if (shown is null)
            {
                return $"{shows} is not on the {section} screen";
            }
            foreach (string label in with)
            {
                if (Named(Measured(window.RoutedContent), label) is null)
                {
                    mark += $"no {label} on the screen; ";
                }
            }
            return mark;
        });
    }
}
