/*
 * Checks through the shared host fixture that responses come back in one JSON envelope with code,
 * msg and data. Plain controller results are wrapped, exceptions and invalid models become
 * code-400 bodies, and an unsigned call gets a JSON 401 body. One test switches the app's
 * environment name to Production and restores it in finally, because the other tests expect
 * Development detail.
 */
using System.Net;
using System.Text;
using Furion;
using Microsoft.AspNetCore.Hosting;

namespace CALNELIA.AppCore.Tests;

[Collection("host")]
public class UnifyResultTests(HostFixture host)
{
    /// <summary>
    /// Sets UTF-8 and the application/json media type so the API binds the body as JSON.
    /// </summary>
    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    [Fact]
    public async Task PlainResultsAreWrappedAndApiResultsComeBackAsTheyAre()
    {
        var client = await host.SignedInClientAsync();
        // A fresh GUID in the name keeps each run's product distinct; the returned data is the new
        // id, which the detail call then reads back.
        var saved = await HostFixture.ReadJsonAsync(await client.PostAsync("dv/Product/save", Json("{\"name\":\"unify-" + Guid.NewGuid() + "\",\"price\":1}")));
        Assert.Equal(200, (int)saved["code"]);
        var id = (string)saved["data"];

        var detail = await HostFixture.ReadJsonAsync(await client.GetAsync($"dv/Product/{id}"));
        Assert.Equal(200, (int)detail["code"]);
        Assert.Equal(id, (string)detail["data"]["id"]);
        Assert.True(detail.SelectToken("traceId") != null && detail.SelectToken("tip") != null);

        var page = await HostFixture.ReadJsonAsync(await client.PostAsync("dv/Product/list", Json("{\"pn\":1,\"pc\":5}")));
        Assert.Equal(200, (int)page["code"]);
        // A page result puts the rows array in data and the total count at the envelope's top
        // level beside code.
        Assert.IsType<Newtonsoft.Json.Linq.JArray>(page["data"]);
        Assert.NotNull(page["totalRecCount"]);
    }

    [Fact]
    public async Task ExceptionsBecomeApiResults()
    {
        var client = await host.SignedInClientAsync();
        var environment = App.HostEnvironment;
        // Development: the message and its stack trace.
        var dev = await HostFixture.ReadJsonAsync(await client.GetAsync("dv/Product/1"));
        Assert.Equal(400, (int)dev["code"]);
        Assert.StartsWith("Invalid Data 无效数据！", (string)dev["msg"]);
        // Only the Development message has the stack trace appended, so " at " shows it is there.
        Assert.Contains(" at ", (string)dev["msg"]);
        try
        {
            // The message detail follows the environment name at request time, so no new host is
            // needed.
            environment.EnvironmentName = "Production";
            var prod = await HostFixture.ReadJsonAsync(await client.GetAsync("dv/Product/1"));
            Assert.Equal("Invalid Data 无效数据！", (string)prod["msg"]);
            Assert.Equal("删除失败！", (string)(await HostFixture.ReadJsonAsync(await client.DeleteAsync("dv/Product/1")))["msg"]);
            // A conditions text that is neither JSON nor Base64.
            var format = await HostFixture.ReadJsonAsync(await client.PostAsync("dv/Product/list", Json("{\"pn\":1,\"c\":\"%%%\"}")));
            Assert.Equal("参数格式错误", (string)format["msg"]);
        }
        finally
        {
            environment.EnvironmentName = "Development";
        }
    }

    [Fact]
    public async Task InvalidModelGivesCode400()
    {
        var client = await host.SignedInClientAsync();
        // A page number of 0 fails model validation, which comes back as a code-400 body rather
        // than an error page.
        var response = await client.PostAsync("dv/Product/list", Json("{\"pn\":0}"));
        var body = await HostFixture.ReadJsonAsync(response);
        Assert.Equal(400, (int)body["code"]);
        Assert.Contains("无效的页码", body["msg"].ToString());
    }

    [Fact]
    public async Task UnauthorizedCallGetsJsonBody()
    {
        // This client has not signed in, so the status is 401, yet the body is still a JSON
        // envelope.
        var response = await host.CreateClient().GetAsync("dv/Product/1");
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.Equal("401 Unauthorized", (string)(await HostFixture.ReadJsonAsync(response))["msg"]);
    }
}
