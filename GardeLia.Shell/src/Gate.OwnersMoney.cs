using GardeLia.Kernel;

namespace GardeLia.Shell;

/// <summary>
/// The terminal gates: each one types into the entry forms the way a user would, proposes to the
/// review queue, approves, and checks the lines that end up in the books.
/// </summary>
internal static partial class Gate
{
    /// <summary>
    /// A rent collected becomes the bank in with the owner's money kept apart on the owner's
    /// account, the fee a charge against the owner in its own month, a payment out settling a collection
    /// already approved, and a closed month refuses a late collection. The lines are read from the
    /// ledger rather than from the screen that typed them.
    /// </summary>
    private static void OwnersMoney(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("The owner's money: collected, charged and paid over (D-247 G9):");
        using var books = LeaseBooks(dir, "d247-owners.books");
        var q = new ReviewQueue(books);
        var today = new DateOnly(2025, 6, 20);

        // Only the three owner forms are checked; the other forms are left out of this check.
        Check("each owner form says before the click that it proposes to the review queue",
            Enum.GetValues<RegisterForm>().Where(f => f is RegisterForm.OwnerCollection or RegisterForm.ManagementFee or RegisterForm.OwnerPayment)
                .All(f => new RegisterEntryVm(f, books, "E1", today).Intro.Contains("review queue", StringComparison.Ordinal)), "");

        var collect = Form(books, RegisterForm.OwnerCollection, today,
            ("Property", "P-TOWER"), ("Amount", "74,000"), ("Received on", "2025-05-12"));
        var saved = collect.Save(q);
        var cd = q.Pending("E1").SingleOrDefault(i => i.Draft.DocNo == "OC-0001")?.Draft;
        // Account 4100 must carry no line, because rent collected belongs to the owner and goes to
        // 2500, not to income.
        Check("rent collected: OC-0001 proposed, the bank in and 74,000.00 owed to the owner of P-TOWER, never income",
            saved is not null && cd is not null && cd.SourceType == "owner_collection"
            && cd.Lines.Any(l => l.AccountCode == "1100" && l.Debit == Fils.FromMajor(74_000))
            && cd.Lines.Any(l => l.AccountCode == "2500" && l.PropertyId == "P-TOWER" && l.Credit == Fils.FromMajor(74_000))
            && cd.Lines.All(l => l.AccountCode != "4100"), saved ?? string.Join(" ", collect.Refusals));

        var fee = Form(books, RegisterForm.ManagementFee, today,
            ("Fee", "10,000"), ("Charged on", "2025-05-31"), ("Property", "P-TOWER"));
        saved = fee.Save(q);
        // The fee's number carries its month, 2025-05 from the charge date, which is how a second
        // fee in May is found and named in the refusal below.
        var md = q.Pending("E1").SingleOrDefault(i => i.Draft.DocNo == "MGT-202505")?.Draft;
        // 10,500.00 is the 10,000.00 fee plus 500.00 VAT, a 5% rate on this fee; the receivable
        // goes on Overhead, not on the property.
        Check("the fee: MGT-202505 proposed, 10,500.00 due from the owner on Overhead, 10,000.00 income and 500.00 VAT",
            saved is not null && md is not null
            && md.Lines.Any(l => l.AccountCode == "1800" && l.PropertyId == "__OVERHEAD__" && l.Debit == Fils.FromMajor(10_500))
            && md.Lines.Any(l => l.AccountCode == "4200" && l.Credit == Fils.FromMajor(10_000))
            && md.Lines.Any(l => l.AccountCode == "2300" && l.Credit == Fils.FromMajor(500)), saved ?? string.Join(" ", fee.Refusals));

        var feeAgain = Form(books, RegisterForm.ManagementFee, today,
            ("Fee", "1,000"), ("Charged on", "2025-05-15"), ("Property", "P-TOWER"));
        // The later fee is dated inside the same month as MGT-202505, so it collides on that
        // number even though the amount and day differ.
        Check("REFUSED: a second fee in the same month, named by its number",
            feeAgain.Save(q) is null && feeAgain.Refusals.Any(r => r.Contains("MGT-202505", StringComparison.Ordinal)), string.Join(" ", feeAgain.Refusals));

        // Nothing is owed to the owner until the collection is approved.
        var payEarly = Form(books, RegisterForm.OwnerPayment, today,
            ("Property", "P-TOWER"), ("Amount", "1,000"), ("Paid on", "2025-06-01"));
        Check("REFUSED: paying an owner before the collection is approved, since nothing is owed yet",
            payEarly.Save(q) is null && payEarly.Refusals.Any(r => r.Contains("owed", StringComparison.Ordinal)), string.Join(" ", payEarly.Refusals));

        // Approving the collection posts the lines, and they are what the refusals are read from.
        q.AcceptAll("E1");
        // OwedToOwner is read here only after AcceptAll, because before approval the refusal of
        // payEarly showed pending collections do not count as owed.
        Check("approved: the owner of P-TOWER is owed 74,000.00, read from posted lines",
            RegisterEntryVm.OwedToOwner(books, q, "E1", "P-TOWER") == Fils.FromMajor(74_000), "");

        var payStill = Form(books, RegisterForm.OwnerPayment, today,
            ("Property", "P-TOWER"), ("Amount", "50,000"), ("Paid on", "2025-06-01"));
        saved = payStill.Save(q);
        const string payNo = "a payment of 50,000.00: OP-0001 proposed, the owner payable down and the bank out";
        // The pending lookup is skipped when Save refused, so med stays null and the check below
        // fails with the refusals as its detail.
        var med = saved is null ? null
            : q.Pending("E1").SingleOrDefault(i => i.Draft.DocNo == "OP-0001")?.Draft;
        Check(payNo, med is not null
            && med.Lines.Any(l => l.AccountCode == "2500" && l.Debit == Fils.FromMajor(50_000))
            && med.Lines.Any(l => l.AccountCode == "1100" && l.Credit == Fils.FromMajor(50_000)), saved ?? string.Join(" ", payStill.Refusals));

        // Overpaying is refused, and a payment still waiting in the queue counts against what is owed.
        var overpay = Form(books, RegisterForm.OwnerPayment, today,
            ("Property", "P-TOWER"), ("Amount", "30,000"), ("Paid on", "2025-06-02"));
        // The 24,000.00 in the refusal is the 74,000.00 owed less the 50,000.00 still pending as
        // OP-0001, so the check fails if pending payments were left out of the sum.
        Check("REFUSED: 30,000.00 more while 50,000.00 waits, which together would overpay, said with what is owed",
            overpay.Save(q) is null && overpay.Refusals.Any(r => r.Contains("24,000.00", StringComparison.Ordinal)), string.Join(" ", overpay.Refusals));
        var payRest = Form(books, RegisterForm.OwnerPayment, today,
            ("Property", "P-TOWER"), ("Amount", "24,000"), ("Paid on", "2025-06-02"));
        payRest.Save(q);
        q.AcceptAll("E1");
        // Both payments add up to the 74,000.00 collected, so nothing is owed and the bank lines
        // net to zero.
        Check("all approved: the owner of P-TOWER is owed nil, and the bank holds the 74,000.00 collected less 74,000.00 paid",
            RegisterEntryVm.OwedToOwner(books, q, "E1", "P-TOWER") == Fils.Zero
            && books.GetAllPostedLines().Where(l => l.AccountCode == "1100").Aggregate(Fils.Zero, (a, l) => a + l.Debit - l.Credit) == Fils.Zero, "");

        var engine = new PostingEngine(books);
        engine.ClosePeriod("E1", "2025-05");
        var latePay = Form(books, RegisterForm.OwnerCollection, today,
            ("Property", "P-TOWER"), ("Amount", "100"), ("Received on", "2025-05-20"));
        // ClosePeriod is called after both queues are emptied, so the approved May entries are
        // already posted; only the new collection dated 2025-05-20 falls into the closed month.
        Check("REFUSED: a collection dated into a closed month, before the queue could refuse it",
            latePay.Save(q) is null && q.PendingCount("E1") == 0, string.Join(" ", latePay.Refusals));

        OwnerFormsScreen(dir);
        PooledMoneyAllocation(dir);
    }

    /// <summary>Pooled bank money gets its property.</summary>
    private static void PooledMoneyAllocation(string dir)
    {
        Console.WriteLine();
        Console.WriteLine("Pooled bank money allocated to its property (D-247 G10):");
        using var books = LeaseBooks(dir, "d247-allocation.books");
        books.AddBankAccount(new BankAccount("BK-POOL", "E1", "1100", BankArchetype.Pooled, null));
        var q = new ReviewQueue(books);
        var today = new DateOnly(2025, 6, 20);

        // Pooled money: 5,000.00 received against no property, and 800.00 paid out the same way.
        var engine = new PostingEngine(books);
        // These are posted straight through the engine rather than the forms, so the pooled
        // balance exists before any allocation is typed.
        engine.Post(new JournalDraft("RCT-POOL-1", new DateOnly(2025, 6, 2), new DateOnly(2025, 6, 2), "bank_receipt", null, "Unidentified receipt",
            new[] { new LineDraft("E1", "1100", "__UNALLOCATED__", Fils.FromMajor(5_000), Fils.Zero, "Pooled receipt"), new LineDraft("E1", "1200", "P-TOWER", Fils.Zero, Fils.FromMajor(5_000), "Receipt") }));
        engine.Post(new JournalDraft("PAY-POOL-1", new DateOnly(2025, 6, 3), new DateOnly(2025, 6, 3), "bank_payment", null, "Pooled payment",
            new[] { new LineDraft("E1", "2100", "__OVERHEAD__", Fils.FromMajor(800), Fils.Zero, "Supplier"), new LineDraft("E1", "1100", "__UNALLOCATED__", Fils.Zero, Fils.FromMajor(800), "Pooled payment") }));
        // 5,000.00 debited and 800.00 credited on 1100 under __UNALLOCATED__ leaves 4,200.00, the
        // limit the allocation refusals below are measured against.
        Check("the pooled account holds 4,200.00 unallocated", RegisterEntryVm.UnallocatedOn(books, q, "E1", "1100") == Fils.FromMajor(4_200), "");

        // The form says what it proposes, and Back goes to banking.
        var open = Form(books, RegisterForm.Allocation, today);
        Check("Allocate pooled money says before the click what it proposes, and Back goes to banking",
            open.Intro.Contains("review queue", StringComparison.Ordinal) && open.BackLabel == "Back to banking", "");

        // The property is named, never guessed: 3,000.00 is named one property.
        var allocate = Form(books, RegisterForm.Allocation, today, ("Property", "P-TOWER"), ("Amount", "3,000"));
        var saved = allocate.Save(q);
        var ad = q.Pending("E1").SingleOrDefault(i => i.Draft.DocNo == "ALLOC-0001")?.Draft;
        // The debit goes to the property, the credit comes out of unallocated, and both lines are on the
        // account that actually holds the money, so the amount cannot be allocated into existence.
        Check("3,000.00 allocated: ALLOC-0001 proposed, the same bank account on both lines, P-TOWER debited and unallocated credited",
            saved is not null && ad is not null && ad.Lines.All(l => l.AccountCode == "1100")
            && ad.Lines.Any(l => l.PropertyId == "P-TOWER" && l.Debit == Fils.FromMajor(3_000))
            && ad.Lines.Any(l => l.PropertyId == "__UNALLOCATED__" && l.Credit == Fils.FromMajor(3_000)), saved ?? string.Join(" ", allocate.Refusals));

        // Over-allocation against the same pooled total is refused, and the pending debit counts.
        var over = Form(books, RegisterForm.Allocation, today, ("Property", "P-TOWER"), ("Amount", "1,500"));
        // The 1,200.00 is the 4,200.00 pooled less the 3,000.00 pending in ALLOC-0001; checking
        // for that figure shows the pending debit was counted.
        Check("REFUSED: 1,500.00 more while 3,000.00 waits, said with the 1,200.00 left",
            over.Save(q) is null && over.Refusals.Any(r => r.Contains("1,200.00", StringComparison.Ordinal)), string.Join(" ", over.Refusals));

        // The named destination is checked for shape too: Overhead is not a property.
        var overhead = Form(books, RegisterForm.Allocation, today, ("Property", "__OVERHEAD__"), ("Amount", "100"));
        Check("REFUSED: allocating to Overhead, which is not a property", overhead.Save(q) is null, "");

        q.AcceptAll("E1");
        // Allocation moves money between property tags on account 1100, so the bank balance stays
        // at 5,000.00 in less 800.00 out, which is 4,200.00, while only the unallocated part
        // falls.
        Check("approved: 1,200.00 stays unallocated, the close's figure agrees, and the bank balance has not moved",
            RegisterEntryVm.UnallocatedOn(books, q, "E1", "1100") == Fils.FromMajor(1_200)
            && books.UnallocatedBalance("E1") == Fils.FromMajor(1_200)
            && books.GetAllPostedLines().Where(l => l.AccountCode == "1100").Aggregate(Fils.Zero, (a, l) => a + l.Debit - l.Credit) == Fils.FromMajor(4_200), "");
    }

    private static RegisterEntryVm Form(BooksFile books, RegisterForm form, DateOnly today, params (string Label, string Value)[] typed)
    {
        var screen = new RegisterEntryVm(form, books, "E1", today);
        foreach (var (label, value) in typed)
        {
            // Fields are found by their visible label, so renaming a label on the form breaks
            // these gates with the exception below instead of silently typing into the wrong
            // field.
            var index = screen.Fields.ToList().FindIndex(f => f.Label == label);
            if (index < 0)
            {
                throw new InvalidOperationException($"no field {label} on {form}");
            }

            // Set takes the field's position, so the index is looked up again for each typed value
            // rather than assuming an order of fields.
            screen.Set(index, value);
        }

        return screen;
    }
}
