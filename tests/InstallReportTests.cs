/*
 * ReportInstall must send the installed_apps field only after the app_scan policy is accepted. The
 * finally clause withdraws that acceptance so later tests start without it.
 */
using Bralalin.Windows.Core;
using Xunit;

namespace Bralalin.Windows.Tests;

[Collection("api")]
public sealed class InstallReportTests(ApiFixture api)
{
    [Fact]
    public async Task The_app_list_is_sent_only_after_consent()
    {
        try
        {
            await Api.ReportInstall();
            Assert.False(api.State.Installs[SecureStore.State.InstallId!].ContainsKey("installed_apps"));
            Policies.Accept(Policies.All.Single(p => p.Id == "app_scan"));
            await Api.ReportInstall();
            Assert.True(api.State.Installs[SecureStore.State.InstallId!].ContainsKey("installed_apps"));
        }
        finally { SecureStore.State.AcceptedPolicies.Remove("app_scan"); }
    }
}
