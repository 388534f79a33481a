using GardeLia.Kernel;
using GardeLia.RealEstate;

namespace GardeLia.Shell;

/// <summary>
/// Run lease accounting, as Home, Monthly runs and Leases use it: how much has fallen due and is
/// not yet proposed, what a run up to a typed date will do, and the run itself. The deriving is
/// RealEstate's <see cref="LeaseCatchUp"/>; this reads the date as the user writes it and says
/// the outcome.
/// </summary>
public static class LeaseCatchUpVm
{
    /// <summary>Why a month's recognition carries the date it does.</summary>
    private const string RecognitionDating =
        "Each month's rent recognition is dated the 1st of the month it covers, and is proposed once that month has ended.";

    /// <summary>
    /// The postings fallen due by <paramref name="asOf"/> that are neither in the books nor waiting
    /// in the review queue: what a run on the books' date would propose.
    /// </summary>
    public static int Behind(BooksFile books, string entityId, DateOnly asOf) =>
        LeaseCatchUp.Plan(books, entityId, asOf, asOf).Proposed.Count;

    /// <summary>Home's line for the postings fallen due, and where to run them.</summary>
    public static string BehindLine(int behind) =>
        $"{Words.Count(behind, "posting")} {(behind == 1 ? "has" : "have")} fallen due and {(behind == 1 ? "is" : "are")} "
        + "not yet in the review queue: open Monthly runs and choose Run lease accounting";

    /// <summary>Monthly runs' line for the postings waiting to be proposed.</summary>
    public static string DueLine(int behind) =>
        behind == 0
            ? "Nothing has fallen due that is not already in the books or the review queue."
            : $"{Words.Count(behind, "posting")} {(behind == 1 ? "has" : "have")} fallen due and {(behind == 1 ? "waits" : "wait")} to be proposed.";

    /// <summary>
    /// What a run up to the date typed will do, said before the click. A date that does not read
    /// only asks for one here; the run is what refuses it, so the refusal is said once.
    /// </summary>
    public static string Describe(BooksFile books, string entityId, string text, string format, DateOnly asOf) =>
        DateInput.ParseDate(text, format, asOf) is { } upTo
            ? LeaseCatchUp.WhatItDoes(upTo, asOf, LeaseCatchUp.LastRun(books, entityId)) + " " + RecognitionDating
            : $"Type the date to run lease accounting up to, as {format.ToLowerInvariant()}.";

    /// <summary>
    /// Files everything fallen due up to the date typed for review, and says what went. False, with
    /// the refusal, when the date does not read; nothing is filed then.
    /// </summary>
    public static (bool OK, string Message) Run(BooksFile books, ReviewQueue queue, string entityId,
        string text, string format, DateOnly asOf)
    {
        if (DateInput.ParseDate(text, format, asOf) is not { } upTo)
            return (false, $"\"{text.Trim()}\" is not a date. Write it as {format.ToLowerInvariant()}.");
        return (true, LeaseCatchUp.Run(books, queue, entityId, upTo, asOf).Message);
    }

    /// <summary>Whether a run's outcome filed postings, so the way to the review queue is offered.</summary>
    public static bool WentToQueue(string? message) =>
        message is not null && message.Contains(" went to the review queue", StringComparison.Ordinal);
}
