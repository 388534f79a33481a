using System.Text.RegularExpressions;
using GardeLia.Kernel;

namespace GardeLia.Banking;

/// <summary>One movement from a statement. <c>ValueDate</c> is the value date on the statement, NOT
/// when it posted — a Friday-night ACH dated Monday belongs to Monday's statement.</summary>
public sealed record BankStatementLine(
    DateOnly ValueDate,
    Fils SignedAmount,
    string TxnCode,
    string Reference,
    string Narrative)
{
    /// <summary>MT940 credits (<c>:61:...C</c>/<c>RD</c>) are positive; debits negative.</summary>
    public bool IsCredit => SignedAmount.Value > 0;
}

/// <summary>One account's day of statements. <c>Account</c> is :25: as sent —
/// translating it to a book account is the caller's job.</summary>
public sealed record BankStatement(string Account, string Currency, Fils Opening, Fils Closing,
    IReadOnlyList<BankStatementLine> Lines);

/// <summary>One message that would not parse — rejected whole, carrying <b>which</b> message, so a
/// half-imported statement is impossible.</summary>
public sealed record ImportException(string Reference, IReadOnlyList<string> Errors);

public sealed record ImportResult(IReadOnlyList<BankStatement> Statements, IReadOnlyList<ImportException> Exceptions)
{
    /// <summary>Nothing rejected and something parsed.</summary>
    public bool Clean => Exceptions.Count == 0 && Statements.Count > 0;
    /// <summary>
    /// This counts lines of accepted statements only. Rejected messages contribute nothing.
    /// </summary>
    public int LineCount => Statements.Sum(s => s.Lines.Count);
}

/// <summary>Statement-file import. <b>MT940</b> only — the SWIFT format that carries the
/// <b>money sign</b> (<c>:61:</c>'s <c>C</c>/<c>D</c>, <c>RC</c>/<c>RD</c>) and the
/// <b>opening and closing balances</b> (<c>:60F:</c>/<c>:62F:</c>) the movements must tie to.
///
/// Parsing is split from posting, and a <b>bad message rejects that message whole</b> —
/// "6 of 8 lines matched and we imported it" is how a statement gets half-applied.
///
/// <b>The balance tying out is non-negotiable</b>, and a missing balance is as loud as a mismatch:
/// no opening and closing balance = not a bank statement = rejected.</summary>
public static class Mt940Import
{
    private static readonly Regex TagRx = new(@"^:(20|21|25|28C|60F|60M|61|62F|62M|64|65|86):(.*)$", RegexOptions.Compiled);
    // YYMMDD, optional MMDD entry date, C|D or RC|RD (a reversal flips that line's sign, so RD is
    // a credit), amount, N|S|F, type 3 chars. RC|RD come before C|D so the longer match wins.
    private static readonly Regex Line61Rx = new(
        @"^(?<vd>\d{6})(?<ed>\d{4})?(?<dc>RC|RD|C|D)(?<amt>[0-9.,]{1,16})(?<tt>[NSF])(?<code>[A-Z0-9]{3})(?<rest>.*)$",
        RegexOptions.Compiled);
    private static readonly Regex BalRx = new(@"^(?<dc>C|D)(?<date>\d{6})(?<ccy>[A-Z]{3})(?<amt>[0-9.,]{1,16})$",
        RegexOptions.Compiled);

    public static ImportResult Parse(string text)
    {
        var statements = new List<BankStatement>();
        var errors = new List<ImportException>();
        foreach (var m in SplitMessages(text))
        {
            (BankStatement? st, var errs, string where) = ParseOne(m);
            // A null statement with no errors cannot occur from ParseOne, but the message is still
            // filed as rejected rather than dropped.
            if (errs.Count > 0 || st is null)
                errors.Add(new(where, errs));   // whole message or nothing — never half a statement
            else
                statements.Add(st);
        }
        return new(statements, errors);
    }

    /// <summary>An MT940 block is wrapped {4:...-} per message; a bare MT940 starting at ":20:" is
    /// one message per import. Anything else yields no message, so the result is not clean.</summary>
    private static IEnumerable<string> SplitMessages(string text)
    {
        if (text.Contains("{4:"))
        {
            // Each search resumes after the previous "-}", so a "{4:" inside an earlier block's
            // text is never matched twice. A block with no closing "-}" stops the split, and any
            // blocks after it are dropped.
            for (int start = 0, open = text.IndexOf("{4:", StringComparison.Ordinal); open >= 0; open = text.IndexOf("{4:", start, StringComparison.Ordinal))
            {
                int end = text.IndexOf("-}", open, StringComparison.Ordinal);
                if (end < 0) yield break;
                yield return text[(open + 3)..end].Trim('\r', '\n');
                start = end + 2;
            }
        }
        else if (text.TrimStart().StartsWith(":20:"))
        {
            // Without {4: wrapping, the whole text is treated as one message, even if it holds
            // several :20: blocks.
            yield return text.Trim('\r', '\n');
        }
    }

    private static (BankStatement? st, List<string> errors, string where) ParseOne(string content)
    {
        var errs = new List<string>();
        // When :20: is missing, or the message fails at the tag stage, the rejection carries "?"
        // as its reference.
        string reference = "?", account = "", ccy = "";
        Fils opening = Fils.Zero, closing = Fils.Zero;
        bool hasO = false, hasC = false;
        var lines = new List<BankStatementLine>();

        // Group into tag blocks; continuation lines (do not start ':') fold into the previous tag.
        var blocks = new List<(string Tag, string Text)>();
        foreach (var raw in content.Replace("\r\n", "\n").Split('\n'))
        {
            if (raw.Length == 0) continue;
            if (raw.StartsWith(':'))
            {
                var m = TagRx.Match(raw);
                if (!m.Success) { errs.Add($"unknown or malformed tag: {Excerpt(raw)}"); continue; }
                blocks.Add((m.Groups[1].Value, m.Groups[2].Value));
            }
            else if (blocks.Count > 0)
                blocks[^1] = (blocks[^1].Tag, blocks[^1].Text + " " + raw);
        }
        // Any unknown tag rejects the message before interpretation, so no statement is built from
        // a partial tag set.
        if (errs.Count > 0)
            return (null, errs, reference);

        BankStatementLine? pending = null;
        foreach (var (tag, val) in blocks)
        {
            switch (tag)
            {
                case "20": reference = val.Trim(); break;
                case "25": account = val.Trim(); break;
                // The "when" guard runs TryBal first. On failure the next case with the same tags
                // records the error, so case order matters here. A second opening balance
                // overwrites the first.
                case "60F" or "60M" when TryBal(val.Trim(), out ccy, out opening):
                    hasO = true; break;
                case "60F" or "60M": errs.Add($"bad opening balance: {val}"); break;
                // The currency is only compared against an opening balance seen earlier in the
                // message. If the closing balance comes first, a mismatch is not caught here.
                case "62F" or "62M" when TryBal(val.Trim(), out var cc, out closing):
                    hasC = true;
                    if (ccy != "" && cc != ccy) errs.Add($"currency change {ccy}->{cc}");
                    break;
                case "62F" or "62M": errs.Add($"bad closing balance: {val}"); break;
                case "61":
                    var m61 = Line61Rx.Match(val.Split('\n')[0].Trim());
                    if (!m61.Success) { errs.Add($"malformed :61: {Excerpt(val)}"); break; }
                    if (!TryAmt(m61.Groups["amt"].Value, out var amt)) { errs.Add($"bad :61: amount {m61.Groups["amt"].Value}"); break; }
                    if (!DateOnly.TryParseExact(m61.Groups["vd"].Value, "yyMMdd", out var vd)) { errs.Add($"bad :61: value date {m61.Groups["vd"].Value}"); break; }
                    // A reversal flips the mark: RD reverses a debit, so it counts as a credit,
                    // and RC counts as a debit.
                    bool credit = m61.Groups["dc"].Value is "C" or "RD";
                    string rest = m61.Groups["rest"].Value;
                    int slash = rest.IndexOf("//", StringComparison.Ordinal);
                    string narr = slash >= 0 ? rest[..slash] : rest;
                    // The value after "//" is dropped along with it. Reference holds only the text
                    // between the type code and "//", trimmed, and the narrative stays empty until
                    // a :86: arrives.
                    pending = new(vd, new(credit ? amt.Value : -amt.Value), m61.Groups["tt"].Value + m61.Groups["code"].Value, narr.Trim(), "");
                    lines.Add(pending);
                    break;
                case "86" when pending is not null:
                    { int i = lines.IndexOf(pending); lines[i] = pending with { Narrative = val.Trim() }; pending = lines[i]; }
                    break;
                case "28C": break; // sequence — optional, not ours to check
            }
        }

        // A missing balance line must REJECT, not skip its own proof: without it there is
        // nothing to tie against.
        if (!hasO) errs.Add("no opening balance");
        if (!hasC) errs.Add("no closing balance");
        if (hasO && hasC)
        {
            // Opening plus the movements must equal the closing balance; otherwise a movement
            // was dropped or signed wrong.
            var moves = new Fils(lines.Sum(l => l.SignedAmount.Value));
            var tied = new Fils(opening.Value + moves.Value);
            if (tied != closing) errs.Add($"balance does not tie: {opening} + moves = {tied} != {closing}");
        }
        return errs.Count == 0
            ? (new(account, ccy, opening, closing, lines), errs, reference)
            : (null, errs, reference);
    }

    private static bool TryBal(string s, out string ccy, out Fils amt)
    {
        (ccy, amt) = ("", Fils.Zero);
        var m = BalRx.Match(s);
        if (!m.Success) return false;
        if (!TryAmt(m.Groups["amt"].Value, out amt)) return false;
        if (m.Groups["dc"].Value == "D") amt = new(-amt.Value);
        ccy = m.Groups["ccy"].Value;
        return true;
    }

    /// <summary>SWIFT's decimal mark is a COMMA, .NET's invariant one a DOT; an amount mixing both
    /// (<c>1.234,56</c>) is ambiguous and rejected — a shape check, never a cosmetic one.</summary>
    private static bool TryAmt(string s, out Fils amt)
    {
        amt = Fils.Zero;
        // Reject a second separator or a mix of comma and dot before parsing, so "1.234,56" can
        // never be read as a thousands-separated amount.
        if (s.Count(c => c == ',') > 1 || s.Count(c => c == '.') > 1 || (s.Contains(',') && s.Contains('.'))) return false;
        // Allows up to 15 integer digits and at most 2 decimals, so "12," is accepted. The
        // trailing mark is trimmed before parsing, so "12," reads as 12.
        if (!Regex.IsMatch(s, @"^\d{1,15}([.,]\d{0,2})?$")) return false;
        if (!decimal.TryParse(s.Replace(',', '.').TrimEnd('.'),
            System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture, out var d)) return false;
        amt = Fils.FromMajor(d);
        return true;
    }

    private static string Excerpt(string s) => s.Length > 50 ? s[..50] + "…" : s;
}
