using System.Collections.Generic;

namespace GardeLia.Shell;

/// A single field of a departmental register.
/// Required marks a field that must be filled; a false value is an optional
/// hint-only field the consumer may leave empty.
///
/// For lookup-shaped fields the value comes from a read-only lookup
/// (Choices) rather than typed free text.
public sealed record RegisterField(
    string Label,
    string Note,
    RegisterFieldShape Shape,
    bool Required = true,
    IReadOnlyList<LookupItem>? Choices = null);
