namespace GardeLia.Shell;

/// <summary>
/// What the shell shows for licence state. Kept pure so the exact wording
/// is unit-testable without the UI, and so the status line and the settings
/// page can never disagree.
/// </summary>
public sealed record EntitlementView(IReadOnlySet<string> Grants, EntitlementSource Source)
{
    /// The free tier: one entity, five active leases.
    public static readonly EntitlementView FreeTier = new(new HashSet<string>(), EntitlementSource.NeverKnown);

    /// <summary>
    /// Tier depends only on this grant; no other grant changes the status text.
    /// </summary>
    public bool CapsRemoved => Grants.Contains("caps.remove");

    /// Non-null exactly when the saved licence is being used, so the
    /// landlord always knows why a tier is showing.
    public string? Notice => Source == EntitlementSource.LastKnownGood
        ? "Using your saved licence. We will re-check with the Store next time you are online."
        : null;

    /// One line for the status bar and the settings page.
    public string StatusText => Source switch
    {
        EntitlementSource.NeverKnown => "Free tier (1 entity, 5 active leases)",
        EntitlementSource.Live when CapsRemoved =>
            "GardeLia Real Estate (active)",
        EntitlementSource.Live => "Free tier (1 entity, 5 active leases)",
        _ when CapsRemoved => "GardeLia Real Estate (active, saved licence)",
        _ => "Free tier (saved licence)",
    };
}
