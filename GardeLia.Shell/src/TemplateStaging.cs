using GardeLia.Banking;
using GardeLia.Kernel;

namespace GardeLia.Shell;

/// <summary>One line read from a staging file, with the row it came from.</summary>
public sealed record TemplateLine(
    int Row, string AccountCode, string PropertyId, string Description, Fils Debit, Fils Credit);

/// <summary>The lines read from a staging file in order, and what was refused.</summary>
public sealed record TemplateRead(IReadOnlyList<TemplateLine> Lines, IReadOnlyList<string> Refusals);
