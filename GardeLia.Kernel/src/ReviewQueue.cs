namespace GardeLia.Kernel;

/// <summary>
/// The operator's authority over autonomous postings. The autonomy contract: by default the engine
/// PROPOSES, so an autonomous act lands here as a <c>pending</c> review item, and a journal does not
/// exist until someone accepts it. Accepting runs <see cref="PostingEngine.Post"/>; rejecting closes
/// the item and, where the draft carries a register provenance row, strikes that row so the source
/// does not re-surface as an unpaid bill.
/// <para>
/// Acceptance respects the whole posting contract. An item whose draft no longer passes the posting
/// checks is marked <c>failed</c> with the reason, never posted quietly.
/// </para>
/// </summary>
public sealed class ReviewQueue
{
    BooksFile book;
    readonly Func<DateTime> _now;
    readonly PostingEngine _engine;

    /// <param name="books">The book whose review queue to act on.</param>
    /// <param name="clock">Injectable clock, so tests are deterministic.</param>
    public ReviewQueue(BooksFile books, Func<DateTime>? clock = null)
    {
        book = books;
        _now = clock ?? (() => DateTime.UtcNow);
        // The engine gets the same clock argument, so journals and review timestamps read one time
        // source in tests.
        _engine = new PostingEngine(book, clock, null);
    }

    /// <summary>The book this queue acts on.</summary>
    public BooksFile Books => book;

    /// <summary>
    /// Queues a draft for human decision instead of posting it. Autonomous workers call this rather
    /// than <see cref="PostingEngine.Post"/>. The draft is preserved whole; nothing is yet a journal.
    /// </summary>
    public long Enqueue(JournalDraft draft)
    {
        // The first line's entity scopes the item, so a draft with no lines has no entity to be
        // queued under.
        if (draft.Lines.Count == 0)
        {
            throw new PostingException("cannot enqueue a draft with no lines");
        }
        return book.InsertReviewItem(draft, draft.Lines[0].EntityId, _now());
    }

    /// <summary>Pending decisions; optionally scoped to one entity.</summary>
    public IReadOnlyList<ReviewItem> Pending(string? entityId = null) =>
        book.GetReviewItems(ReviewState.Pending, entityId);

    public int PendingCount(string? entityId = null) => Pending(entityId).Count;

    /// <summary>
    /// Accepts a pending item: posts its draft as a journal, then marks the item accepted and links
    /// the journal. A draft that fails a posting check becomes a failed item with the reason recorded
    /// instead; nothing posts half-done.
    /// </summary>
    public ReviewOutcome Accept(long reviewId)
    {
        ReviewItem item = book.GetReviewItem(reviewId)
            ?? throw new PostingException($"review item {reviewId} not found");
        // This early check only gives a clear message. The guard against two acceptors is the
        // ResolveReview result below, because another caller can decide the item between this read
        // and the post.
        if (item.State != ReviewState.Pending)
        {
            throw new PostingException($"review item {reviewId} is already {item.State.ToString().ToLowerInvariant()}");
        }

        long journalId;
        try
        {
            // Only PostingException becomes a failed outcome. Any other exception escapes, and the
            // item stays pending with nothing recorded.
            journalId = _engine.Post(item.Draft);
        }
        catch (PostingException ex)
        {
            // The failure reason is stored on the item and also returned, so a bulk caller can
            // report it without a second read.
            book.RecordReviewFailure(reviewId, ex.Message, _now());
            return new ReviewOutcome(reviewId, false, null, ex.Message);
        }

        // A false result means the item was no longer pending when the update ran. The journal is
        // already posted by then, so the guard has to come after the post.
        if (!book.ResolveReview(reviewId, ReviewState.Accepted, journalId, null, _now()))
        {
            // Lost the race to a concurrent acceptor: the journal just posted is a second, unwanted
            // copy and must not survive. Reverse it rather than leaving a duplicate behind.
            _engine.Reverse(journalId, item.Draft.PostingDate,
                $"duplicate accept of review item {reviewId}");
            throw new PostingException($"review item {reviewId} was resolved concurrently; the duplicate posting has been reversed");
        }
        return new ReviewOutcome(reviewId, true, journalId, null);
    }

    /// <summary>
    /// Rejects a pending item with a reason, and strikes the register row that sourced it so the bill
    /// does not resurface. Rejection posts nothing.
    /// </summary>
    /// <returns>The struck row's id, or null if the item was resolved concurrently or no row was struck.</returns>
    public string? Reject(long reviewId, string reason)
    {
        // The reason is checked before the lookup, so an empty reason fails even for an unknown
        // id.
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new PostingException("a rejection must carry a reason");
        }

        ReviewItem item = book.GetReviewItem(reviewId)
            ?? throw new PostingException($"review item {reviewId} not found");
        if (item.State != ReviewState.Pending)
        {
            throw new PostingException($"review item {reviewId} is already {item.State.ToString().ToLowerInvariant()}");
        }

        // The item is resolved before the row is struck, so a caller that loses the race never
        // withdraws the source record.
        if (!book.ResolveReview(reviewId, ReviewState.Rejected, null, reason, _now()))
        {
            // A concurrent decision won: strike nothing.
            return null;
        }
        // The strike is scoped by the item's stored entity, which comes from the draft's first
        // line.
        return book.StrikeRegisterRowOf(item.Draft, item.EntityId);
    }

    /// <summary>Accepts every pending item in scope. Failures are reported per item, not aborted.</summary>
    public IReadOnlyList<ReviewOutcome> AcceptAll(string? entityId = null)
    {
        var outcomes = new List<ReviewOutcome>();
        // The pending list is read once up front. Accept still throws for an item that another
        // caller has already decided, and that exception ends the loop and discards the outcomes
        // gathered so far.
        foreach (ReviewItem item in Pending(entityId))
        {
            outcomes.Add(Accept(item.Id));
        }
        return outcomes;
    }
}

/// <summary>
/// What happened to one accepted item. A failure is an outcome, not an exception, because acceptance
/// proceeds item by item and one failed draft must not strand the rest.
/// </summary>
/// <param name="ReviewId">The review item.</param>
/// <param name="Posted">True when the item was accepted and its journal posted.</param>
/// <param name="JournalId">The posted journal, or null when the item failed.</param>
/// <param name="Message">Why it failed, or null on success.</param>
public sealed record ReviewOutcome(long ReviewId, bool Posted, long? JournalId, string? Message);
