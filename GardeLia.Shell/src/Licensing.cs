/*
 * Declares the licensing contracts the shell works against. A store licence reads granted names
 * and can buy, restore or show a price. A key door unlocks with a typed key. Enums name the
 * outcomes and standings these report.
 */
namespace GardeLia.Shell;

public interface IStoreLicence
{
    string StoreName { get; }
    Task<IReadOnlySet<string>> ReadGrantsAsync();
    Task<(StoreOutcome Outcome, string? Message)> PurchaseAsync();
    Task<(StoreOutcome Outcome, string? Message)> RestoreAsync();
    Task<string?> DisplayPriceAsync();
}

public enum StoreOutcome { Owned, NotOwned, Cancelled, Pending, Unavailable, Failed }

public enum DirectStanding { Licensed, FreeTier, NoDoor }

public enum EntitlementSource { NeverKnown, Live, LastKnownGood }

public static class GrantNames
{
    public const string CapRemoval = "caps.remove";
    public const string RealEstateModule = "module.realestate";
}

public interface IKeyDoor
{
    bool IsUnlocked();
    KeyDoorAnswer Unlock(string key);
}

public enum KeyDoorAnswer { Unlocked, BadKey, Storage }
