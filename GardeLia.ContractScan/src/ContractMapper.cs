using System.Globalization;
using GardeLia.Kernel;
using GardeLia.RealEstate;

namespace GardeLia.ContractScan;

/// <summary>
/// Turns a scanned lease contract into domain records for a <see cref="Lease"/>: its charge
/// lines and its dated post-dated cheques. Pure, no database.
///
/// Where the contract does not carry a value the engines need, it says so rather than
/// filling it in.
///
/// Lease charge lines:
///   Every non-rent scanned item is a charge. Mapping a charge to a charge code is never
///   guessed: an unmapped charge is left off the lease and is named in a warning.
///   <see cref="ScanChargeMapping"/> refuses the categories it will not place and says why.
/// </summary>
public static partial class ContractMapper
{
    /// <summary>The tolerance when reconciling printed figures: one major unit.</summary>
    private static readonly Fils ReconcileTolerance = Fils.FromMajor(1m);

    /// <summary>
    /// Maps a scanned contract onto a lease for <paramref name="ctx"/>: the lease, its rent cheques and its
    /// charge lines, or every reason it cannot at once. Nothing the contract does not carry is filled in.
    /// </summary>
    public static MappingResult Map(ScannedContract doc, MappingContext ctx)
    {
        var refusals = new List<string>();
        var warnings = new List<string>();
        var rates = ctx.Rates ?? ScanRates.Uae;

        // Each blank field a posting depends on is refused with its own reason.
        foreach (var field in ContractFields.PostingCritical.Where(f => doc.Value(f) == null))
        {
            refusals.Add(BlankFieldRefusal(doc, field));
        }

        DateOnly? ReadDate(string field)
        {
            var text = doc.Value(field);
            var date = text == null ? null : ParseDate(text.Trim());
            if (text != null && date == null)
            {
                refusals.Add($"{field} reads '{text}', which is not a date in the form yyyy-MM-dd");
            }
            return date;
        }
        var start = ReadDate(ContractFields.StartDate);
        var end = ReadDate(ContractFields.EndDate);

        var annualText = doc.Value(ContractFields.AnnualRent);
        var annual = ParseMoney(annualText);
        if (annualText != null && annual == null)
        {
            refusals.Add($"annual_rent reads '{annualText}', which is not an amount");
        }

        var currency = doc.Value(ContractFields.Currency)?.Trim();
        if (currency != null && !string.Equals(currency, ctx.BaseCurrency, StringComparison.OrdinalIgnoreCase))
        {
            refusals.Add($"the contract is in {currency} and the books of {ctx.EntityId} are kept in {ctx.BaseCurrency}, "
                       + "so its amounts cannot be entered as they are");
        }

        // The lease type is read off the property usage, else the property type, the same as LeaseTypeField.
        var typeText = doc.Value(ContractFields.PropertyUsage) ?? doc.Value(ContractFields.PropertyType);
        var type = MapLeaseType(typeText);
        if (type == null)
        {
            refusals.Add(typeText == null
                ? "property_usage and property_type are both absent from the document, so the lease type is not known"
                : $"the property is '{typeText.Trim()}', which is not one lease type this build maps; picking one would be a guess");
        }

        var (months, stubDays) = start is { } s && end is { } e ? LeaseTerm.Split(s, e) : (0, 0);
        if (start != null && end != null && months == 0)
        {
            refusals.Add($"the lease runs {start:yyyy-MM-dd} to {end:yyyy-MM-dd}, which is not a term of at least one whole month");
        }

        // A row per payment. A rent row that cannot be read is refused, because the rent cheques must
        // cover the term; any other such row is left off the lease and named.
        var rentRows = new List<Row>();
        var otherRows = new List<Row>();
        foreach (var p in doc.Payments.OrderBy(p => p.Sequence))
        {
            var due = ParseDate(p.DueDate);
            var row = due == null ? null : new Row(p, ParseMoney(p.Amount), ParseMoney(p.VatAmount), ParseMoney(p.TotalAmount),
                due.Value, p.CoveredFrom == null ? null : ParseDate(p.CoveredFrom), p.CoveredTo == null ? null : ParseDate(p.CoveredTo));
            if (row == null || (row.Net == null && row.Total == null))
            {
                var unread = $"payment {p.Sequence} ({p.ChargeType}) could not be read: it is due '{p.DueDate}' for '{p.Amount}'";
                if (ScanChargeTypes.IsRent(p.ChargeType))
                {
                    refusals.Add(unread);
                }
                else
                {
                    warnings.Add(unread + ". It is not on the lease; enter it separately if it belongs there");
                }
                continue;
            }
            (ScanChargeTypes.IsRent(p.ChargeType) ? rentRows : otherRows).Add(row);
        }

        // Rent rows are netted at the rent rate in force when the lease starts, unless they print their VAT.
        var vatIsPrinted = rentRows.Count > 0 && rentRows.All(r => r.SeparatesVat);
        var rentBp = type is { } t && start is { } on ? rates.Rent(t, on) : 0;
        if (rentBp == null && rentRows.Count > 0 && !vatIsPrinted)
        {
            refusals.Add($"no VAT rate is in force on {start:yyyy-MM-dd} for this lease's rent and the cheques do not print "
                       + "their VAT, so their net cannot be read");
        }
        if (refusals.Count > 0)
        {
            return new MappingResult(null, refusals);
        }

        // The term is known from here on; the rent steps are filled in below.
        var lease = new Lease(ctx.LeaseId, ctx.EntityId, ctx.PropertyId, doc.Value(ContractFields.TenantNameEn)!.Trim(), type!.Value,
            start!.Value, [new RentSegment(months, Fils.Zero)], Stub: stubDays > 0 ? new LeaseStub(stubDays, Fils.Zero) : null);
        var pdcs = BuildPdcs(rentRows, lease, rentBp ?? 0, vatIsPrinted, months, ctx, warnings, out var refusal);
        if (refusal != null)
        {
            return new MappingResult(null, [refusal]);
        }

        // The rent steps are the cheques' own where they run month by month from the start; otherwise
        // the printed annual rent is spread over the term, which cannot say how a part month is paid.
        if ((pdcs.Count > 0 ? ChequeSteps(pdcs, lease.StartDate, months, stubDays) : null) is { } steps)
        {
            lease = lease with { Segments = steps.Steps, Stub = stubDays > 0 ? new LeaseStub(stubDays, steps.Stub) : null };
        }
        else if (stubDays == 0)
        {
            warnings.Add((pdcs.Count == 0 ? "the schedule lists no rent cheque" : "the rent cheques do not each cover whole months")
                       + ", so the rent steps were spread evenly from the printed annual rent");
            lease = lease with { Segments = BuildSegments(new Fils(annual!.Value.Value * months / 12), months) };
        }
        else
        {
            return new MappingResult(null, [$"the term runs {months} months and {stubDays} days, and no rent cheque "
                + "covering whole months says how the part month is paid. Enter the lease by hand"]);
        }

        // The steps' rent over a year of whole months is checked against the printed annual rent.
        var annualised = new Fils(lease.Segments.Sum(x => x.MonthlyCashRent.Value * x.Months) * 12 / months);
        if (Abs(annualised - annual!.Value).Value > ReconcileTolerance.Value)
        {
            warnings.Add($"the rent cheques come to {Major(annualised)} a year net of VAT and the contract prints an annual rent of "
                       + $"{Major(annual.Value)}. The lease follows the cheques; check them against the contract");
        }

        var chargeLines = BuildChargeLines(otherRows, lease, ctx, rates, warnings);
        return new MappingResult(new ContractProposal(lease, pdcs, warnings, doc, chargeLines), []);
    }

    /// <summary>A reason an amount is needed, naming the flag that withheld it when that is why.</summary>
    /// <remarks>
    /// RF23 means the value was not withheld: it is in the file, in another document bound in.
    /// So the message must not tell the operator to rescan; it names where the value actually is.
    /// </remarks>
    private static string BlankFieldRefusal(ScannedContract doc, string field)
    {
        // RF23 is checked before the absent-field wording because its message points to where the
        // value is. A rescan would not help, so the generic "absent" reason must not be shown.
        var rf23 = Rf23Refused(doc, field);
        if (rf23 != null)
        {
            return field + " was REFUSED rather than absent, and it is one of the fields a posting depends on. The "
                 + "scan raised RF23: this FILE binds more than one document, and the value was read off pages OUTSIDE "
                 + "the record. IT IS IN THE FILE - it belongs to the other document bound in, most often a lease "
                 + "agreement behind its registration record. Open the file at the pages the scan names and enter it "
                 + "by hand (" + rf23 + ")";
        }
        return field + " is absent from the document, and it is one of the fields a posting depends on"
             + BlankFieldReason(doc, field);
    }

    /// <summary>
    /// Some of these documents print everything and still leave a field empty for a reason
    /// the document states somewhere - usually as a scan flag. Naming the reason is the whole
    /// point of the refusal: "absent" with no flag names a reading failure; "absent" beside a
    /// flag names a document that said so, which is a different thing to act on.
    /// </summary>
    private static string BlankFieldReason(ScannedContract doc, string field)
    {
        // Only annual_rent has flag-specific reasons. Every other field gets no suffix, and the
        // message ends at "depends on".
        if (field != "annual_rent")
        {
            return "";
        }
        if (doc.Flags.Any(f => f.Code == "RF18"))
        {
            return ". The scan raised RF18: the base rent schedule prints a DIFFERENT RENT PER LEASE YEAR, so no "
                 + "single annual figure exists to read. This is an escalating lease, which this build holds as "
                 + "rent steps; it cannot build those steps from a blank field, so enter the lease by hand with a "
                 + "step per year";
        }
        // RF18 is tested first. When both flags are raised, the message describes an escalating
        // lease rather than a reading gap.
        if (doc.Flags.Any(f => f.Code == "RF19"))
        {
            return ". The scan raised RF19: the base rent schedule was found but a lease year's figure could "
                 + "not be read, so whether the rent escalates is UNKNOWN. This is a gap in the reading, not a "
                 + "statement about the contract, and it is not the same as RF18";
        }
        return "";
    }

    /// <summary>
    /// The verbatim message of the RF23 flag that refused <paramref name="field"/>, or null
    /// when none did. The flag names the field itself, and its message carries the place the
    /// value is in the file, so what surfaces here is the scan's own words.
    /// </summary>
    private static string Rf23Refused(ScannedContract doc, string field)
    {
        foreach (var flag in doc.Flags.Where(f => f.Code == "RF23"))
        {
            // The first RF23 flag that names the field wins, whether it names it in FieldName or
            // in its message text. Later flags are not read.
            if (string.Equals(flag.FieldName, field, StringComparison.Ordinal))
            {
                return flag.Message;
            }
            // A flag may name the field in its message rather than in its FieldName.
            if (NamesField(flag.Message, field))
            {
                return flag.Message;
            }
        }
        return null;
    }

    /// <summary>Whether <paramref name="message"/> names <paramref name="field"/> as a whole word.</summary>
    private static bool NamesField(string message, string field)
    {
        bool IsToken(char c) => char.IsLetterOrDigit(c) || c == '_';

        var start = 0;
        int at;
        // The search resumes after each rejected hit, so a later whole-word occurrence is still
        // found. Because '_' counts as part of a word, "annual_rent" does not match inside
        // "annual_rent_total".
        while ((at = message.IndexOf(field, start, StringComparison.Ordinal)) >= 0)
        {
            var before = at == 0 || !IsToken(message[at - 1]);
            var following = at + field.Length;
            var after = following == message.Length || !IsToken(message[following]);
            if (before && after)
            {
                return true;
            }
            start = following;
        }
        return false;
    }

    /// <summary>The non-rent printed lines: each one's own VAT or exemption, kept.</summary>
    private static List<LeaseChargeLine> BuildChargeLines(List<Row> otherRows, Lease lease, MappingContext ctx, ScanRates rates, List<string> warnings)
    {
        string Named(Row f) =>
            $"payment {f.Src.Sequence} is {f.Src.ChargeType}{(f.Src.ChargeLabel == null ? "" : " ('" + f.Src.ChargeLabel + "')")}, {Major(f.Printed)} due {f.Due:yyyy-MM-dd}: ";

        string SplitTreatment(ChargeCode c) => c.Treatment switch
        {
            VatTreatment.Standard => "standard-rated",
            VatTreatment.ZeroRated => "zero-rated",
            VatTreatment.Exempt => "exempt",
            _ => "out of scope",
        };

        var lines = new List<LeaseChargeLine>();
        if (otherRows.Count == 0)
        {
            return lines;
        }
        // With no charge-code table, every non-rent row is reported and none is placed. The table
        // is never partly assumed.
        if (ctx.ChargeCodes == null)
        {
            foreach (var f in otherRows)
            {
                warnings.Add(Named(f) + "no charge codes were supplied to the mapper, so it could not be placed on the lease");
            }
            return lines;
        }

        foreach (var f in otherRows)
        {
            var code = ScanChargeMapping.CodeFor(f.Src.ChargeType, f.Vat);
            if (code == null)
            {
                warnings.Add(
                    Named(f) + ScanChargeMapping.WhyNotMapped(f.Src.ChargeType)
                    + ". It is not on the lease; enter it separately if it belongs there");
                continue;
            }
            if (!ctx.ChargeCodes.TryGetValue(code, out var charge))
            {
                warnings.Add(Named(f) + "it maps to charge code '" + code + "', which is not set up for " + ctx.EntityId
                           + ". Set the code up and scan again");
                continue;
            }

            // The rate is looked up on the row's own start date, or on the lease start when the
            // schedule gives none. The same date appears in the warning below.
            var effectiveFrom = rates.Charge(charge, f.CoveredFrom ?? lease.StartDate);
            if (effectiveFrom == null)
            {
                warnings.Add(Named(f) + $"charge code '{charge.Code}' has no VAT rate in force on "
                           + $"{f.CoveredFrom ?? lease.StartDate:yyyy-MM-dd}, so its net cannot be read. It is not on the lease");
                continue;
            }

            // A printed VAT amount on a code that is not standard-rated would be dropped on
            // posting, so such a row is refused rather than placed with a different total.
            if (f.Vat is { } printedVat && printedVat.Value > 0 && charge.Treatment != VatTreatment.Standard)
            {
                warnings.Add(Named(f) + $"the contract prints {Major(printedVat)} VAT on it, but charge code '{charge.Code}' "
                           + "is " + SplitTreatment(charge) + ", so its VAT would be lost. It is not on the lease; enter it separately");
                continue;
            }

            if (f.Src.ChargeType == "registration_fee" && charge.Treatment == VatTreatment.Standard)
            {
                warnings.Add(Named(f) + "the contract prints VAT on it, so it is booked as a taxed fee rather than as a government "
                           + "charge passed on at cost, and its VAT is kept");
            }

            var net = ScanChargeMapping.NetFor(charge, f.Net, f.Vat, f.Printed, effectiveFrom.Value);
            // This warning is raised after the net is computed, so it can quote the derived net
            // next to the printed gross.
            if (!f.SeparatesVat && charge.Treatment == VatTreatment.Standard)
            {
                warnings.Add(Named(f) + "the form printed one figure and did not separate VAT. '" + charge.Code
                           + "' is standard-rated, so " + Major(f.Printed) + " was read as the GROSS and the net is " + Major(net) + ". Check that against the document if the charge matters");
            }

            var from = f.CoveredFrom ?? lease.StartDate;
            var to = f.CoveredTo ?? lease.EndDate;
            // A missing end, or a missing start, makes the row fall back to the lease term. That
            // matters for deferring codes, because the term sets how many months the charge is
            // spread over.
            if (f.CoveredFrom == null || f.CoveredTo == null)
            {
                warnings.Add(Named(f) + "the schedule did not say what period it covers, so the whole lease term "
                           + $"({from:yyyy-MM-dd} to {to:yyyy-MM-dd}) was used" + (charge.Defers
                               ? ", and this charge DEFERS, so that assumption decides across how many months it is recognised"
                               : ""));
            }

            if (to < from)
            {
                warnings.Add(Named(f) + $"its period ends {to:yyyy-MM-dd}, before it starts {from:yyyy-MM-dd}; "
                           + "it was not placed on the lease");
                continue;
            }

            // The line index is the count of lines placed so far. Skipped rows therefore leave no
            // gaps in the numbering.
            lines.Add(new LeaseChargeLine(lease.Id, lines.Count, charge.Code, net, from, to));
            // Every placed charge is also reported, so the warnings list records each row's
            // outcome, not only its failures.
            warnings.Add(Named(f) + $"placed on the lease as charge code '{charge.Code}' ({charge.LabelEn}), " + SplitTreatment(charge)
                       + ", " + Major(net) + " net, covering " + $"{from:yyyy-MM-dd} to {to:yyyy-MM-dd}");
        }
        return lines;
    }

    /// <summary>
    /// Spreads an annual net across the term as whole-Fil monthly steps: the even number of
    /// months at the base amount, then one final step that carries what is left, so the
    /// annualised total recomposes the printed annual rent exactly. One segment when it
    /// divides evenly. The final step is never the smaller figure.
    /// </summary>
    public static IReadOnlyList<RentSegment> BuildSegments(Fils annualNet, int months)
    {
        var baseMonthly = annualNet.Value / months;
        var shortfall = annualNet.Value - baseMonthly * months;
        // A worked case: 1000 over 12 months gives a base of 83 and a shortfall of 4, so 11 months
        // at 83 and one at 87, and 11 × 83 + 87 = 1000. Integer division only ever truncates, so
        // the final step is the larger one. With one month the single step already carries the
        // whole amount.
        return shortfall == 0 || months == 1
            ? new[] { new RentSegment(months, new Fils(annualNet.Value / months + (months == 1 ? shortfall : 0))) }
            : new[] { new RentSegment(months - 1, new Fils(baseMonthly)), new RentSegment(1, new Fils(baseMonthly + shortfall)) };
    }

    /// <summary>
    /// Whether the cheques follow one another month by month from <paramref name="start"/>, and
    /// if so the monthly cash rent they make: each cheque's net split evenly across the whole
    /// months it covers, the last cheque split with a part month by its day count. Null when a
    /// cheque does not start where the one before it ended or does not end on a month boundary.
    /// </summary>
    private static (List<RentSegment> Steps, Fils Stub)? ChequeSteps(IReadOnlyList<Pdc> pdcs, DateOnly start, int months, int stubDays)
    {
        var monthly = new List<Fils>();
        var stub = Fils.Zero;
        var placed = 0;
        for (var i = 0; i < pdcs.Count; i++)
        {
            var pdc = pdcs[i];
            // Each cheque must start exactly where the months already placed end. Any gap or
            // overlap returns null rather than a partial schedule.
            if (pdc.CoveredFrom != start.AddMonths(placed))
            {
                return null;
            }
            // Only the last cheque may end off a month boundary. Its day count sets the part-month
            // remainder that comes back as the stub.
            if (i == pdcs.Count - 1)
            {
                var (parts, remainder) = PaymentSchedule.SplitWithPartMonth(pdc.NetAmount, months - placed,
                    pdc.CoveredTo.DayNumber - pdc.CoveredFrom.DayNumber + 1, stubDays);
                stub = remainder;
                monthly.AddRange(parts);
                break;
            }

            var covers = 0;
            // This searches for the n whole months whose last day is this cheque's CoveredTo. For
            // example, from 2024-01-15 with nothing placed yet, n = 3 matches a cheque ending
            // 2024-04-14. It never looks past the term's month count.
            for (var n = 1; placed + n <= months; n++)
            {
                if (start.AddMonths(placed + n).AddDays(-1) == pdc.CoveredTo)
                {
                    covers = n;
                    break;
                }
            }
            // If a non-final cheque ends mid-month, no even monthly split exists, so the whole
            // result is null.
            if (covers == 0)
            {
                return null;
            }
            monthly.AddRange(StraightLineEngine.EvenSplitFinalRemainder(pdc.NetAmount, covers));
            placed += covers;
        }
        return (PaymentSchedule.ToSegments(monthly), stub);
    }

    /// <summary>
    /// Builds the receivable cheques for the rent rows. Each cheque's covered period comes from
    /// the schedule, whose periods must follow one another and span the lease term; where the
    /// schedule gives none, the term is divided evenly between the cheques. When the cheques
    /// cannot be built, <paramref name="refusal"/> says why.
    /// </summary>
    private static List<Pdc> BuildPdcs(List<Row> rentRows, Lease lease, int rentBp, bool vatIsPrinted, int months,
        MappingContext ctx, List<string> warnings, out string refusal)
    {
        var haveRate = rentBp > 0;
        refusal = null;
        var pdcs = new List<Pdc>();
        if (rentRows.Count == 0)
        {
            return pdcs;
        }

        // The periods are the schedule's own only when every rent row states one.
        var hasPeriods = rentRows.All(r => r.CoveredFrom != null && r.CoveredTo != null);

        var termStart = lease.StartDate;
        var termEnd = lease.EndDate;
        var spans = new List<(DateOnly From, DateOnly To)>();

        if (hasPeriods)
        {
            foreach (var f in rentRows)
            {
                spans.Add((f.CoveredFrom!.Value, f.CoveredTo!.Value));
            }
            for (var i = 0; i < spans.Count; i++)
            {
                if (spans[i].To < spans[i].From)
                {
                    refusal = $"payment {rentRows[i].Src.Sequence} covers "
                            + $"{spans[i].From:yyyy-MM-dd} to {spans[i].To:yyyy-MM-dd}, which ends before it starts";
                    return pdcs;
                }
                // Consecutive periods must abut day to day: each one starts the day after the
                // previous one ends. Overlaps and gaps are both refused.
                if (i > 0 && spans[i].From != spans[i - 1].To.AddDays(1))
                {
                    refusal = "the covered periods on the schedule do not tile the term: payment "
                            + $"{rentRows[i].Src.Sequence} starts {spans[i].From:yyyy-MM-dd} and the one before it "
                            + $"ends {spans[i - 1].To:yyyy-MM-dd}";
                    return pdcs;
                }
            }
            // The joined periods must also start and end exactly on the lease term.
            if (spans[0].From != termStart || spans[^1].To != termEnd)
            {
                refusal = "the schedule's covered periods run " + $"{spans[0].From:yyyy-MM-dd} to {spans[^1].To:yyyy-MM-dd} "
                        + "and the lease runs " + $"{termStart:yyyy-MM-dd} to {termEnd:yyyy-MM-dd}";
                return pdcs;
            }
        }
        else
        {
            spans.AddRange(LeaseTerm.EvenSpans(termStart, months, rentRows.Count));
            // An even division can leave the last span short of the term's end, so the last span
            // is stretched to meet it.
            if (spans.Count > 0 && spans[^1].To < termEnd)
            {
                spans[^1] = (spans[^1].From, termEnd);
            }
            warnings.Add("the schedule did not say which period each cheque covers, so the periods were "
                       + "derived here by dividing the term evenly between the rent cheques");
        }

        for (var i = 0; i < rentRows.Count; i++)
        {
            var f = rentRows[i];
            Fils total, net;
            // With VAT printed, the row's own net is used, and a missing total is rebuilt as net
            // plus VAT. Otherwise the printed figure is taken as the gross.
            if (vatIsPrinted)
            {
                net = f.Net!.Value;
                total = f.Total ?? (net + f.Vat!.Value);
            }
            else
            {
                total = f.Printed;
                // Without a rate, the net is the printed figure.
                net = haveRate ? NetOfVat(total, rentBp) : total;
            }

            pdcs.Add(new Pdc(
                ChequeNo: f.Src.ChequeNumber ?? $"{ctx.LeaseId}-{f.Src.Sequence:D2}",
                LeaseId: ctx.LeaseId,
                EntityId: ctx.EntityId,
                PropertyId: ctx.PropertyId,
                Direction: PdcDirection.Received,
                GrossAmount: total,
                NetAmount: net,
                DueDate: f.Due,
                CoveredFrom: spans[i].From,
                CoveredTo: spans[i].To,
                State: PdcState.OnHand,
                ReplacesChequeNo: null));
        }

        return pdcs;
    }

    /// <summary>
    /// Clean property types map to a <see cref="LeaseType"/>. Anything else - including
    /// mixed-use, which is both residential and commercial - returns null, because picking
    /// one would be a guess.
    /// </summary>
    public static LeaseType? MapLeaseType(string? propertyType)
    {
        // Matching trims the input and ignores case, so " Villa " maps to Residential. A null
        // property type returns null.
        switch (propertyType?.Trim().ToLowerInvariant())
        {
            case "residential":
            case "flat":
            case "apartment":
            case "villa":
                return LeaseType.ResidentialExempt;
            case "shop":
            case "warehouse":
            case "commercial":
            case "office":
            case "retail":
                return LeaseType.CommercialStandard;
            case "short stay":
            case "short-stay":
            case "hotel apartment":
                return LeaseType.ShortStayStandard;
            default:
                return null;
        }
    }

    /// <summary>Net of VAT from a GROSS (VAT-inclusive) amount.</summary>
    public static Fils NetOfVat(Fils gross, int rateBasisPoints) => VatArithmetic.NetOfGross(gross, rateBasisPoints);

    /// <summary>Net plus VAT = gross.</summary>
    public static Fils AddVat(Fils net, int rateBasisPoints) => VatArithmetic.AddVat(net, rateBasisPoints);

    /// <summary>The months of a lease term from its start to its end.</summary>
    public static int MonthsBetween(DateOnly start, DateOnly end) => LeaseTerm.MonthsBetween(start, end);

    /// <summary>
    /// Only the exact yyyy-MM-dd form parses. Any other layout yields null.
    /// </summary>
    public static DateOnly? ParseDate(string s) =>
        DateOnly.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// Money in major units -> fils. The scan stores major units (e.g. "1234.560");
    /// the Kernel's <see cref="Fils"/> is integer minor units.
    /// </summary>
    public static Fils? ParseMoney(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Thousands separators and spaces are stripped before parsing, so "1,234.560" reads as
        // 1234.560 major units. Text that still fails to parse yields null, not zero.
        var cleaned = s.Replace(",", "").Replace(" ", "").Trim();
        if (!decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out var major))
            return null;
        return Fils.FromMajor(major);
    }

    public static int? ParseInt(string? s) =>
        int.TryParse(s?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : null;

    private static Fils Abs(Fils f) => new(Math.Abs(f.Value));

    private static string Major(Fils f) => (f.Value / 100m)
        .ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>What a scan row hands the mapper.</summary>
    private sealed partial record Row(ScanPayment Src, Fils? Net, Fils? Vat, Fils? Total, DateOnly Due,
        DateOnly? CoveredFrom, DateOnly? CoveredTo)
    {
        /// <summary>What the document PRINTED: the cheque total, or the net where it was all there was.</summary>
        public Fils Printed => Total ?? Net!.Value;

        /// <summary>Whether the form printed the net and its VAT separately.</summary>
        public bool SeparatesVat => Net != null && Vat != null;

        /// <summary>Whether the row was read from the document or entered by a person.</summary>
        public bool IsEvidence => Src.Origin is ScanPaymentOrigin.Extracted or ScanPaymentOrigin.Manual;
    }
}
