/*
 * Checks, against the shared host, that the app core registers its services and writes file logs.
 * It checks that a registration callback replaces only part of the default services. It also
 * checks that a settings change reaches the options and that the sub-site serves its SPA fallback.
 */
using CALNELIA.AppCore.Dataview;
using Furion;
using Microsoft.Extensions.DependencyInjection;

namespace CALNELIA.AppCore.Tests;

[Collection("host")]
public class HostTests(HostFixture host)
{
    [Fact]
    public async Task AddMKAppCoreRegistersTheServicesAndFileLogs()
    {
        Assert.NotNull(host.Services.GetService<DataviewService>());
        Assert.Equal("Example", App.GetOptions<MkAppInfo>().Name);
        // A request is made so that the logs have something to record. The assertions then need at
        // least one .log file in both the information folder and the error folder.
        await host.CreateClient().GetAsync("dv/Product/1");
        Assert.True(Directory.GetFiles("logs/information", "*.log", SearchOption.AllDirectories).Length > 0);
        Assert.True(Directory.GetFiles("logs/error", "*.log", SearchOption.AllDirectories).Length > 0);
    }

    [Fact]
    public void CallbackReplacesTheDefaultBlockOnly()
    {
        var services = new ServiceCollection();
        var called = false;
        // This uses a fresh service collection, not the host. Given a callback, AddMKAppCore does
        // not add the SqlSugar client or DataviewService, but still adds storage and the id
        // generator.
        services.AddMKAppCore(new MkAppCoreOptions(), _ => called = true);
        Assert.True(called);
        Assert.DoesNotContain(services, s => s.ServiceType == typeof(SqlSugar.ISqlSugarClient) || s.ServiceType == typeof(DataviewService));
        Assert.Contains(services, s => s.ServiceType == typeof(Support.StorageProvider.IStorageProvider));
        Assert.Contains(services, s => s.ServiceType == typeof(Support.IdGenerator.IdGenerator));
    }

    [Fact]
    public async Task ChangedSettingsReachTheOptionsListener()
    {
        var options = App.GetOptions<MkAppOptions>();
        // applied() polls the options instance read before the change. The check therefore runs
        // once that instance shows the new key, or after about ten seconds of waiting.
        await host.WithSettingsAsync("{\"MkAppOptions\":{\"AppKey\":\"CHANGED_KEY\"}}", () => options.AppKey == "CHANGED_KEY",
            () => Assert.Equal("CHANGED_KEY", App.GetOptions<MkAppOptions>().AppKey));
    }

    [Fact]
    public async Task SubSiteServesIndexAndSpaFallback()
    {
        var client = host.CreateClient();
        Assert.Contains("Example sub-site", await client.GetStringAsync("site/index.html"));
        // A path with no file behind it still answers with the sub-site's index page.
        Assert.Contains("Example sub-site", await client.GetStringAsync("site/some/client/route"));
    }
}
