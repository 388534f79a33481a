/*
 * Immutable record for one column: header, note, required flag, example and MasterFieldRule.
 */
namespace GardeLia.Kernel;

public sealed record MasterColumn(
    string Header, string Note, bool Required, string Example, MasterFieldRule Rule);
