/*
 * Tests sign-in, role checks, logout, token refresh and request validation against the api/account
 * endpoints, and also calls IAuthenticationServiceProvider directly. Every test uses the one
 * HostFixture of the "host" collection, so options one test changes are live for every later
 * request and must be put back. SignInAsync and CallMeAsync handle raw tokens for the refresh
 * test. The first reads the access-token and x-access-token response headers. The second sends
 * those values back as Authorization and X-Authorization.
 */
using System.Net;
using System.Net.Http.Headers;
using CALNELIA.AppCore.Authentication;
using Furion;
using Furion.Extras.Authentication.JwtBearer;
using Microsoft.Extensions.DependencyInjection;

namespace CALNELIA.AppCore.Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another on the shared fixture, which the option
/// changes in the refresh test rely on.
/// </summary>
[Collection("host")]
public class AuthTests(HostFixture host)
{
    [Fact]
    public async Task BearerTokenAndCookieEachPassAndGiveTheUserBack()
    {
        // The account comes back under user.account, and the id comes back as a string.
        var client = await host.SignedInClientAsync("alice");
        var me = await HostFixture.ReadJsonAsync(await client.GetAsync("api/account/me"));
        Assert.Equal("alice", (string)me["user"]["account"]);
        Assert.Equal("1001", (string)me["id"]);

        // The cookie alone: a client that keeps the sign-in cookies and sends no header.
        var cookieClient = host.CreateClient();
        (await cookieClient.PostAsync("api/account/signin", Json(new { account = "carol" }))).EnsureSuccessStatusCode();
        // carol signs in with no roles, yet reading her own account still succeeds.
        Assert.Equal(HttpStatusCode.OK, (await cookieClient.GetAsync("api/account/me")).StatusCode);

        // A fresh client sends neither the cookie nor a header, so it gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.CreateClient().GetAsync("api/account/me")).StatusCode);
    }

    [Fact]
    public async Task RolesAreChecked()
    {
        var user = await host.SignedInClientAsync("bob", "user");
        // bob is signed in but lacks the admin role, so the answer is 403 rather than 401.
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("api/account/admin")).StatusCode);
        var admin = await host.SignedInClientAsync("root", "user", "admin");
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("api/account/admin")).StatusCode);
    }

    [Fact]
    public async Task LogoutRemovesTheShortToken()
    {
        var client = await host.SignedInClientAsync();
        (await client.PostAsync("api/account/logout", null)).EnsureSuccessStatusCode();
        // The same client still sends its old header after logout and is refused, so the token has
        // been dropped on the server side.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/account/me")).StatusCode);
    }

    [Fact]
    public async Task ExpiredTokenIsRefreshedOnlyByItsOwnRefreshTokenWithinClockSkew()
    {
        var jwt = App.GetOptions<JWTSettingsOptions>();
        var app = App.GetOptions<MkAppOptions>();
        // These values are kept so the finally block can restore them. UseShortAuthToken is put
        // back to true instead of to a saved value.
        var (expiredTime, clockSkew) = (jwt.ExpiredTime, jwt.ClockSkew);
        try
        {
            // Raw JWTs (no short token) that expire at once; refresh tokens may be reused for 3 s.
            app.UseShortAuthToken = false;
            // With an expiry of 0, every access token signed in below is already expired when it
            // is issued.
            jwt.ExpiredTime = 0;
            jwt.ClockSkew = 3;
            var (access, refresh) = await SignInAsync("dave");
            var (otherAccess, otherRefresh) = await SignInAsync("erin");
            var (adminAccess, adminRefresh) = await SignInAsync("fred", "admin");
            // 7 s is past the 3 s skew, so every access token is now refused on its own and each
            // call has to use its refresh token.
            await Task.Delay(TimeSpan.FromSeconds(7));
            // The refreshed token keeps its roles.
            Assert.Equal(HttpStatusCode.OK, (await CallMeAsync(adminAccess, adminRefresh, "api/account/admin")).StatusCode);

            var refreshed = await CallMeAsync(access, refresh);
            Assert.Equal(HttpStatusCode.OK, refreshed.StatusCode);
            // A successful refresh answers with a new access token and a new refresh token in the
            // response headers.
            Assert.NotEqual(access, refreshed.Headers.GetValues("access-token").First());
            Assert.True(refreshed.Headers.Contains("x-access-token"));
            // Within ClockSkew the same refresh token still works; another token's does not.
            Assert.Equal(HttpStatusCode.OK, (await CallMeAsync(access, refresh)).StatusCode);
            // dave's refresh token sent with erin's access token is refused, so a refresh token
            // only serves the access token it was issued with.
            Assert.Equal(HttpStatusCode.Unauthorized, (await CallMeAsync(otherAccess, refresh)).StatusCode);
            // The first refresh happened at the call above. After 4 more seconds, the 3 s reuse
            // window is over.
            await Task.Delay(TimeSpan.FromSeconds(4));
            Assert.Equal(HttpStatusCode.Unauthorized, (await CallMeAsync(access, refresh)).StatusCode);
            // An expired access token with no refresh token is refused.
            Assert.Equal(HttpStatusCode.Unauthorized, (await CallMeAsync(otherAccess, null)).StatusCode);
        }
        finally
        {
            (jwt.ExpiredTime, jwt.ClockSkew, app.UseShortAuthToken) = (expiredTime, clockSkew, true);
        }
    }

    [Fact]
    public async Task ValidateTellsASignedInRequest()
    {
        var client = await host.SignedInClientAsync();
        var provider = host.Services.GetRequiredService<IAuthenticationServiceProvider>();
        // A bare context with the host's services stands in for a request, so Validate reads only
        // the Authorization header.
        var context = new Microsoft.AspNetCore.Http.DefaultHttpContext { RequestServices = host.Services };
        context.Request.Headers.Authorization = client.DefaultRequestHeaders.Authorization.ToString();
        Assert.True(await provider.Validate(context));
        context.Request.Headers.Authorization = "Bearer not-a-token";
        Assert.False(await provider.Validate(context));
        // Signed in outside a request (a background job): only the token comes back.
        context.Request.Headers.Authorization = "Bearer " + await provider.SignIn(new AppAuthUser { Account = "job" });
        Assert.True(await provider.Validate(context));
    }

    private async Task<(string access, string refresh)> SignInAsync(string account, params string[] roleNames)
    {
        // A fresh client is used so that no cookie from an earlier sign-in takes part.
        var response = await host.CreateClient().PostAsync("api/account/signin", Json(new { account, roleNames }));
        response.EnsureSuccessStatusCode();
        return (response.Headers.GetValues("access-token").First(), response.Headers.GetValues("x-access-token").First());
    }

    /// <summary>
    /// A new client per call keeps cookies out, so only the two headers decide the result. A null
    /// refresh leaves out X-Authorization.
    /// </summary>
    private Task<HttpResponseMessage> CallMeAsync(string access, string refresh, string path = "api/account/me")
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
        if (refresh != null) request.Headers.Add("X-Authorization", "Bearer " + refresh);
        return host.CreateClient().SendAsync(request);
    }

    private static StringContent Json(object value) =>
        new(Newtonsoft.Json.JsonConvert.SerializeObject(value), System.Text.Encoding.UTF8, "application/json");
}
