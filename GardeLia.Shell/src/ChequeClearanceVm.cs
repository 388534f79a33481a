using System.Collections.ObjectModel;
using System.Globalization;
using GardeLia.Kernel;

namespace GardeLia.Shell;

/// <summary>
/// One cheque: when it was due, what it was for, and what it has done since.
/// </summary>
public sealed class ClearanceRowVm
{
	public required string ChequeNo { get; init; }
	public required string Lease { get; init; }
	public required string Due { get; init; }
	public required string Amount { get; init; }
	/// <summary>The cheque's state, in the wording the surface has always used.</summary>
	public required string State { get; init; }
	public required string Deposited { get; init; }
	public required string Settled { get; init; }
	public required string DaysToClear { get; init; }
	/// <summary>A bounced cheque is the only row that asks for anything.</summary>
	public bool NeedsAttention { get; init; }
}

/// <summary>
/// Received post-dated cheques with the days they were deposited, cleared or
/// bounced. Those days are read off the journal rather than taken from the
/// cheque, because a cheque posts on the day it moved, not on its printed date.
/// </summary>
public sealed class ChequeClearanceVm
{
	public const string Heading = "Cheque clearance";

	public const string Explains =
		"Every cheque you have received, with the day it was deposited and the day it cleared or bounced. "
		+ "The dates come from the postings that moved each cheque; a bounced cheque is tinted.";

	public const string NotPosted = "not posted";

	public ObservableCollection<ClearanceRowVm> Rows { get; } = [];
	public Fils ClearedTotal { get; private set; } = Fils.Zero;
	public Fils BouncedTotal { get; private set; } = Fils.Zero;
	public int Cleared { get; private set; }
	public int InClearing { get; private set; }
	public int OnHand { get; private set; }
	public int Bounced { get; private set; }

	public string Summary =>
		$"{Cleared} cleared ({MoneyRowVm.Amount(ClearedTotal)}), "
		+ $"{InClearing} deposited and waiting to clear, {OnHand} on hand, "
		+ $"{Bounced} bounced ({MoneyRowVm.Amount(BouncedTotal)}).";

	/// <summary>One cheque's listed moves, whichever journals carry them.</summary>
	private sealed record Moves(DateOnly? Deposited, DateOnly? Cleared, DateOnly? Bounced);

	/// <summary>
	/// With leaseId null every received cheque of the entity is listed; otherwise only that
	/// lease's.
	/// </summary>
	public static ChequeClearanceVm Build(BooksFile books, string entityId, string? leaseId = null)
	{
		// Built once from every journal so each cheque is a dictionary lookup, not a scan.
		var moves = MovesByCheque(books);
		var vm = new ChequeClearanceVm();

		foreach (var p in books.GetPdcs(entityId)
			.Where(p => p.Direction == "Received" && (leaseId is null || p.LeaseId == leaseId))
			.OrderBy(p => p.DueDate).ThenBy(p => p.ChequeNo, StringComparer.Ordinal))
		{
			// A cheque with no journal moves leaves m null, so all three dates read as not posted.
			moves.TryGetValue(p.ChequeNo, out var m);
			var depositedOn = m?.Deposited;
			var clearedOn = m?.Cleared;
			var bouncedOn = m?.Bounced;

			string settled;
			switch (p.State)
			{
				case "Cleared":
					vm.Cleared++;
					vm.ClearedTotal += p.GrossAmount;
					// The state says cleared but no clearing journal names the cheque, so the date
					// cannot be given.
					settled = clearedOn is { } cl ? $"cleared {Day(cl)}" : "cleared, not posted";
					break;
				case "Bounced":
					vm.Bounced++;
					vm.BouncedTotal += p.GrossAmount;
					settled = bouncedOn is { } bo ? $"bounced {Day(bo)}" : "bounced, not posted";
					break;
				case "Deposited":
					vm.InClearing++;
					settled = "waiting to clear";
					break;
				case "OnHand":
					vm.OnHand++;
					settled = "not yet deposited";
					break;
				default:
					// An unrecognised state is shown by name and counted in none of the totals.
					settled = SurfaceData.SplitCamel(p.State).ToLowerInvariant();
					break;
			}

			vm.Rows.Add(new ClearanceRowVm
			{
				ChequeNo = p.ChequeNo,
				Lease = p.LeaseId,
				Due = Day(p.DueDate),
				Amount = MoneyRowVm.Money(p.GrossAmount),
				State = SurfaceData.SplitCamel(p.State),
				Deposited = depositedOn is { } d ? Day(d) : "",
				Settled = settled,
				DaysToClear = p.State == "Cleared" && clearedOn is { } c
					? Math.Max(0, c.DayNumber - p.DueDate.DayNumber).ToString(CultureInfo.InvariantCulture)
					: "",
				NeedsAttention = p.State == "Bounced",
			});
		}
		return vm;
	}

	/// <summary>
	/// Cash received, in one line: whether anything cleared is the first
	/// question a landlord asks of a page about cheques, and it is a sum the
	/// rows already add up, so the page says it rather than making anyone
	/// total the lines.
	/// </summary>
	public string CashReceivedLine() =>
		Rows.Count == 0
			? "No cheques are recorded against this lease yet, so no cash has been received through them."
			: $"Cash received: {MoneyRowVm.Money(ClearedTotal)} from {Cleared} cleared cheque{(Cleared == 1 ? "" : "s")}"
				+ (OnHand + InClearing > 0 ? $"; {OnHand + InClearing} more held or in clearing" : "")
				+ (Bounced > 0 ? $"; {Bounced} bounced ({MoneyRowVm.Amount(BouncedTotal)})" : "")
				+ ".";

	/// <summary>
	/// Cheque number to the day each journal moved it, for all three kinds.
	/// Where a cheque moved the same way more than once, the latest day wins.
	/// </summary>
	private static Dictionary<string, Moves> MovesByCheque(BooksFile books)
	{
		var map = new Dictionary<string, Moves>(StringComparer.OrdinalIgnoreCase);
		// The cheque is the journal's reference when it has one that differs from its
		// source; otherwise it is what follows the source's four-character prefix.
		foreach (var (source, date, kind, reference) in books.GetJournalSources())
		{
			string? chequeNo;
			// A reference equal to the source is not taken as a cheque number, so the source's own
			// pattern is tried instead.
			if (reference is { Length: > 0 } r && r != source) chequeNo = r;
			else if (source.Length > 4 && source[3] == '-') chequeNo = source[4..];
			else chequeNo = null;
			if (chequeNo is null) continue;

			map.TryGetValue(chequeNo, out var m);
			m ??= new Moves(null, null, null);
			// Kinds other than the three cheque moves leave the entry as it was, though it is
			// still added to the map.
			map[chequeNo] = kind switch
			{
				"pdc_deposit" => m with { Deposited = Later(m.Deposited, date) },
				"pdc_clear" => m with { Cleared = Later(m.Cleared, date) },
				"pdc_bounce" => m with { Bounced = Later(m.Bounced, date) },
				_ => m,
			};
		}
		return map;
	}

	/// <summary>
	/// Keeps the later of the two days, so journals can arrive in any order and the result is the
	/// same.
	/// </summary>
	private static DateOnly Later(DateOnly? a, DateOnly b) => a is { } x && x > b ? x : b;
	private static string Day(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
