namespace GardeLia.Kernel;

/// <summary>
/// A bank account within an entity's chart of accounts, mapped to a GL account,
/// classified by archetype and locked to a single property.
/// </summary>
public sealed record BankAccount(
    string Id,
    string EntityId,
    string GlAccountCode,
    BankArchetype Archetype,
    string LockedPropertyId,
    string? BankName = null,
    string? Iban = null);
