/*
 * Declares immutable records for a lease's dated charge lines and for amendment data holding prior
 * segments.
 */
namespace GardeLia.Kernel;

public sealed record LeaseChargeLineMaster(
	string LeaseId,
	int Seq,
	string ChargeCode,
	Fils Amount,
	DateOnly FromDate,
	DateOnly ToDate);

public sealed record LeaseAmendmentMaster(int FromIndex, IReadOnlyList<LeaseSegment> PriorSegments);
