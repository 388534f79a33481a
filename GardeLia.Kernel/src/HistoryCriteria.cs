namespace GardeLia.Kernel;

using System;
using System.Collections.Generic;

/// <summary>Filters and a page window over the history-and-search plane.</summary>
/// <remarks>
/// <para>▶ <b>Rule:</b> all criteria are optional and independent; an omitted criterion filters nothing. The date range is inclusive at both ends; a date criterion restricts the base table, so certificates on engines that do not record their date (the tenant PDC register, the consolidator's) drop out of a dated query rather than defaulting to a predicate that guesses.</para>
/// <para>◆ <b>Decision:</b> one record carries every criterion. The interface is a flag surface by nature — every record offers Print, and no operation is action-specific — so splitting this into a per-action criteria hierarchy would model a distinction the domain does not have and leave the next criterion nowhere to go without another record. New criteria are added here, as one new init property, with a default that filters nothing.</para>
/// </remarks>
/// <param name="From">Earliest date, inclusive.</param>
/// <param name="To">Latest date, inclusive.</param>
/// <param name="Property">Property (plot or building) code.</param>
/// <param name="Party">Party code (supplier, tenant, owner, …).</param>
/// <param name="Account">Account code.</param>
/// <param name="Document">Document number: an invoice, a journal entry, or a consolidator certificate.</param>
/// <param name="Status">Status word in the source's own vocabulary — a cheque's state, a certificate's section.</param>
/// <param name="Skip">Rows to skip, for paging.</param>
/// <param name="Take">Rows to take, for paging.</param>
public sealed record HistoryCriteria(
    DateOnly? From = null,
    DateOnly? To = null,
    string? Property = null,
    string? Party = null,
    string? Account = null,
    string? Document = null,
    string? Status = null,
    int Skip = 0,
    int Take = int.MaxValue)
{
    /// <summary>No filter and no paging bound — the operation's flag surface with every criterion left unset. Render and interrogate use this.</summary>
    public static readonly HistoryCriteria All = new();
}

/// <summary>One page of a histories list, with the total the filter matched.</summary>
/// <param name="Rows">The rows the criteria's paging window selects, in the source's own order.</param>
/// <param name="Total">How many rows the criteria match before paging — what a browse window needs to size its scroll track.</param>
public sealed record HistoryPage<T>(IReadOnlyList<T> Rows, int Total);
