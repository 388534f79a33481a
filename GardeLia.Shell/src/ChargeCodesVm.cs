using System.Collections.ObjectModel;
using GardeLia.Kernel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeLia.Shell;

/// <summary>
/// Books, then Reference data, then Charge codes: the standing codes a
/// charge line names, one for each kind of thing billed. A code carries the
/// VAT treatment and the account it posts to; a charge line carries none.
///
/// A built-in code can have its labels changed but is not re-treated or
/// re-pointed, because the posting rules address it by name, so changing it
/// would change what leases already filed have declared.
/// </summary>
public sealed partial class ChargeCodesVm(string entityId, IReadOnlyList<Account> accounts) : ObservableObject
{
	private readonly string _entityId = entityId;
	// Accounts by code, for the account column and the checks before a save.
	private readonly IReadOnlyDictionary<string, Account> _accounts
		= accounts.ToDictionary(a => a.Code, StringComparer.OrdinalIgnoreCase);

	public ObservableCollection<ChargeCodeRowVm> Rows { get; } = [];
	[ObservableProperty] private string _note = "";

	/// <summary>
	/// The form being filled in, null while nothing is.
	/// </summary>
	[ObservableProperty] private ChargeCodeEditVm? _editing;

	[ObservableProperty] private string? _error;

	/// <summary>Says where a cancelled edit was kept, null when nothing was.</summary>
	[ObservableProperty] private string? _keptNote;

	/// <summary>
	/// When set, a charge code needs an Arabic label as well as an English
	/// one; when not, a missing Arabic label is saved as the English one.
	/// </summary>
	public bool ArabicNames { get; init; } = true;

	/// <summary>
	/// A cancelled edit is kept for the rest of the session rather than
	/// thrown away: cancelling is the obvious move after a warning appears,
	/// and the words already written proved they were wanted, so losing
	/// them to finish the afterthought is the wrong trade. Cancel means
	/// "not this way", Save means "as written" and discards the draft;
	/// opening the same thing again still gets what was abandoned.
	/// </summary>
	private readonly Dictionary<string, (ChargeCodeEditVm Edit, (string Code, string En, string Ar, VatTreatment Treatment, string Account, bool Defers) Shape)> _kept = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>What the open form held when it opened, for telling an untouched reopen from a draft</summary>
	private (string Code, string En, string Ar, VatTreatment Treatment, string Account, bool Defers) _openedAs;

	private static (string, string, string, VatTreatment, string, bool) Shape(ChargeCodeEditVm e) => (e.Code, e.LabelEn, e.LabelAr, e.Treatment, e.AccountCode, e.Defers);

	/// <summary>
	/// True when the open form has been changed since it opened, so a form
	/// opened and left untouched is not kept as a draft.
	/// </summary>
	public bool EditingTyped =>
		Editing is { } e
		&& Shape(e) != _openedAs;

	/// <summary>A draft kept for exactly this form, if there is one</summary>
	private bool Reopen(string key)
	{
		// Taking the draft out of the store means a Save or a second Cancel decides its fate
		// afresh; the shape restored is the one from first opening, so an edit that wandered back
		// to the original still counts as untouched.
		if (!_kept.Remove(key, out var kept)) return false;
		Editing = kept.Edit;
		_openedAs = kept.Shape;
		return true;
	}

	public void Load(BooksFile books)
	{
		Rows.Clear();
		foreach (var c in books.GetChargeCodes(_entityId).OrderBy(c => c.LabelEn, StringComparer.OrdinalIgnoreCase).ToList())
		{
			Rows.Add(new ChargeCodeRowVm
			{
				Code = c.Code,
				Label = c.LabelEn,
				LabelAr = c.LabelAr,
				Treatment = SurfaceData.SplitCamel(c.Treatment.ToString()),
				Account = _accounts.TryGetValue(c.AccountCode, out var a) ? $"{c.AccountCode} {a.NameEn}" : c.AccountCode,
				Defers = c.Defers ? "Yes" : "No",
				Origin = c.IsBuiltIn ? "Built in" : "Yours",
				IsBuiltIn = c.IsBuiltIn,
				IsRent = c.IsRent,
				Protection = c.IsBuiltIn
					? "Labels only. The posting rules address this code by name, so re-treating it would change what leases already filed have declared."
					: "",
			});
		}
		var yours = Rows.Count(r => !r.IsBuiltIn);
		Note = $"{Rows.Count} charge codes: {Rows.Count - yours} built in, {yours} yours. "
			+ "A charge code carries the VAT treatment; a charge line names the code and carries none.";
	}

	public void BeginNew()
	{
		Error = null;
		KeptNote = null;
		// A new form's draft is kept under the empty key, which no saved code can have, since a
		// blank code never passes Problems.
		if (Reopen("")) return;
		Editing = new ChargeCodeEditVm { IsNew = true, IsBuiltIn = false };
		_openedAs = Shape(Editing);
	}

	public void BeginEdit(BooksFile books, string code)
	{
		Error = null;
		KeptNote = null;
		var c = books.GetChargeCode(_entityId, code);
		if (c is null)
		{
			// A draft for a code that has gone is dropped so it cannot come back under a new code
			// of the same name.
			_kept.Remove(code);
			Error = $"Charge code '{code}' is no longer set up.";
			Editing = null;
			return;
		}
		// The code is looked up first so a kept draft never reopens over a code that no longer
		// exists.
		if (Reopen(code)) return;
		Editing = new ChargeCodeEditVm
		{
			Code = c.Code,
			LabelEn = c.LabelEn,
			LabelAr = c.LabelAr,
			Treatment = c.Treatment,
			AccountCode = c.AccountCode,
			Defers = c.Defers,
			IsBuiltIn = c.IsBuiltIn,
			IsNew = false,
		};
		_openedAs = Shape(Editing);
	}
	public void Cancel()
	{
		if (Editing is { } e && EditingTyped)
		{
			// One draft per form: a second cancelled edit of the same code replaces the first.
			_kept[e.IsNew ? "" : e.Code] = (e, _openedAs);
			KeptNote = e.IsNew
				? "Not saved: your new charge code is kept as you left it. Add a charge code opens it again."
				: $"Not saved: your changes to {(_openedAs.En.Trim().Length > 0 ? _openedAs.En.Trim() : e.Code)} are kept as you left them. Select its row and press Edit the selected code to open them again.";
		}
		else KeptNote = null;
		Editing = null;
		Error = null;
	}

	/// <summary>
	/// What stops a save, in plain words, before SaveChargeCode is asked to
	/// throw. Returned as a list so the form can show them all at once rather
	/// than one per save attempt; the kernel still arbitrates every rule below
	/// for real.
	/// </summary>
	public IReadOnlyList<string> Problems(BooksFile books)
	{
		if (Editing is not { } e) return [];
		var problems = new List<string>();
		// Codes are trimmed here and at save, and compared ignoring case as the lease screen reads
		// them, so " RENT", "RENT" and "rent" are the same code for the duplicate check.
		var code = e.Code.Trim();
		if (code.Length == 0) problems.Add("A charge code needs a code.");
		else if (e.IsNew && books.GetChargeCodes(_entityId).Any(c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase)))
			problems.Add($"Charge code '{code}' already exists.");
		if (e.LabelEn.Trim().Length == 0)
			problems.Add("A charge code needs an English label.");
		if (ArabicNames && e.LabelAr.Trim().Length == 0)
			problems.Add("A charge code needs an Arabic label.");
		var account = e.AccountCode.Trim();
		if (account.Length == 0)
			problems.Add("A charge code needs the account it posts to.");
		else if (!_accounts.ContainsKey(account))
			problems.Add($"There is no account {account}. A charge code pointing at an account that does not exist saves happily and then cannot post.");
		return problems;
	}

	/// <summary>
	/// Things that save but should not happen without saying so: an account
	/// that is not income, a deferral, and a new out-of-scope code, which is
	/// easily mistaken for an exempt one.
	/// </summary>
	public IReadOnlyList<string> Warnings()
	{
		if (Editing is not { } e) return [];
		var warnings = new List<string>();
		// An account code that matches nothing raises no warning here; Problems already reports
		// it.
		if (_accounts.TryGetValue(e.AccountCode.Trim(), out var a) && a.Type != AccountType.Income)
			warnings.Add($"{a.Code} is {a.Type.ToString().ToLowerInvariant()}, not income. That is right for money held rather than earned, like a deposit, and wrong for anything billed.");
		if (e.Defers)
			warnings.Add("This charge defers: it credits unearned revenue when invoiced and is recognised across the months its charge line covers, so every line naming it needs a real period.");
		// Only new codes warn about out of scope, so reopening an existing one does not repeat it
		// on every edit.
		if (e is { IsNew: true, Treatment: VatTreatment.OutOfScope })
			warnings.Add("Out of scope is not the same as exempt: an exempt supply is declared in box 5 of the return and an out-of-scope one is not declared at all.");
		return warnings;
	}

	/// <summary>Returns false, and sets Error, if the kernel refuses.</summary>
	public bool Save(BooksFile books)
	{
		Error = null;
		if (Editing is not { } e) return false;
		var problems = Problems(books);
		// Only the first problem becomes Error; the form can show the full list from Problems.
		if (problems.Count > 0) { Error = problems[0]; return false; }
		// Looked up again rather than trusted from the form, so a built-in's treatment, account
		// and deferral come from the books and whatever the form holds for them is ignored.
		var existing = e.IsNew ? null : books.GetChargeCode(_entityId, e.Code.Trim());
		var code = new ChargeCode(
			_entityId, e.Code.Trim(), e.LabelEn.Trim(),
			e.LabelAr.Trim().Length == 0 && !ArabicNames ? e.LabelEn.Trim() : e.LabelAr.Trim(),
			e.IsBuiltIn && existing is not null ? existing.Treatment : e.Treatment,
			e.IsBuiltIn && existing is not null ? existing.AccountCode : e.AccountCode.Trim(),
			// an existing code keeps whether it is the rent code; a new one never is
			existing?.IsRent ?? false,
			e.IsBuiltIn && existing is not null ? existing.Defers : e.Defers,
			existing?.IsBuiltIn ?? false);
		try
		{
			if (e.IsNew) books.AddChargeCode(code); else books.UpdateChargeCode(code);
		}
		catch (PostingException ex) { Error = ex.Message; return false; }
		// The draft is not put back in _kept: a save discards what was typed.
		Editing = null;
		Load(books);
		return true;
	}

	/// <summary>Returns false, and sets Error, if the kernel refuses.</summary>
	public bool Delete(BooksFile books, string code)
	{
		Error = null;
		try { books.DeleteChargeCode(_entityId, code); }
		catch (PostingException ex) { Error = ex.Message; return false; }
		// An open form for the deleted code is closed, and its kept draft dropped, so neither can
		// resurrect it.
		if (Editing?.Code == code) Editing = null;
		_kept.Remove(code);
		Load(books);
		return true;
	}

	/// <summary>
	/// The codes a charge line may name: every code but the rent code, which
	/// stays in the list above but is not a charge to enter.
	/// </summary>
	public static IReadOnlyList<ChargeCode> Selectable(BooksFile books, string entityId)
		=> [.. books.GetChargeCodes(entityId).Where(c => !c.IsRent).OrderBy(c => c.LabelEn, StringComparer.OrdinalIgnoreCase)];
}
