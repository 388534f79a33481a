using GardeLia.RealEstate;

namespace GardeLia.Tests;

/// <summary>
/// A throwaway books file set up the way the first-run wizard (FirstRunVm.Create) and the demo
/// books set one up: the entity, its jurisdiction, VAT registration and year end, two Dubai
/// properties, the real-estate chart with its charge codes and tax rates, and a pooled bank account
/// on 1100. Deleted with its folder on Dispose.
/// </summary>
internal sealed class TestBooks : IDisposable
{
    public const string EntityId = "PCP";
    public const string Passphrase = "pearl crescent 2025";
    public const string Tower = "PCP-01";   // commercial
    public const string Court = "PCP-02";   // residential
    public const string PoolIban = "AE070331234567890123456";

    public string Folder { get; }
    public string Path { get; }
    public BooksFile Books { get; private set; }

    private TestBooks(string folder)
    {
        Folder = folder;
        Path = System.IO.Path.Combine(folder, "office" + BooksFile.Extension);
        Books = BooksFile.Create(Path, Passphrase);
        Books.AddEntity(new Entity(EntityId, "Pearl Crescent Properties LLC", "Pearl Crescent Properties LLC", "AED", "100000000000047"));
        EntityJurisdiction.Record(Books, EntityId, "AE", "Dubai", "Dubai");
        TaxRegistration.Record(Books, EntityId, true);
        FinancialYear.SetEndMonth(Books, EntityId, 12);
        Books.AddProperty(new Property(Tower, EntityId, "Marina Vista Tower", "Dubai", 'C'));
        Books.AddProperty(new Property(Court, EntityId, "Cedar Court Residences", "Dubai", 'R'));
        // The wizard's UAE answers: commercial charged at 5%, residential exempt.
        CoaTemplate.SeedInto(Books, EntityId,
            new TaxSetup(true, VatTreatment.Standard, VatTreatment.Exempt, 500, TaxSetup.Uae.EffectiveFrom, 0));
        Books.AddBankAccount(new BankAccount("BK-POOL-1", EntityId, CoaTemplate.BankOperating, BankArchetype.Pooled, null, "Demo Bank", PoolIban));
    }

    public static TestBooks Create() => new(Directory.CreateTempSubdirectory("gardelia-").FullName);

    public PostingEngine Engine => new(Books);
    public ReviewQueue Queue => new(Books);

    private bool _open = true;

    public void Close()
    {
        if (_open) Books.Dispose();
        _open = false;
    }

    public void Reopen()
    {
        Close();
        Books = BooksFile.Open(Path, Passphrase);
        _open = true;
    }

    public void Dispose()
    {
        Close();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }

    public static DateOnly D(int y, int m, int d) => new(y, m, d);

    public static LineDraft Dr(string account, long fils, string property = Tower, string? tax = null) =>
        new(EntityId, account, property, new Fils(fils), Fils.Zero, "debit " + account, tax, tax is null ? null : "Dubai");

    public static LineDraft Cr(string account, long fils, string property = Tower, string? tax = null) =>
        new(EntityId, account, property, Fils.Zero, new Fils(fils), "credit " + account, tax, tax is null ? null : "Dubai");

    public static JournalDraft Journal(string docNo, DateOnly on, params LineDraft[] lines) =>
        new(docNo, on, on, "manual", null, "Journal " + docNo, lines);

    public long Post(string docNo, DateOnly on, params LineDraft[] lines) => Engine.Post(Journal(docNo, on, lines));

    /// <summary>One account's debit-positive balance over every posted line.</summary>
    public long Balance(string account) => Books.GetAllPostedLines()
        .Where(l => l.EntityId == EntityId && l.AccountCode == account)
        .Sum(l => l.Debit.Value - l.Credit.Value);

    /// <summary>A lease registered the way the lease screen saves one.</summary>
    public Lease AddLease(Lease lease, params Pdc[] cheques)
    {
        Books.AddLease(lease.ToMaster());
        foreach (var p in cheques) Books.AddPdc(p.ToMaster());
        return lease;
    }

    /// <summary>A commercial lease on the tower from 1 January 2025 at the given monthly steps.</summary>
    public static Lease CommercialLease(string id, params RentSegment[] steps) =>
        new(id, EntityId, Tower, "Northwind Interiors LLC", LeaseType.CommercialStandard, D(2025, 1, 1), steps);

    /// <summary>A received cheque for a quarter's rent at 5% VAT, on hand.</summary>
    public static Pdc QuarterCheque(Lease lease, string chequeNo, DateOnly from, long netFils) =>
        new(chequeNo, lease.Id, EntityId, lease.PropertyId, PdcDirection.Received,
            new Fils(netFils + netFils / 20), new Fils(netFils), from, from, from.AddMonths(3).AddDays(-1), PdcState.OnHand);
}
