/*
 * Holds rate-limit usage fractions, local reset times and overage state, and derives whether
 * overage is refused and which window is closer to its limit.
 */
namespace VsClaudeMcp.Vsix;

using System;

internal sealed class RateLimitStatus
{
    public string Status { get; set; }
    public double FiveHourFraction { get; set; }
    public double SevenDayFraction { get; set; }
    public DateTime? FiveHourResetsLocal { get; set; }
    public DateTime? SevenDayResetsLocal { get; set; }
    public bool IsUsingOverage { get; set; }
    public string OverageStatus { get; set; }
    public string OverageDisabledReason { get; set; }

    /// <summary>
    /// Case-sensitive exact match, so a null or differently cased status yields false.
    /// </summary>
    public bool NoOverage => OverageStatus == "rejected";
    /// <summary>
    /// With five-hour 0.4 and seven-day 0.7 this yields 0.7.
    /// </summary>
    public double WorstFraction => Math.Max(FiveHourFraction, SevenDayFraction);
}
