/*
 * Immutable records hold quota and usage figures for allowance, web and app channels, with
 * per-channel limits, remaining counts and slots, plus daily counts and overall totals.
 */
using System;
using System.Collections.Generic;

namespace Bralalin.Windows.Core;

public sealed record Quota(QuotaChannel Allowance, QuotaChannel Web, QuotaChannel App);

public sealed record Usage(bool Unlimited, UsageChannel Allowance, UsageChannel Web, UsageChannel App, int Days, List<UsageDay> Daily, UsageTotals Totals);

public sealed record UsageChannel(int WindowHours, int Limit, int Remaining, DateTimeOffset? NextAllowedAt, bool Available, int Used, List<UsageSlot> Slots);

public sealed record UsageSlot(string ReportId, string Url, string Channel, DateTimeOffset CreatedAt, DateTimeOffset FreesAt);

public sealed record UsageDay(string Date, int Web, int App, int Failed)
{
    /// <summary>
    /// Failed counts add to the day's total, so Web 3, App 2, Failed 1 gives 6.
    /// </summary>
    public int Total => Web + App + Failed;
}

public sealed record UsageTotals(int Orders, int Web, int App, int Failed, int Cached);
