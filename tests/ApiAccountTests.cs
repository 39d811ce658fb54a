/*
 * Each test creates a fresh signed-in account through ApiFixture.NewAccount on the shared fixture.
 * It then checks saved profile fields, the usage window, the login history and the read state of
 * notifications, as the server reports them back.
 */
using Bralalin.Windows.Core;
using Xunit;

namespace Bralalin.Windows.Tests;

[Collection("api")]
public sealed class ApiAccountTests(ApiFixture api)
{
    [Fact]
    public async Task Profile_changes_are_saved()
    {
        await ApiFixture.NewAccount();
        var saved = await Api.SaveProfile(new Dictionary<string, string> { ["name"] = "Ada", ["company"] = "Engines Ltd" });
        Assert.Equal("Ada", saved.Name);
        Assert.Equal("Engines Ltd", (await Api.Profile()).Company);
    }

    [Fact]
    public async Task Usage_counts_the_orders_of_the_window_day_by_day()
    {
        await ApiFixture.NewAccount();
        await Api.Order(api.SiteUrl + "/usage", "en");
        var usage = await Api.Usage(7);
        Assert.Equal(7, usage.Daily.Count);
        // The order just placed is counted in the last entry of the seven-day window.
        Assert.Equal(1, usage.Daily[^1].App);
        Assert.Equal(1, usage.App.Used);
        // One used order leaves four remaining, so the allowance for a new account here is five.
        Assert.Equal(4, usage.Allowance.Remaining);
        Assert.Equal(1, usage.Totals.Orders);
    }

    [Fact]
    public async Task Sign_ins_and_sign_outs_are_listed_newest_first()
    {
        var email = await ApiFixture.NewAccount();
        await Api.SignOut();
        await Api.SignIn(email, "correct horse battery");
        var logins = await Api.Logins();
        // The sign-up counts as the first login, so newest first reads: the later sign-in, the
        // sign-out, then the sign-up.
        Assert.Equal(["login", "logout", "login"], logins.Select(l => l.Event));
        Assert.Equal("password", logins[0].Method);
    }

    [Fact]
    public async Task Notifications_are_marked_read()
    {
        await ApiFixture.NewAccount();
        Assert.Contains(await Api.Notifications(), n => !n.Read);
        // Passing null marks every notification read, which the next line checks.
        await Api.MarkRead(null);
        Assert.All(await Api.Notifications(), n => Assert.True(n.Read));
    }
}
