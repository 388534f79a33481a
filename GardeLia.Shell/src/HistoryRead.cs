using System;
using GardeLia.Kernel;

namespace GardeLia.Shell;

/// <summary>
/// The query one page of a history window asks and the count the window
/// shows, for all six of them.
/// </summary>
/// <remarks>
/// The latest record's day is what the filter's opening window is moved
/// onto when the books hold nothing in the last three months. Only the
/// opening window falls back, and the page's own count is the test.
/// </remarks>
internal static class HistoryRead
{
    internal static (HistoryPage<T> Page, TTotal Total) Page<T, TTotal>(
        HistoryFilterVm? filter,
        Func<HistoryCriteria, (HistoryPage<T> Page, TTotal Total)> read,
        Func<DateOnly?>? latest = null)
    {
        if (filter is null)
        {
            // With no filter the page reads everything and keeps no counts.
            return read(HistoryCriteria.All);
        }

        var (page, total) = read(filter.Query);
        // Unfiltered, the page's own count is already the whole; otherwise a second read with Take
        // of zero counts every record.
        var inBooks = filter.IsUnfiltered
            ? page.Total
            : read(HistoryCriteria.All with { Take = 0 }).Page.Total;

        // Fallback needs an empty opening window while the books hold records, and reads again
        // only when FallBack reports a move.
        if (page.Total == 0 && inBooks > 0 && filter.IsOpeningWindow
            && latest?.Invoke() is { } day && filter.FallBack(day))
        {
            (page, total) = read(filter.Query);
        }

        // A page past the last one steps back onto the last page and is
        // read once more.
        if (!filter.Settle(page.Total, inBooks, page.Rows.Count))
        {
            (page, total) = read(filter.Query);
            // The second Settle's result is not used, so the reading happens at most once more.
            filter.Settle(page.Total, inBooks, page.Rows.Count);
        }

        return (page, total);
    }
}
