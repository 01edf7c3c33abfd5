using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using CALNELIA.AppCore.Database;
using CALNELIA.AppCore.Support.EmailProvider;
using Newtonsoft.Json.Linq;

namespace CALNELIA.AppCore.Tests;

/// <summary>
/// The example host on Kestrel (a real port on 127.0.0.1), against the local MariaDB that
/// scripts/setup-db.sh starts. Furion's App is process-wide, so every test shares this one host.
/// </summary>
public sealed class HostFixture : WebApplicationFactory<Program>
{
    public HostFixture()
    {
        UseKestrel(0);
        StartServer();
    }

    /// <summary>A settings file that tests may rewrite while the host runs (reloaded on change).</summary>
    public string OverridesFile { get; } = Path.Combine(Path.GetTempPath(), $"calnelia-tests-{Guid.NewGuid():N}.json");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        File.WriteAllText(OverridesFile, "{}");
        builder.UseEnvironment("Development");
        builder.UseSetting("MkAppOptions:UseDebug", "true"); // SQL statements go to logs/sql (read once, at registration)
        // A second sub-site guarded by the endpoint filter PipelineTests defines.
        builder.UseSetting("StaticSubSiteSettings:1:BasePath", "/guarded");
        builder.UseSetting("StaticSubSiteSettings:1:ResourcePath", "site");
        builder.UseSetting("StaticSubSiteSettings:1:SpaFileName", "index.html");
        builder.UseSetting("StaticSubSiteSettings:1:AuthFilterName", nameof(SubSiteKeyFilter));
        builder.ConfigureAppConfiguration(config => config.AddJsonFile(OverridesFile, optional: true, reloadOnChange: true));
        // A caller's services, as SupportTests defines them.
        builder.ConfigureServices(services =>
        {
            services.AddMkDbOptions<SiteDbOptions>();
            services.AddMkDbOptions<CountDbOptions>();
            services.AddEmailProvider<CallerEmailProvider>();
        });
    }

    /// <summary>
    /// Puts json in the overrides file while check runs: waits until applied() holds, then writes "{}" back
    /// and waits until it no longer does.
    /// </summary>
    public async Task WithSettingsAsync(string json, Func<bool> applied, Action check)
    {
        try
        {
            File.WriteAllText(OverridesFile, json);
            for (var i = 0; i < 100 && !applied(); i++) await Task.Delay(100);
            check();
        }
        finally
        {
            File.WriteAllText(OverridesFile, "{}");
            for (var i = 0; i < 100 && applied(); i++) await Task.Delay(100);
        }
    }

    /// <summary>A client whose requests carry the bearer token of a freshly signed-in user.</summary>
    public Task<HttpClient> SignedInClientAsync(string account = "tester", params string[] roles) =>
        SignedInClientAsync(new { id = 1001, account, roleNames = roles });

    /// <summary>A client whose requests carry the bearer token of the user signed in with these fields.</summary>
    public async Task<HttpClient> SignedInClientAsync(object user)
    {
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("api/account/signin", user);
        response.EnsureSuccessStatusCode();
        client.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", response.Headers.GetValues("access-token").First());
        return client;
    }

    public static async Task<JToken> ReadJsonAsync(HttpResponseMessage response) =>
        JToken.Parse(await response.Content.ReadAsStringAsync());
}

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture> { }
