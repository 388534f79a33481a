using System.IO;
using System.Linq;
using System.Text.Json;

namespace GardeLia.Shell;

/// <summary>A store that is not there: it holds no grants, and buying or restoring is not possible here.</summary>
public sealed class NoStore : IStoreLicence
{
    public NoStore(string storeName, string why) {
        StoreName = storeName;
        Why = why;
    }

    public string StoreName { get; }
    public string Why { get; }

    public Task<IReadOnlySet<string>?> ReadGrantsAsync()
        => Task.FromResult<IReadOnlySet<string>?>(null);

    public Task<(StoreOutcome Outcome, string? Message)> PurchaseAsync()
        => Task.FromResult<(StoreOutcome, string?)>((StoreOutcome.Unavailable, Why));

    public Task<(StoreOutcome Outcome, string? Message)> RestoreAsync()
        => Task.FromResult<(StoreOutcome, string?)>((StoreOutcome.Unavailable, Why));

    public Task<string?> DisplayPriceAsync() => Task.FromResult<string?>(null);
}

/// <summary>The last known-good answer, saved as this small unsigned stamp.</summary>
public sealed class SavedLicence
{
    public DateTime VerifiedUtc { get; set; }
    public List<string> Grants { get; set; } = [];
}

/// <summary>
/// What the account bought, held in one place: remember it, check with the store now, buy,
/// restore. The store decides and speaks in one voice; a store that cannot be reached leaves
/// the saved answer in effect.
/// </summary>
public sealed class LicenceService
{
    public const string SavedFileName = "entitlement.lkg.json";

    public LicenceService(IStoreLicence store, string? savedPath = null) {
        Store = store;
        SavedPath = savedPath ?? Path.Combine(AppSettings.AppPrivateDirectory, SavedFileName);
    }

    public IStoreLicence Store { get; }
    public string SavedPath { get; }

    /// <summary>The answer on record: the saved grants, or the free tier when none are kept.</summary>
    public EntitlementView Saved() {
        try {
            if (!File.Exists(SavedPath)) {
                return EntitlementView.FreeTier;
            }

            var s = JsonSerializer.Deserialize<SavedLicence>(File.ReadAllText(SavedPath));
            return s is null ? EntitlementView.FreeTier
                : new EntitlementView(s.Grants.ToHashSet(StringComparer.Ordinal), EntitlementSource.LastKnownGood);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) {
            return EntitlementView.FreeTier;
        }
    }

    /// <summary>Ask the store what was bought; when it cannot be reached, the saved answer stays in effect.</summary>
    public async Task<EntitlementView> RefreshAsync() {
        IReadOnlySet<string>? fresh;
        try { fresh = await Store.ReadGrantsAsync().ConfigureAwait(false); }
        catch { fresh = null; }

        return fresh is null ? Saved() : Save(fresh);
    }

    /// <summary>Buy GardeLia Real Estate, then show what the store now says.</summary>
    public async Task<(EntitlementView View, string Message)> BuyAsync() {
        var (outcome, detail) = await Safe(Store.PurchaseAsync).ConfigureAwait(false);
        return await Settle(outcome, detail, bought: true).ConfigureAwait(false);
    }

    public async Task<(EntitlementView View, string Message)> RestoreAsync() {
        var (outcome, detail) = await Safe(Store.RestoreAsync).ConfigureAwait(false);
        return await Settle(outcome, detail, bought: false).ConfigureAwait(false);
    }

    private async Task<(EntitlementView View, string Message)> Settle(
        StoreOutcome outcome, string? detail, bool bought)
    {
        var view = await RefreshAsync().ConfigureAwait(false);
        if (outcome == StoreOutcome.Owned && !view.CapsRemoved) {
            // The store reported it owned but its grants did not say so: record the grant.
            view = Save(view.Grants.Append("caps.remove").ToHashSet(StringComparer.Ordinal));
        }

        return (view, Message(outcome, detail, bought, view));
    }

    /// <summary>One sentence per answer, worded for a person: what happened, and what it means.</summary>
    public string Message(StoreOutcome outcome, string? detail, bool bought, EntitlementView view)
        => outcome switch {
            StoreOutcome.Owned => bought
                ? "Thank you. GardeLia Real Estate is active: the lease limit is gone."
                : "Restored. GardeLia Real Estate is active on this account.",
            StoreOutcome.NotOwned =>
                "The " + Store.StoreName + " says this account has not bought GardeLia Real Estate.",
            StoreOutcome.Cancelled =>
                "Nothing was bought.",
            StoreOutcome.Pending =>
                "The purchase is waiting for approval. It applies by itself once approved.",
            StoreOutcome.Unavailable =>
                "The " + Store.StoreName + " cannot be reached from this copy of GardeLia" + (detail is null ? "." : " (" + detail + ")."),
            _ => "The " + Store.StoreName + " did not complete the request" + (detail is null ? "." : ": " + detail + ".")
                 + (view.CapsRemoved ? " Your licence is unchanged." : ""),
        };

    private EntitlementView Save(IReadOnlySet<string> grants) {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(SavedPath)!);
            File.WriteAllText(SavedPath, JsonSerializer.Serialize(
                new SavedLicence {
                    Grants = grants.OrderBy(g => g, StringComparer.Ordinal).ToList(),
                    VerifiedUtc = DateTime.UtcNow,
                }));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // An unsaved stamp costs only a question next time; no data lives here.
        }

        return new EntitlementView(grants, EntitlementSource.Live);
    }

    private static async Task<(StoreOutcome, string?)> Safe(Func<Task<(StoreOutcome, string?)>> call) {
        try { return await call().ConfigureAwait(false); }
        catch (Exception ex) { return (StoreOutcome.Failed, ex.Message); }
    }
}
