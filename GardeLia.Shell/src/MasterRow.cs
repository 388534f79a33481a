using GardeLia.Kernel;

namespace GardeLia.Shell;

/// <summary>A row in a master register, ready to draw: what to show in the first column, the rest on the right,
/// and whether the register may delete it or only block it.</summary>
public sealed record MasterRow(string Key, string Name, string Detail, DateTime? Blocked, int Uses, bool Protected)
{
    /// <summary>
    /// Text set at creation, as the tax-rate rows do, takes the place of the active or blocked
    /// wording.
    /// </summary>
    public string Status => StatusText ?? (Blocked is null ? "Active" : $"Blocked {Blocked:yyyy-MM-dd}");
    public string? StatusText { get; init; }

    /// <summary>Says why the delete control is greyed out, or is null when deleting is allowed.</summary>
    public string? WhyNotDeletable => Protected ? "This ships with the product and the posting rules address it by code."
        : Uses <= 0 ? null : $"{Uses} entr{(Uses == 1 ? "y" : "ies")} refer to it. Block it instead.";

    /// <summary>
    /// Protection is checked before use counts, so a protected row can never be deleted however few
    /// entries refer to it.
    /// </summary>
    public bool MayDelete => WhyNotDeletable is null;

    /// <summary>True where the product protects the record but a block is still allowed.</summary>
    public bool BlockableWhenProtected { get; init; }

    /// <summary>
    /// A row that is not protected may always be blocked; a protected one only when the flag says
    /// so.
    /// </summary>
    public bool MayBlock => !Protected || BlockableWhenProtected;
}
