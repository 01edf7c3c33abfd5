using System.Net;

namespace CALNELIA.AppCore.Tests;

[Collection("host")]
public class HostTests(HostFixture host)
{
    [Fact]
    public async Task SubSiteServesIndexAndSpaFallback()
    {
        var client = host.CreateClient();
        Assert.Contains("Example sub-site", await client.GetStringAsync("site/index.html"));
        Assert.Contains("Example sub-site", await client.GetStringAsync("site/some/client/route"));
    }

    [Fact]
    public async Task SignInAnswersTokensInHeaders()
    {
        var client = host.CreateClient();
        var response = await client.PostAsync("api/account/signin",
            new StringContent("{\"account\":\"a\"}", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.True(response.Headers.Contains("access-token"));
        Assert.True(response.Headers.Contains("x-access-token"));
    }
}
