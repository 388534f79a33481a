using System.Globalization;
using System.IO;
using System.Reflection;
using GardeLia.Kernel;
using GardeLia.RealEstate;

namespace GardeLia.Shell;

/// <summary>
/// What the maintenance screens show and do, apart from the window: which register is on screen, its rows, and the
/// actions the buttons call.
/// </summary>
public sealed class MasterDataVm
{
    /// <summary>
    /// The order of this list is the order the registers are offered in; Rows falls back to an
    /// empty list for any kind not handled there.
    /// </summary>
    public static readonly IReadOnlyList<MasterKind> Kinds = new[] { MasterKind.Account, MasterKind.Property,
        MasterKind.BankAccount, MasterKind.ChargeCode, MasterKind.TaxRate };
    public MasterKind Selected { get; set; }

    /// <summary>The format dates are drawn in on this screen.</summary>
    public string DateFormat { get; init; } = "yyyy-MM-dd";

    private readonly BooksFile _books;
    private readonly string _entityId;

    public MasterDataVm(BooksFile books, string entityId) { _books = books; _entityId = entityId; }

    /// <summary>The entity's own country.</summary>
    public string Country => EntityJurisdiction.CountryOf(_books, _entityId);

    /// <summary>How <paramref name="d"/> is drawn, in <c>DateFormat</c>.</summary>
    private string Show(DateOnly d) => d.ToString(DateFormat, CultureInfo.InvariantCulture);

    /// <summary>The outcome of the last action, for the screen to show; null before anything has been tried.</summary>
    public string? LastMessage { get; private set; }

    /// <summary>Whether the last action refused — the one thing the screen shows in colour.</summary>
    public bool LastWasRefusal { get; private set; }

    public IReadOnlyList<MasterRow> Rows() => Rows(Selected);

    /// <summary>Rows for a named register rather than the selected one.</summary>
    public IReadOnlyList<MasterRow> Rows(MasterKind kind) => kind switch
    {
        MasterKind.Account => new List<MasterRow>(_books.GetAccounts(_entityId).OrderBy(a => a.Code, StringComparer.Ordinal)
            .Select(a => new MasterRow(a.Code, a.NameEn,
                a.Type + (a.IsClearing ? " · clearing" : "") + (a.IsBank ? " · bank account" : ""),
                _books.BlockedAt(MasterKind.Account, _entityId, a.Code),
                MasterEdits.UsesOf(_books, MasterKind.Account, _entityId, a.Code).Sum(u => u.Rows),
                AddressedByCode.Contains(a.Code)) { BlockableWhenProtected = true })),
        MasterKind.Property => new List<MasterRow>(_books.GetProperties(_entityId).OrderBy(p => p.Id, StringComparer.Ordinal)
            .Select(p => new MasterRow(p.Id, p.Name, (p.UseClass == 'C' ? "Commercial" : "Residential") +
                (p.Emirate is null ? "" : " · " + p.Emirate),
                _books.BlockedAt(MasterKind.Property, _entityId, p.Id),
                MasterEdits.UsesOf(_books, MasterKind.Property, _entityId, p.Id).Sum(u => u.Rows), false))),
        MasterKind.BankAccount => new List<MasterRow>(_books.GetBankAccounts(_entityId).OrderBy(b => b.Id, StringComparer.Ordinal)
            .Select(b => new MasterRow(b.Id, b.GlAccountCode, b.Archetype + (b.LockedPropertyId is null ? "" : " · " + b.LockedPropertyId),
                _books.BlockedAt(MasterKind.BankAccount, _entityId, b.Id),
                MasterEdits.UsesOf(_books, MasterKind.BankAccount, _entityId, b.Id).Sum(u => u.Rows), false))),
        MasterKind.ChargeCode => new List<MasterRow>(_books.GetChargeCodes(_entityId).OrderBy(c => c.Code, StringComparer.Ordinal)
            .Select(c => new MasterRow(c.Code, c.LabelEn, MasterWords.Treatment(c.Treatment.ToString()) + " · posts to " + c.AccountCode + (c.IsRent ? " · rent" : ""),
                _books.BlockedAt(MasterKind.ChargeCode, _entityId, c.Code),
                MasterEdits.UsesOf(_books, MasterKind.ChargeCode, _entityId, c.Code).Sum(u => u.Rows), c.IsBuiltIn))),
        MasterKind.TaxRate => new List<MasterRow>(TaxRateRows()),
        _ => Array.Empty<MasterRow>(),
    };

    /// <summary>One row per stored rate: the key is the code plus the date it starts from, and the word below it says
    /// which stage of its life the rate is in, because the stage is what tells you whether to edit it or leave it.</summary>
    private IEnumerable<MasterRow> TaxRateRows()
    {
        DateOnly today = DateOnly.FromDateTime(DateTime.Today);
        // Sorted by code and then start date, so each code's rates sit together oldest first and
        // the successor search below finds the next one.
        List<TaxRate> rates = _books.GetTaxRates(_entityId).OrderBy(r => r.TaxCode, StringComparer.Ordinal).ThenBy(r => r.EffectiveFrom).ToList();
        foreach (TaxRate r in rates)
        {
            // The first later rate of the same code, which after the sort is the one that directly
            // follows; a code with a single rate has no successor.
            TaxRate? successor = rates.FirstOrDefault(o => o.TaxCode == r.TaxCode && o.EffectiveFrom > r.EffectiveFrom);
            // A future start wins over everything; otherwise the rate counts as replaced only once
            // its successor has itself started, so a successor still ahead leaves it "In force".
            string stage = r.EffectiveFrom > today ? "Applies from " + Show(r.EffectiveFrom)
                : successor is not null && successor.EffectiveFrom <= today ? "Replaced from " + Show(successor.EffectiveFrom)
                : "In force";
            // The key carries the start date as well as the code because one code may hold several
            // rates. Rates are never counted as used or blocked, and are always marked protected,
            // so the row offers neither delete nor block.
            yield return new MasterRow($"{r.TaxCode} from {r.EffectiveFrom:yyyy-MM-dd}", r.TaxCode, $"{r.AsFraction * 100m:0.##}% from {Show(r.EffectiveFrom)}", null, 0, true)
                { StatusText = stage };
        }
    }

    /// <summary>Sets the message the screen shows, as a note rather than a refusal.</summary>
    public void Note(string message) { LastMessage = message; LastWasRefusal = false; }

    public void ToggleBlock(string key) => Act(() =>
    {
        // True here means the row is not blocked yet, so the toggle blocks it with today's date; a
        // blocked row gets null and becomes active again.
        bool blocked = _books.BlockedAt(Selected, _entityId, key) is null;
        MasterEdits.SetBlocked(_books, Selected, _entityId, key, blocked ? DateTime.Today : (DateTime?)null);
        return MasterRegister.Label(Selected) + " " + key + (blocked ? " is blocked." : " is active again.");
    });

    public void Delete(string key) => Act(() =>
    {
        MasterEdits.Delete(_books, Selected, _entityId, key);
        return MasterRegister.Label(Selected) + " " + key + " is deleted.";
    });

    /// <summary>Writes the blank file for the selected register and returns what the message says.</summary>
    public string SaveTemplate(string path)
    {
        // Runs outside Act, so a write failure is not turned into a message here and reaches the
        // caller.
        File.WriteAllText(path, MasterCsv.Template(Selected));
        LastWasRefusal = false;
        return LastMessage = "Template saved to " + path + ". Fill it in and use Upload.";
    }

    /// <summary>Reads <paramref name="path"/> into the register; a refused file adds nothing and its problems, the
    /// first twelve of them, become the message.</summary>
    public void Import(string path) => Act(() =>
    {
        MasterImport import = MasterCsv.Parse(Selected, _entityId, File.ReadAllText(path));
        if (!import.Accepted)
        {
            // At most twelve problems are listed, and the remainder is only counted, so a badly
            // filled file still gives a message of readable length.
            List<string> shown = import.Refusals.Take(12).ToList();
            int more = import.Refusals.Count - shown.Count;
            throw new InvalidOperationException("Nothing was imported. " + Words.Count(import.Refusals.Count, "problem", null) + ":\n"
                + string.Join("\n", shown) + (more > 0 ? $"\n…and {more} more." : ""));
        }
        // Bank accounts are checked against the book's chart before anything is added, so a
        // refused file adds no rows at all rather than stopping partway through.
        List<string> bankProblems = import.Records.OfType<BankAccount>()
            .Select(b => MasterEntryVm.RefuseNonBankGl(_books, b)).OfType<string>().ToList();
        if (bankProblems.Count > 0)
            throw new InvalidOperationException("Nothing was imported. " + Words.Count(bankProblems.Count, "problem", null) + ":\n"
                + string.Join("\n", bankProblems.Take(12)));
        // Only the five record types are handled; any other object in the list is skipped without
        // a word.
        foreach (object record in import.Records)
        {
            switch (record)
            {
                case Account account: _books.AddAccount(account); break;
                case Property property: _books.AddProperty(property); break;
                case BankAccount bank: _books.AddBankAccount(bank); break;
                case ChargeCode charge: _books.AddChargeCode(charge); break;
                case TaxRate rate: _books.AddTaxRate(rate); break;
            }
        }
        // Example: three property records read "3 property records imported." if Words.Count
        // pluralises the noun.
        return Words.Count(import.Records.Count, MasterRegister.Label(Selected).ToLowerInvariant() + " record", null) + " imported.";
    });

    /// <summary>Runs <paramref name="work"/>; a refusal from a talker or from the book becomes the message — this is
    /// what keeps the screen open where an uncaught exception would have closed it.</summary>
    private void Act(Func<string> work)
    {
        // The flag is cleared only after work returns, so a refusal thrown partway leaves it set
        // by the catch.
        try { LastMessage = work(); LastWasRefusal = false; }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or PostingException)
        { LastMessage = ex.Message; LastWasRefusal = true; }
    }

    /// <summary>The codes the posting rules hard-code, taken from the chart template's string constants.</summary>
    public static readonly IReadOnlySet<string> AddressedByCode = typeof(CoaTemplate).GetFields(BindingFlags.Public | BindingFlags.Static)
        .Where(f => f.IsLiteral && f.FieldType == typeof(string)).Select(f => (string)f.GetRawConstantValue()!)
        .ToHashSet(StringComparer.Ordinal);
}
