/*
 * Boots the example web app. It registers the core, database cache and authentication services,
 * creates the product table at startup, then builds the middleware pipeline and maps controllers.
 */
using CALNELIA.AppCore;
using CALNELIA.AppCore.Authentication;
using CALNELIA.AppCore.Database;
using CALNELIA.AppCore.Example.Dataviews;
using CALNELIA.AppCore.Support.CacheProvider;
using Furion;
using SqlSugar;

var builder = WebApplication.CreateBuilder(args).Inject();

builder.Services.AddMKAppCore();
builder.Services.AddDBCacheProvider(true);
builder.Services.AddMKAuthenticationServiceProvider();

var app = builder.Build();

// 启动时建表
AppDatabaseMigrations.Migration(App.GetConfig<ConnectionConfig>("MkAppOptions:DBConnectionOptions"),
    migrations => migrations.CreateTablesByType(typeof(ProductDv)));

app.UseInject();
app.UseMKAppCore();
app.UseStaticSubSite();
app.UseRouting();
// Authentication must come before authorization so the role check on the admin endpoint sees the
// signed-in user.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.Run();

public partial class Program { }
