using System.Collections.ObjectModel;
using GardeLia.Kernel;
using GardeLia.RealEstate;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeLia.Shell;

/// <summary>
/// Supplier bill entry, state and validation, with no UI types.
///
/// The owner states the facts: what the supplier charged, the account it was
/// charged to, the property it belongs to, and how its VAT is treated. Everything
/// else on a supplier bill is derived by fixed rules and gathered into one posting
/// the kernel checks before it takes it. 2100 is never credited by naming it.
/// </summary>
public sealed partial class PurchaseEntryVm : ObservableObject
{
    /// <summary>The source type every bill this shell posts is stamped with.</summary>
    public const string SourceType = "supplier_bill";

    private readonly IReadOnlyDictionary<string, Account> _accounts;
    private readonly IReadOnlySet<string> _propertyIds;
    private readonly string _apAccount;
    private readonly string _inputVatAccount;
    private readonly string _outputVatAccount;

    [ObservableProperty] private string? _postError;
    [ObservableProperty] private string _invoiceNo = "";
    [ObservableProperty] private string _supplier = "";
    [ObservableProperty] private string _description = "";
    [ObservableProperty] private string _rateCode = "SR";
    /// <summary>
    /// The second rate's choice is offered only when a second rate is in use;
    /// otherwise there is one code and nothing to choose.
    /// </summary>
    public IReadOnlyList<(string Code, string Label)> RateOptions { get; set; } =
        Array.Empty<(string, string)>();

    public string DateFormat { get; init; } = "yyyy-MM-dd";

    public PurchaseEntryVm(string entityId, IReadOnlyList<Account> accounts,
        IReadOnlyList<string> propertyIds,
        string apAccount = "2100",
        string inputVatAccount = "2310",
        string outputVatAccount = "2300")
    {
        EntityId = entityId;
        // Account codes are matched ignoring case, the same way the system-account checks in
        // Derive compare them. ToDictionary throws if two accounts share a code under that
        // comparison.
        _accounts = accounts.ToDictionary(a => a.Code, StringComparer.OrdinalIgnoreCase);
        // The two bucket ids are added to the real properties so lines can be put on overhead or
        // left unallocated and still pass the property check.
        _propertyIds = propertyIds
            .Concat(new[] { "__OVERHEAD__", "__UNALLOCATED__" })
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        _apAccount = apAccount;
        _inputVatAccount = inputVatAccount;
        _outputVatAccount = outputVatAccount;
        Lines.Add(new PurchaseLineEntryVm());
    }

    public string EntityId { get; }
    /// <summary>The supplier-payable account every bill credits; worked out, never typed.</summary>
    public string PayableAccount => _apAccount;
    /// <summary>The input-VAT account; worked out from the treatment, never typed.</summary>
    public string InputVatAccount => _inputVatAccount;
    public string OutputVatAccount => _outputVatAccount;

    // ----- the two rate choices -----

    /// <summary>
    /// The two codes the choice uses, read off the ledger's own rate rows so each
    /// carries the percentage in force today. Offered only when a second rate is in
    /// use, otherwise there is one code and nothing to choose.
    /// </summary>
    public static IReadOnlyList<(string Code, string Label)> RateChoices(BooksFile books, string entityId)
    {
        // With a single rate the list is empty, and RateCode stays at its SR default.
        if (!VatRates.HasSecondRate(books, entityId)) return Array.Empty<(string, string)>();
        var today = DateOnly.FromDateTime(DateTime.Today);
        string Pct(string code)
        {
            var r = books.GetTaxRate(entityId, code, today);
            return r is null ? "no rate" : VatRates.Percent(r.RateBasisPoints);
        }
        return new[]
        {
            ("SR", "Standard rate, " + Pct("SR")),
            ("SR-RES", "Second rate, " + Pct("SR-RES")),
        };
    }

    public void PostOnEditedByUser(string value)
    {
        // The flag is cleared before the value is set so that later invoice-date changes no longer
        // overwrite the post date the owner typed.
        _postOnFollowsInvoice = false;
        PostOnText = value;
    }
    /// <summary>
    /// While true, the post date follows the invoice date; cleared once the owner
    /// types a post date, so that value is never overwritten.
    /// </summary>
    private bool _postOnFollowsInvoice = true;

    [ObservableProperty] private string _invoiceDateText =
        DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    [ObservableProperty] private string _postOnText =
        DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    partial void OnInvoiceDateTextChanged(string value)
    {
        // The new value is written straight to the field without the generated setter, so the post
        // date follows the invoice date while still raising its change notification.
        if (_postOnFollowsInvoice)
            SetProperty(ref _postOnText, value, nameof(PostOnText));
    }

    public DateOnly? ParseDate(string text) => DateInput.ParseDate(text, DateFormat);
    public DateOnly? InvoiceDate => ParseDate(InvoiceDateText);
    public DateOnly? PostOn => ParseDate(PostOnText);

    public ObservableCollection<PurchaseLineEntryVm> Lines { get; } = new();
    public ObservableCollection<PurchaseDerivedLineVm> Preview { get; } = new();

    [ObservableProperty] private string _previewNetText = "0.00";
    [ObservableProperty] private string _previewRecoverableVatText = "0.00";
    [ObservableProperty] private string _previewIrrecoverableVatText = "0.00";
    [ObservableProperty] private string _previewPayableText = "0.00";
    [ObservableProperty] private string _previewProblem = "";
    [ObservableProperty] private bool _canPost;

    public void AddLine()
    {
        var last = Lines.Count > 0 ? Lines[^1] : null;
        var fresh = new PurchaseLineEntryVm();
        // A second line on the same property is the common case; carry it (and the
        // treatment) over rather than making the owner type it twice.
        if (last is not null)
        {
            // An empty property is not carried over, and the fresh line keeps its own default.
            if (last.PropertyId.Length > 0) fresh.PropertyId = last.PropertyId;
            fresh.Treatment = last.Treatment;
            fresh.RecoveryPercentText = last.RecoveryPercentText;
        }
        Lines.Add(fresh);
    }

    public void RemoveLine(int index)
    {
        if (index < 0 || index >= Lines.Count) return;
        // The last line is cleared rather than removed, so the form always keeps one line to type
        // into.
        if (Lines.Count == 1) { ClearLine(Lines[0]); return; }
        Lines.RemoveAt(index);
    }

    private static void ClearLine(PurchaseLineEntryVm l)
    {
        l.AccountCode = ""; l.PropertyId = ""; l.Description = "";
        l.NetText = ""; l.RecoveryPercentText = ""; l.AccountName = null;
    }

    /// <summary>Resolve the account name under a line as the owner types its code.</summary>
    public void ResolveAccount(int row)
    {
        var l = Lines[row];
        l.AccountName = _accounts.TryGetValue(l.AccountCode, out var a) ? a.NameEn : null;
    }

    /// <summary>An amount in major units; null when it is not one.</summary>
    public static Fils? ParseAmount(string text) => JournalEntryVm.ParseAmount(text);

    /// <summary>
    /// A percentage between 0 and 100; null when it is not one. A trailing % sign is
    /// accepted, and more than two decimal places refused.
    /// </summary>
    public static decimal? ParsePercent(string? text)
    {
        var t = (text ?? "").Trim().TrimEnd('%').Trim();
        if (t.Length == 0) return null;
        // Only a decimal point is allowed, with no sign or thousands separator, and the invariant
        // culture is used, so the text "1,5" is refused instead of being read in a local format.
        if (!decimal.TryParse(t, System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var p)) return null;
        if (p < 0m || p > 100m) return null;
        // A value that changes when rounded to two places has more than two decimals and is
        // refused, so 12.345 is rejected.
        if (decimal.Round(p, 2) != p) return null;
        return p;
    }

    internal static string Money(Fils f) =>
        f.ToMajor().ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The VAT on a net amount at a rate, half away from zero to the fil.</summary>
    internal static Fils VatOn(Fils net, TaxRate rate) =>
        new((long)Math.Round(net.Value * rate.AsFraction, MidpointRounding.AwayFromZero));

    private static bool NeedsRate(PurchaseVatTreatment t) =>
        t != PurchaseVatTreatment.NoVat;

    /// <summary>
    /// The owner's facts expanded into the full voucher, or null with the problems
    /// held back. The preview and the post read the same expansion, so what the owner
    /// is shown is what is written.
    /// </summary>
    public IReadOnlyList<LineDraft>? Derive(BooksFile books,
        out IReadOnlyList<string> problems)
    {
        var held = new List<string>();
        problems = held;

        if (string.IsNullOrWhiteSpace(Supplier))
            held.Add("The bill needs a supplier.");
        if (string.IsNullOrWhiteSpace(InvoiceNo))
            held.Add("The bill needs the supplier's invoice number.");
        if (string.IsNullOrWhiteSpace(Description))
            held.Add("The bill needs a description.");
        if (InvoiceDate is null)
            held.Add(InvoiceDateText.Trim().Length == 0
                ? "The bill needs an invoice date."
                : $"\"{InvoiceDateText}\" is not a date. Write it as {DateFormat.ToLowerInvariant()}.");
        if (PostOn is null)
            held.Add(PostOnText.Trim().Length == 0
                ? "The bill needs a date to post on."
                : $"\"{PostOnText}\" is not a date. Write it as {DateFormat.ToLowerInvariant()}.");

        // Blank lines are skipped throughout, so a trailing empty row never counts as a line or
        // produces a problem.
        var entered = Lines.Where(l => !l.IsBlank).ToList();
        if (entered.Count == 0)
            held.Add("The bill has no lines.");

        var result = new List<LineDraft>();
        var gross = Fils.Zero;     // what the supplier's invoice says
        var reverseVat = Fils.Zero; // self-assessed, for the output/input pair

        for (int i = 0; i < Lines.Count; i++)
        {
            var l = Lines[i];
            if (l.IsBlank) continue;
            int row = i + 1;

            if (!_accounts.TryGetValue(l.AccountCode, out var acct))
            {
                held.Add(l.AccountCode.Length == 0
                    ? $"Line {row} needs a cost account."
                    : $"Line {row}: there is no account {l.AccountCode}.");
            }
            else
            {
                // These are system accounts: the payable is worked out, the VAT sides
                // are worked out from the treatment. Letting them be typed in a cost
                // line would book the bill in duplicate.
                if (string.Equals(l.AccountCode, _apAccount, StringComparison.OrdinalIgnoreCase))
                    held.Add($"Line {row}: {_apAccount} is the payables account. The bill's credit to it is worked out for you.");
                else if (string.Equals(l.AccountCode, _inputVatAccount, StringComparison.OrdinalIgnoreCase)
                         || string.Equals(l.AccountCode, _outputVatAccount, StringComparison.OrdinalIgnoreCase))
                    held.Add($"Line {row}: {l.AccountCode} is a VAT account. Choose a treatment and the VAT is worked out for you.");
            }

            if (l.PropertyId.Length == 0)
                held.Add($"Line {row} needs a property (or the overhead bucket).");
            else if (!_propertyIds.Contains(l.PropertyId))
                held.Add($"Line {row}: there is no property {l.PropertyId}.");

            var net = ParseAmount(l.NetText);
            if (net is null)
                held.Add($"Line {row}: \"{l.NetText}\" is not an amount.");
            else if (net.Value.IsZero)
                held.Add($"Line {row} needs a net amount.");
            else
            {
                decimal? recovery = null;
                if (l.Treatment == PurchaseVatTreatment.Apportioned)
                {
                    recovery = ParsePercent(l.RecoveryPercentText);
                    if (recovery is null)
                        held.Add(l.RecoveryPercentText.Trim().Length == 0
                            ? $"Line {row} is apportioned, so it needs the recoverable share as a percentage."
                            : $"Line {row}: \"{l.RecoveryPercentText}\" is not a percentage between 0 and 100.");
                }

                TaxRate? rate = null;
                if (NeedsRate(l.Treatment))
                {
                    var d = InvoiceDate ?? default;
                    // With no valid invoice date no rate is looked up and no rate message is
                    // added, because the invalid date has already been reported.
                    rate = InvoiceDate is DateOnly ? books.GetTaxRate(EntityId, RateCode, d) : null;
                    if (rate is null && InvoiceDate is not null)
                        held.Add($"Line {row}: no {RateCode} tax rate is in force on {d.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture)}. Add one on Master data first.");
                }

                // Lines are expanded only while nothing at all has been held, including header
                // problems and earlier lines. Once anything is held, the later lines are still
                // checked but not expanded, so acct and rate are set whenever this block runs.
                if (held.Count == 0)
                {
                    var accountName = acct!.NameEn;
                    var lineDesc = l.Description.Length > 0 ? l.Description : Description;

                    switch (l.Treatment)
                    {
                        case PurchaseVatTreatment.NoVat:
                            result.Add(new LineDraft(EntityId, l.AccountCode, l.PropertyId,
                                net.Value, Fils.Zero, lineDesc, null));
                            gross += net.Value;
                            break;

                        case PurchaseVatTreatment.Recoverable:
                        {
                            var vat = VatOn(net.Value, rate!);
                            result.Add(new LineDraft(EntityId, l.AccountCode, l.PropertyId,
                                net.Value, Fils.Zero, lineDesc, RateCode));
                            // A VAT that rounds to zero gets no line of its own, so a very small
                            // net amount posts only its cost line.
                            if (!vat.IsZero)
                                result.Add(new LineDraft(EntityId, _inputVatAccount, l.PropertyId,
                                    vat, Fils.Zero, "Input VAT on " + lineDesc, RateCode));
                            gross += net.Value + vat;
                            break;
                        }

                        case PurchaseVatTreatment.Blocked:
                        {
                            // The VAT cannot be recovered: the net stays where it was
                            // charged and the VAT is added to the same account at cost.
                            var vat = VatOn(net.Value, rate!);
                            result.Add(new LineDraft(EntityId, l.AccountCode, l.PropertyId,
                                net.Value, Fils.Zero, lineDesc, "SR-BLOCKED"));
                            if (!vat.IsZero)
                                result.Add(new LineDraft(EntityId, l.AccountCode, l.PropertyId,
                                    vat, Fils.Zero, "Irrecoverable VAT on " + lineDesc, "IRV"));
                            gross += net.Value + vat;
                            break;
                        }

                        case PurchaseVatTreatment.Apportioned:
                        {
                            // The recoverable share goes to input VAT; the remainder
                            // stays on the cost account as irrecoverable VAT.
                            var vat = VatOn(net.Value, rate!);
                            // The recoverable share is rounded and the irrecoverable part is taken
                            // as the remainder, so the two always add back to the full VAT. For
                            // example, VAT 50.05 at 33% gives 16.52 recoverable and 33.53
                            // irrecoverable.
                            var recoverable = new Fils((long)Math.Round(
                                vat.Value * ((recovery ?? 0m) / 100m), MidpointRounding.AwayFromZero));
                            var irrecoverable = vat - recoverable;
                            result.Add(new LineDraft(EntityId, l.AccountCode, l.PropertyId,
                                net.Value, Fils.Zero, lineDesc, RateCode));
                            if (!irrecoverable.IsZero)
                                result.Add(new LineDraft(EntityId, l.AccountCode, l.PropertyId,
                                    irrecoverable, Fils.Zero, "Irrecoverable VAT on " + lineDesc, "IRV"));
                            if (!recoverable.IsZero)
                                result.Add(new LineDraft(EntityId, _inputVatAccount, l.PropertyId,
                                    recoverable, Fils.Zero, "Input VAT on " + lineDesc, RateCode));
                            // Gross includes all the VAT, both shares, because the supplier
                            // charged it in full whatever part of it can be recovered.
                            gross += net.Value + vat;
                            break;
                        }

                        case PurchaseVatTreatment.ReverseCharge:
                        {
                            // The supplier charges no VAT; the company self-assesses it
                            // as input here and as output below, so the payable is only
                            // the net.
                            var vat = VatOn(net.Value, rate!);
                            result.Add(new LineDraft(EntityId, l.AccountCode, l.PropertyId,
                                net.Value, Fils.Zero, lineDesc, "RC"));
                            if (!vat.IsZero)
                                result.Add(new LineDraft(EntityId, _inputVatAccount, l.PropertyId,
                                    vat, Fils.Zero, "Reverse-charge input VAT on " + lineDesc, "RC"));
                            // The self-assessed VAT is collected here and credited once to output
                            // VAT after the loop. It is left out of gross because the supplier is
                            // not owed it.
                            reverseVat += vat;
                            gross += net.Value;
                            break;
                        }
                    }
                }
            }
        }

        if (held.Count > 0) return null;

        // Runs only after every line passed, so result is not empty here and result[0] exists; the
        // output-VAT credit takes the first line's property because it sums self-assessed VAT
        // across all reverse-charge lines.
        if (!reverseVat.IsZero)
        {
            // The matching output-VAT credit, tagged with the first line's property.
            result.Add(new LineDraft(EntityId, _outputVatAccount, result[0].PropertyId,
                Fils.Zero, reverseVat, "Reverse-charge output VAT", "RC"));
        }

        // The payable credit equals gross, which is each line's net plus its VAT except under
        // reverse charge, where only the net is owed. For example, net 1,000.00 at 5% recoverable
        // gives debits 1,000.00 and 50.00, and a payable of 1,050.00.
        result.Add(new LineDraft(EntityId, _apAccount, result[0].PropertyId,
            Fils.Zero, gross,
            string.IsNullOrWhiteSpace(Supplier) ? "Supplier bill" : Supplier, null));

        // The duplicate check comes after the lines are expanded, so a bill with line problems
        // reports those first and this check runs only on a bill that is otherwise complete.
        var duplicate = FindDuplicate(books);
        if (duplicate is not null)
        {
            held.Add($"{Supplier.Trim()} invoice {InvoiceNo.Trim()} is already entered, posted " +
                     $"{duplicate.PostingDate.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture)}. " +
                     $"Enter a different number, or correct the one that is there.");
            return null;
        }

        return result;
    }

    /// <summary>
    /// The journal a supplier has already used this number on, if any. Within a
    /// supplier the same number is the same invoice and stands for the same
    /// obligation once.
    /// </summary>
    public PurchaseDuplicate? FindDuplicate(BooksFile books)
    {
        var supplier = Supplier.Trim();
        var number = InvoiceNo.Trim();
        // With no supplier or no number nothing is looked up; those gaps are reported by Derive
        // instead.
        if (supplier.Length == 0 || number.Length == 0) return null;

        foreach (var (id, code, _, posting, _, partnerRef, _, _) in books.GetJournalHeaders())
        {
            // The invoice number and the supplier are both trimmed and compared ignoring case, so
            // " inv-7" from "acme" matches "INV-7" from "Acme". The first matching header is
            // returned.
            if (!string.Equals(code.Trim(), number, StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.Equals((partnerRef ?? "").Trim(), supplier, StringComparison.OrdinalIgnoreCase))
                continue;
            return new PurchaseDuplicate(id, code, posting);
        }

        return null;
    }

    /// <summary>What was just posted, for the owner to read when the form clears.</summary>
    public string? Confirmation { get; private set; }
    /// <summary>A held note to show in place of the form once it has been cleared.</summary>
    public string? Notice { get; set; }

    /// <summary>True while nothing has been typed into the top band or the lines.</summary>
    public bool IsUntouched =>
        Supplier.Trim().Length == 0 && InvoiceNo.Trim().Length == 0 && Description.Trim().Length == 0
        && Lines.All(l => l.IsBlank);

    public void Refresh(BooksFile books)
    {
        Preview.Clear();
        // An untouched form shows zeros and no problems, so an empty new bill does not open with a
        // list of errors.
        if (IsUntouched)
        {
            PreviewProblem = "";
            PreviewNetText = PreviewRecoverableVatText = PreviewIrrecoverableVatText =
                PreviewPayableText = "0.00";
            CanPost = false;
            return;
        }

        // Any keystroke afterwards starts a new bill, so the sentence that was
        // true a moment ago is taken down rather than left pointing at the
        // past.
        Notice = null;

        var derived = Derive(books, out var held);
        if (derived is null)
        {
            PreviewProblem = string.Join(" ", held);
            PreviewNetText = PreviewRecoverableVatText = PreviewIrrecoverableVatText =
                PreviewPayableText = "0.00";
            CanPost = false;
            return;
        }

        PreviewProblem = "";
        var net = Fils.Zero; var vat = Fils.Zero; var irv = Fils.Zero; var payable = Fils.Zero;
        foreach (var l in derived)
        {
            Preview.Add(new PurchaseDerivedLineVm
            {
                AccountCode = l.AccountCode,
                AccountName = _accounts.TryGetValue(l.AccountCode, out var a) ? a.NameEn : "",
                PropertyId = l.PropertyId,
                Description = l.Description,
                DebitText = l.Debit.IsZero ? "" : Money(l.Debit),
                CreditText = l.Credit.IsZero ? "" : Money(l.Credit),
                TaxCode = l.TaxCode ?? "",
            });
            // Lines are totalled by account, and cost-account lines are split by their IRV tag.
            // Blocked and apportioned irrecoverable VAT therefore counts as irrecoverable and not
            // as net.
            if (string.Equals(l.AccountCode, _apAccount, StringComparison.OrdinalIgnoreCase))
                payable += l.Credit;
            else if (string.Equals(l.AccountCode, _inputVatAccount, StringComparison.OrdinalIgnoreCase))
                vat += l.Debit;
            else if (string.Equals(l.AccountCode, _outputVatAccount, StringComparison.OrdinalIgnoreCase))
                { /* the reverse-charge credit offsets input VAT, it is not recoverable VAT of its own account's kind */ }
            else if (l.TaxCode == "IRV")
                irv += l.Debit;
            else
                net += l.Debit;
        }
        PreviewNetText = Money(net);
        PreviewRecoverableVatText = Money(vat);
        PreviewIrrecoverableVatText = Money(irv);
        PreviewPayableText = Money(payable);
        CanPost = true;
    }

    /// <summary>
    /// Posts the bill through the kernel and returns the journal id; sets the
    /// confirmation sentence on success and the error otherwise.
    /// </summary>
    public long? Post(BooksFile books, Func<DateTime>? clock = null)
    {
        PostError = null;
        Confirmation = null;
        // The bill is derived again rather than using the preview, so what is posted reflects the
        // current state of the books, including any duplicate entered since the last refresh.
        var derived = Derive(books, out var held);
        if (derived is null)
        {
            PostError = held.Count > 0 ? string.Join(" ", held) : "The bill is not ready to post.";
            return null;
        }

        try
        {
            var engine = new PostingEngine(books, clock);
            var id = engine.Post(new JournalDraft(
                DocNo: InvoiceNo.Trim(),
                DocDate: InvoiceDate!.Value,
                PostingDate: PostOn!.Value,
                SourceType: SourceType,
                SourceDocumentId: null,
                Description: Description.Trim(),
                Lines: derived,
                CounterpartyName: Supplier.Trim()));

            // What is owed is read off the payable credit line, so the confirmation shows exactly
            // the amount that was posted.
            var owed = derived.Where(l => string.Equals(l.AccountCode, _apAccount, StringComparison.OrdinalIgnoreCase))
                .Aggregate(Fils.Zero, (sum, l) => sum + l.Credit);
            var posted = PostOn!.Value.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture);
            Confirmation = $"Posted bill {InvoiceNo.Trim()} from {Supplier.Trim()} on {posted}: " +
                           $"owed to the supplier {Money(owed)}. " +
                           $"It is listed in Bills received.";

            return id;
        }
        catch (PostingException ex) { PostError = ex.Message; return null; }
    }

    /// <summary>Clear the bill so the next supplier's invoice goes in, keeping the sentence.</summary>
    public void StartNext()
    {
        InvoiceNo = "";
        Supplier = "";
        Description = "";
        PostError = null;
        // The sentence is carried across and shown in the form's place until
        // the next one begins being filled.
        Notice = Confirmation;
        Lines.Clear();
        Lines.Add(new PurchaseLineEntryVm());
        Preview.Clear();
        PreviewNetText = PreviewRecoverableVatText = PreviewIrrecoverableVatText =
            PreviewPayableText = "0.00";
        PreviewProblem = "";
        CanPost = false;
    }

    public static IReadOnlyList<(PurchaseVatTreatment Treatment, string Label)> Treatments =>
        new[]
        {
            (PurchaseVatTreatment.Recoverable, "Recoverable"),
            (PurchaseVatTreatment.Blocked, "Blocked"),
            (PurchaseVatTreatment.Apportioned, "Apportioned"),
            (PurchaseVatTreatment.ReverseCharge, "Reverse charge"),
            (PurchaseVatTreatment.NoVat, "No VAT"),
        };

    public static string LabelFor(PurchaseVatTreatment t) =>
        Treatments.First(x => x.Treatment == t).Label;
}
