/*
 * Tests Loc lookups and formatting under AppSettings.Current.Lang. Dispose resets the language to
 * English, since xUnit disposes each test's instance after it runs.
 */
using Bralalin.Windows.Core;
using Xunit;

namespace Bralalin.Windows.Tests;

public sealed class LocTests : IDisposable
{
    public void Dispose() => AppSettings.Current.Lang = "en";

    [Fact]
    public void T_reads_the_active_table_then_English_then_the_key()
    {
        AppSettings.Current.Lang = "de";
        Assert.Equal("Profil", Loc.T("nav.profile"));
        // A key found in no table comes back unchanged.
        Assert.Equal("x.y", Loc.T("x.y"));
        // An unknown language falls back to the English table.
        AppSettings.Current.Lang = "xx";
        Assert.Equal("Profile", Loc.T("nav.profile"));
    }

    [Fact]
    public void F_formats_numbers_in_the_app_language()
    {
        AppSettings.Current.Lang = "de";
        Assert.Equal("Note 1,5", Loc.F("rep.grade", 1.5));
        AppSettings.Current.Lang = "en";
        Assert.Equal("Grade 1.5", Loc.F("rep.grade", 1.5));
    }

    [Fact]
    public void Until_picks_days_hours_or_minutes_and_now_when_due()
    {
        var now = DateTimeOffset.UtcNow;
        // Parts below the smallest unit shown are dropped: 26.5 h gives 1 d 2 h, and 3 h 30 s
        // gives 3 h 0 min.
        Assert.Equal("in 1 d 2 h", Loc.Until(now.AddHours(26.5)));
        Assert.Equal("in 3 h 0 min", Loc.Until(now.AddHours(3).AddSeconds(30)));
        // Under a minute still shows 1 min, and any time already past reads as now.
        Assert.Equal("in 1 min", Loc.Until(now.AddSeconds(30)));
        Assert.Equal("now", Loc.Until(now.AddSeconds(-1)));
    }
}
