using System.Threading.Tasks;
using System.Windows.Interop;
using Windows.ApplicationModel;
using Windows.Services.Store;
using WinRT.Interop;

namespace GardeLia.Shell;

/// <summary>
/// The Microsoft Store's answer for the one add-on the shell sells: WinRT's StoreContext for the
/// packaged edition, initialised with the shell's window.
/// </summary>
internal sealed class MsStoreLicence : IStoreLicence
{
    // The Partner Center store id of the add-on - StoreProduct's Id.
    internal const string AddOnStoreId = "STORE_ADDON_ID";
    /// <summary>
    /// Owns accepts either this token or a SKU id that begins with AddOnStoreId, so a licence
    /// counts if it matches either one.
    /// </summary>
    internal const string AddOnProductId = "GardeLia_Real_Estate";   // the add-on's in-app offer token

    private readonly StoreContext _context;
    private MsStoreLicence(StoreContext context) => _context = context;

    public string StoreName => "Microsoft Store";

    /// <summary>
    /// The Store licence the shell's window asks: NoStore when this copy was not installed by the
    /// Store or no Store context can be made for the window.
    /// </summary>
    internal static IStoreLicence For(System.Windows.Window owner)
    {
        // The signature is checked first, so a copy that was sideloaded never asks the Store about
        // a licence.
        if (!StoreInstalled(out var why)) return new NoStore("Microsoft Store", why);
        try
        {
            var context = StoreContext.GetDefault();
            // In a desktop app, StoreContext needs an owner window before its dialogs can show.
            // EnsureHandle makes the HWND even if the window has not been shown yet.
            InitializeWithWindow.Initialize(context, new WindowInteropHelper(owner).EnsureHandle());
            return new MsStoreLicence(context);
        }
        catch (Exception ex)
        {
            return new NoStore("Microsoft Store", ex.Message);   // not running as a packaged app - the source run
        }
    }

    /// <summary>
    /// True when the package carries the Store's signature; any other signature, or no package
    /// at all, reads as no Store, with the reason in <paramref name="why"/>.
    /// </summary>
    private static bool StoreInstalled(out string why)
    {
        try
        {
            // Package.Current throws when there is no package identity, and the catch below turns
            // that into a reason.
            if (Package.Current.SignatureKind == PackageSignatureKind.Store) { why = ""; return true; }
            why = "this copy was not installed by the Microsoft Store";
        }
        catch { why = "this copy is not a packaged app"; }     // the source run: no package identity
        return false;
    }

    /// <summary>The grants an active licence on the app's add-on gives; null when the Store is no answer.</summary>
    public async Task<IReadOnlySet<string>?> ReadGrantsAsync()
    {
        try
        {
            var license = await _context.GetAppLicenseAsync();
            if (license == null) return null;
            var paid = new HashSet<string>(StringComparer.Ordinal);
            // Any add-on licence that passes Owns gives the one grant "caps.remove". With none,
            // the set is empty, which is not the same as null.
            if (license.AddOnLicenses.Values.Any(Owns)) paid.Add("caps.remove");
            return paid;
        }
        catch { return null; }   // the Store is no answer
    }

    public async Task<(StoreOutcome Outcome, string? Message)> PurchaseAsync()
    {
        try
        {
            // Purchase uses the store id, but the licence check also takes the offer token.
            var result = await _context.RequestPurchaseAsync(AddOnStoreId);
            // AlreadyPurchased is a successful finding
            var detail = result.ExtendedError == null ? null : $"0x{result.ExtendedError.HResult:X8}";
            // ExtendedError is only reported as a reason for the statuses not listed here.
            return result.Status switch
            {
                StorePurchaseStatus.Succeeded or StorePurchaseStatus.AlreadyPurchased => (StoreOutcome.Owned, null),
                StorePurchaseStatus.NotPurchased => (StoreOutcome.Cancelled, null),
                StorePurchaseStatus.NetworkError => (StoreOutcome.Unavailable, "no connection to the Store"),
                _ => (StoreOutcome.Failed, detail),
            };
        }
        catch (Exception ex) { return (StoreOutcome.Failed, ex.Message); }
    }

    /// <summary>Restore: the grants read afresh from the Store.</summary>
    public async Task<(StoreOutcome Outcome, string? Message)> RestoreAsync()
    {
        // A restore is just a fresh read of the licence, so it has the same null rule as
        // ReadGrantsAsync.
        var grants = await ReadGrantsAsync();
        return grants == null
            ? (StoreOutcome.Unavailable, "the Store did not answer")
            : (grants.Contains("caps.remove") ? StoreOutcome.Owned : StoreOutcome.NotOwned, null);
    }

    /// <summary>The add-on's localised price straight from the Store, null when the Store is no answer.</summary>
    public async Task<string?> DisplayPriceAsync()
    {
        try
        {
            // "Durable" limits the query to durable add-ons. An add-on of another kind would give
            // null here.
            var result = await _context.GetStoreProductsAsync(["Durable"], [AddOnStoreId]);
            return result.Products.TryGetValue(AddOnStoreId, out var p) ? p.Price.FormattedPrice : null;
        }
        catch { return null; }
    }

    /// <summary>An active licence on the Real Estate add-on of this package.</summary>
    private static bool Owns(StoreLicense l) =>
        l.IsActive && (string.Equals(l.InAppOfferToken, AddOnProductId, StringComparison.Ordinal)
                       || l.SkuStoreId.StartsWith(AddOnStoreId, StringComparison.OrdinalIgnoreCase));
}
