using System.Text.Json;
using System.Text.Json.Serialization;

namespace GardeLia.Kernel;

/// An entity: legal owner of its properties and accounts.
public sealed record Entity(string Id, string NameEn, string NameAr,
    string BaseCurrency, string? Trn);

/// A property of an entity, with its emirate and declared use class.
public sealed record Property(string Id, string EntityId, string Name,
    string Emirate, char UseClass);

/// An account in the entity's own tree. IsClearing marks a clearing
/// account; IsBank marks a bank account.
public sealed record Account(string EntityId, string Code, string NameEn,
    string NameAr, AccountType Type, bool IsClearing, bool IsBank = false);
