/*
 * Tests the session lifecycle in Api against the fixture server. IsSignedIn follows sign-up,
 * sign-in and sign-out. Refusals arrive as ApiException with Loc messages, and test accounts sign
 * in by email. Token handling is driven by overwriting the tokens in SecureStore.State.
 */
using Bralalin.Windows.Core;
using Xunit;

namespace Bralalin.Windows.Tests;

[Collection("api")]
public sealed class ApiAuthTests(ApiFixture api)
{
    [Fact]
    public async Task Sign_up_signs_in_and_sign_out_signs_out()
    {
        var email = await ApiFixture.NewAccount();
        Assert.True(Api.IsSignedIn);
        Assert.Equal(email, (await Api.Profile()).Email);
        await Api.SignOut();
        Assert.False(Api.IsSignedIn);
        await Api.SignIn(email, "correct horse battery");
        Assert.True(Api.IsSignedIn);
    }

    [Fact]
    public async Task Refusals_arrive_localized()
    {
        var email = await ApiFixture.NewAccount();
        await Api.SignOut();
        // Each refusal's Message must equal the localized text for its error key, so these checks
        // depend on the Loc tables as well as on the server.
        Assert.Equal(Loc.T("err.bad_password"), (await Assert.ThrowsAsync<ApiException>(() => Api.SignIn(email, "wrong password!"))).Message);
        // The nine-digit password is refused as weak and the reused email as existing. None of the
        // failed calls may leave a session behind.
        Assert.Equal(Loc.T("err.weak_password"), (await Assert.ThrowsAsync<ApiException>(() => Api.SignUp("short@example.com", "123456789", null))).Message);
        Assert.Equal(Loc.T("err.account_exists"), (await Assert.ThrowsAsync<ApiException>(() => Api.SignUp(email, "another long one", null))).Message);
        Assert.False(Api.IsSignedIn);
    }

    [Fact]
    public async Task A_test_account_signs_in()
    {
        var users = await Api.DevUsers();
        // The fixture offers exactly two test users, one of them an admin.
        Assert.Equal(2, users.Count);
        Assert.Single(users, u => u.IsAdmin);
        await Api.DevLogin(users[1].Email);
        Assert.Equal(users[1].Email, (await Api.Profile()).Email);
    }

    [Fact]
    public async Task A_broken_access_token_is_refreshed_and_a_broken_refresh_token_ends_the_session()
    {
        await ApiFixture.NewAccount();
        // A bad access token with a good refresh token is replaced silently: the call succeeds and
        // the stored token changes.
        SecureStore.State.AccessToken = "broken";
        Assert.NotNull(await Api.Profile());
        Assert.NotEqual("broken", SecureStore.State.AccessToken);

        var expired = 0;
        void OnExpired() => expired++;
        Api.SessionExpired += OnExpired;
        try
        {
            // A refresh lost to the network is a network error and keeps the session.
            SecureStore.State.AccessToken = "broken";
            // DropRefresh makes the fixture lose the refresh call. The failure reports IsNetwork,
            // keeps the session and does not raise SessionExpired.
            api.DropRefresh = true;
            Assert.True((await Assert.ThrowsAsync<ApiException>(Api.Profile)).IsNetwork);
            Assert.True(Api.IsSignedIn);
            api.DropRefresh = false;
            Assert.NotNull(await Api.Profile());
            Assert.Equal(0, expired);

            SecureStore.State.AccessToken = "broken";
            SecureStore.State.RefreshToken = "broken";
            // With both tokens broken, the refresh is rejected, the 401 reaches the caller and
            // SessionExpired fires once.
            Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(Api.Profile)).Status);
        }
        finally { Api.SessionExpired -= OnExpired; api.DropRefresh = false; }
        Assert.False(Api.IsSignedIn);
        Assert.Equal(1, expired);
    }

    [Fact]
    public async Task Only_a_session_for_the_app_survives_DropNonAppSession()
    {
        await ApiFixture.NewAccount();
        Api.DropNonAppSession();
        Assert.True(Api.IsSignedIn);

        // Builds an unpadded base64url JSON payload with audience web, so DropNonAppSession must
        // treat the session as not the app's and clear it.
        var payload = Convert.ToBase64String("{\"sub\":\"1\",\"aud\":\"web\"}"u8.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        SecureStore.State.AccessToken = $"e30.{payload}.sig";
        Api.DropNonAppSession();
        Assert.False(Api.IsSignedIn);
    }
}
