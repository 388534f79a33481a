using GardeLia.ContractScan;

namespace GardeLia.ContractScan;

/// <summary>Either a proposal or a list of refusals.</summary>
public sealed record MappingResult(ContractProposal? Proposal, IReadOnlyList<string> Refusals)
{
    /// <summary>
    /// True exactly when a proposal exists; Refusals alone doesn't decide this.
    /// </summary>
    public bool Mapped => Proposal is not null;
}
