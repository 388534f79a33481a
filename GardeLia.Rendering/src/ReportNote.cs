namespace GardeLia.Rendering;

// One titled note rendered under the table on Report-format exports.
public sealed record ReportNote(string Title, string Detail);
