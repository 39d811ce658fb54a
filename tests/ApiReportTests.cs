/*
 * Follows an order through ApiFixture.Finished to a done report with score, issues and AI summary,
 * then shares it and repeats it. A second test fills the allowance and checks the refusal.
 */
using Bralalin.Windows.Core;
using Xunit;

namespace Bralalin.Windows.Tests;

[Collection("api")]
public sealed class ApiReportTests(ApiFixture api)
{
    [Fact]
    public async Task An_order_runs_to_a_done_report_that_can_be_shared_and_repeats_at_once()
    {
        await ApiFixture.NewAccount();
        var url = api.SiteUrl + "/shop";
        var order = await Api.Order(url, "en");
        Assert.Equal("windows", order.Channel);
        // Placing an order registers this device with the server under the id held in SecureStore.
        Assert.Contains(api.State.Devices, d => d.Id == SecureStore.State.DeviceId);

        var done = await ApiFixture.Finished(order.Id);
        Assert.Equal("done", done.Status);
        Assert.Equal(25, done.Score);
        Assert.Contains(done.Report!.Issues, i => i.Id == "h1");
        Assert.Equal("done", done.Report.Ai!.Status);
        Assert.False(string.IsNullOrWhiteSpace(done.Report.Ai.ExecutiveSummary));

        var shared = await Api.Share(order.Id);
        using var http = new HttpClient();
        // The share link is fetched with a plain HttpClient, and the page it serves must contain
        // the fixture site's host.
        Assert.Contains("127.0.0.1", await http.GetStringAsync(shared.ShareUrl));

        var again = await Api.Order(url, "en");
        // Repeating the same URL gets a new order id that is already done, with no wait.
        Assert.NotEqual(order.Id, again.Id);
        Assert.Equal("done", again.Status);
    }

    [Fact]
    public async Task Orders_past_the_allowance_are_refused_with_the_next_free_time()
    {
        await ApiFixture.NewAccount();
        for (var i = 0; i < 5; i++) await Api.Order($"{api.SiteUrl}/page{i}", "en");
        // The sixth order is refused with IsQuota and a NextAllowedAt time.
        var refused = await Assert.ThrowsAsync<ApiException>(() => Api.Order(api.SiteUrl + "/page5", "en"));
        Assert.True(refused.IsQuota);
        Assert.NotNull(refused.NextAllowedAt);
        Assert.Equal(Loc.T("err.quota"), refused.Message);
    }
}
