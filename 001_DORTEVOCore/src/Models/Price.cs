namespace DORTEVO.Core.Models;

/// <summary>One price on a plan. Every price on a plan carries its own money; nothing is shared.</summary>
public sealed record Price(string Id, string Currency, long Amount, string Interval, int IntervalCount, int TrialDays)
{
    /// <summary>Calendar months one term buys — <c>YEAR</c> ×12, <c>DAY</c> at its average (12 / 365 months each).</summary>
    public double Months => Interval switch
    {
        "YEAR" => 12d * IntervalCount,
        "MONTH" => IntervalCount,
        "WEEK" => IntervalCount * 12d / 52d,
        "DAY" => IntervalCount * 12d / 365d,
        _ => IntervalCount,
    };
}
