/*
 * Drives the example's product dataview over HTTP with signed-in clients: save, list, allList,
 * detail and edit loads, delete, disable and enable, and export. Answers are JSON with code, msg
 * and data. The tests assert on those or on a worksheet. Conditions and order go as JSON strings
 * in the c and o fields of the body, in the f/o/v and f/n form. Because names carry a per-test
 * prefix, a like run% condition sees only the test's own products. One test also calls
 * DataviewService directly on a DvItem dataview whose key is named apart from its column.
 */
using System.Net.Http.Json;
using CALNELIA.AppCore.Dataview;
using CALNELIA.AppCore.Tests.Dataviews;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;

namespace CALNELIA.AppCore.Tests;

/// <summary>
/// The example's ProductController (dv/Product/...) with its ProductSpecDv sub-dataview, over HTTP.
/// Product names start with a per-test prefix so that other tests' rows don't count.
/// </summary>
[Collection("host")]
public class DataviewTests(HostFixture host)
{
    /// <summary>
    /// "dv" plus the first 8 hex digits of a GUID. xUnit makes a new instance for each test.
    /// </summary>
    private readonly string run = "dv" + Guid.NewGuid().ToString("N")[..8];

    private static async Task<JToken> PostAsync(HttpClient client, string path, object body) =>
        await HostFixture.ReadJsonAsync(await client.PostAsJsonAsync(path, body));

    private static string Json(object value) => JsonConvert.SerializeObject(value);

    /// <summary>
    /// Specs are sent as objects with a spec field. The new product's id is read from data.
    /// </summary>
    private async Task<long> SaveAsync(HttpClient client, string name, decimal price, params string[] specs) =>
        (long)(await PostAsync(client, "dv/Product/save", new { name = run + name, price, specs = specs.Select(spec => new { spec }) }))["data"];

    private static async Task<JToken> GetAsync(HttpClient client, long id) =>
        (await HostFixture.ReadJsonAsync(await client.GetAsync($"dv/Product/{id}")))["data"];

    [Fact]
    public async Task ListFiltersOrdersPagesAndCounts()
    {
        var client = await host.SignedInClientAsync();
        await SaveAsync(client, "-pear", 7);
        await SaveAsync(client, "-apple", 3);
        await SaveAsync(client, "-fig", 9);
        await SaveAsync(client, "-kiwi", 1);
        // name like run% and (name like %-a% or price > 5), by price descending: fig, pear, apple
        var conditions = Json(new object[]
        {
            new { f = "name", o = "like", v = run + "%" }, "and",
            new object[] { new { f = "name", o = "like", v = "%-a%" }, "or", new { f = "price", o = ">", v = "5" } }
        });
        // pc 2 is the page size and pn 2 the page number. Of fig 9, pear 7 and apple 3, page 2
        // holds only apple, while totalRecCount still counts all 3.
        var page = await PostAsync(client, "dv/Product/list", new { pn = 2, pc = 2, c = conditions, o = Json(new[] { new { f = "price", n = "desc" } }) });
        Assert.Equal(3, (int)page["totalRecCount"]);
        Assert.Equal([run + "-apple"], page["data"].Select(p => (string)p["name"]));
    }

    [Fact]
    public async Task AllListAndDetailsLoadTheSpecs()
    {
        var client = await host.SignedInClientAsync();
        var id = await SaveAsync(client, "-detail", 2, "S", "M");
        var all = await PostAsync(client, "dv/Product/allList", new { c = Json(new[] { new { f = "name", o = "=", v = run + "-detail" } }) });
        var listed = all["data"].Single();
        // Specs come back in the order they were saved.
        Assert.Equal(["S", "M"], listed["specs"].Select(s => (string)s["spec"]));
        Assert.Equal(JTokenType.Null, listed["creator"].Type); // not a list column

        var detail = await GetAsync(client, id);
        // A POST to the same path is the edit load, and both loads carry creator 1001 from the
        // default signed-in user.
        var edit = (await HostFixture.ReadJsonAsync(await client.PostAsync($"dv/Product/{id}", null)))["data"];
        foreach (var data in new[] { detail, edit })
        {
            Assert.Equal(1001, (long)data["creator"]);
            Assert.Equal(["S", "M"], data["specs"].Select(s => (string)s["spec"]));
        }
    }

    [Fact]
    public async Task SaveInsertsAndUpdatesWithSpecs()
    {
        var client = await host.SignedInClientAsync();
        var firstId = await SaveAsync(client, "-first", 1);
        var id = await SaveAsync(client, "-save", 5, "S", "M");
        var saved = await GetAsync(client, id);
        Assert.True(id > firstId);
        Assert.Equal(1001, (long)saved["creator"]);
        Assert.True((DateTime)saved["createdAt"] > DateTime.Now.AddMinutes(-1));
        // A later save gets both a larger id and a larger sort than the earlier one.
        Assert.True((int)saved["sort"] > (int)(await GetAsync(client, firstId))["sort"]);

        // Another user updates: S renamed, M no longer sent, L added.
        var other = await host.SignedInClientAsync(new { id = 2002, account = "other" });
        var s = saved["specs"].First(spec => (string)spec["spec"] == "S");
        // The id goes as a string. S keeps its id under the new name S2, and L has no id, so it is
        // added. M is absent, so it is removed, and name is absent, so it is kept.
        var updated = await PostAsync(other, "dv/Product/save",
            new { id = id.ToString(), price = 6.5, specs = new object[] { new { id = (string)s["id"], spec = "S2" }, new { spec = "L" } } });
        Assert.Equal(id, (long)updated["data"]);

        var after = await GetAsync(client, id);
        Assert.Equal(6.5m, (decimal)after["price"]);
        Assert.Equal(run + "-save", (string)after["name"]);
        // The creator stays 1001 while modifier becomes the updating user's 2002.
        Assert.Equal((1001L, 2002L), ((long)after["creator"], (long)after["modifier"]));
        Assert.Equal((long)s["id"], (long)after["specs"].First(spec => (string)spec["spec"] == "S2")["id"]);
        Assert.Equal(["L", "S2"], after["specs"].Select(spec => (string)spec["spec"]).Order());

        // A user without an id saves with no creator.
        var noCreator = await SaveAsync(await host.SignedInClientAsync(new { account = "noid" }), "-noid", 1);
        Assert.Equal(JTokenType.Null, (await GetAsync(client, noCreator))["creator"].Type);
    }

    [Fact]
    public async Task BatchSaveSavesAllOrNothing()
    {
        var client = await host.SignedInClientAsync();
        var saved = await PostAsync(client, "dv/Product/batch/save", new { data = new object[] { new { name = run + "-b1", price = 1 }, new { name = run + "-b2", price = 2 } } });
        // data holds one entry per saved row.
        Assert.Equal(2, saved["data"].Count());

        // The second row fails (a price that is no number), so the first is rolled back; so is a product whose spec fails.
        var failed = await PostAsync(client, "dv/Product/batch/save", new { data = new object[] { new { name = run + "-b3", price = 1 }, new { name = run + "-b4", price = "abc" } } });
        Assert.NotEqual(200, (int)failed["code"]);
        // The product is fine, but its spec's creator is not a number, so neither row is kept.
        var failedSpec = await PostAsync(client, "dv/Product/save", new { name = run + "-b5", price = 1, specs = new[] { new { spec = "X", creator = "abc" } } });
        Assert.NotEqual(200, (int)failedSpec["code"]);
        var all = await PostAsync(client, "dv/Product/allList", new { c = Json(new[] { new { f = "name", o = "like", v = run + "%" } }) });
        // Only the first batch's two products exist, so the failed batch left nothing behind.
        Assert.Equal([run + "-b1", run + "-b2"], all["data"].Select(p => (string)p["name"]).Order());
    }

    [Fact]
    public async Task DeleteAndBatchDeleteRemoveProductsAndTheirSpecs()
    {
        var client = await host.SignedInClientAsync();
        var id = await SaveAsync(client, "-d1", 1, "S");
        var ids = new[] { await SaveAsync(client, "-d2", 1, "M"), await SaveAsync(client, "-d3", 1) };
        var specId = (long)(await GetAsync(client, id))["specs"][0]["id"];

        Assert.Equal(200, (int)(await HostFixture.ReadJsonAsync(await client.DeleteAsync($"dv/Product/{id}")))["code"]);
        // recId takes several ids joined with commas.
        Assert.Equal(200, (int)(await PostAsync(client, "dv/Product/batch/delete", new { recId = string.Join(",", ids) }))["code"]);

        var again = await HostFixture.ReadJsonAsync(await client.DeleteAsync($"dv/Product/{id}"));
        // Deleting an id that is already gone gives a failure message instead of success.
        Assert.StartsWith("删除失败！", (string)again["msg"]);
        // The spec of the first product and all specs of the batch-deleted products are gone from
        // example_product_spec.
        var specs = host.Services.GetService<SqlSugar.ISqlSugarClient>()!.Ado.GetInt(
            "SELECT COUNT(1) FROM example_product_spec WHERE id = @specId OR product_id IN (@a, @b)", new { specId, a = ids[0], b = ids[1] });
        Assert.Equal(0, specs);
        var all = await PostAsync(client, "dv/Product/allList", new { c = Json(new[] { new { f = "name", o = "like", v = run + "%" } }) });
        Assert.Empty(all["data"]);
    }

    [Fact]
    public async Task DisableAndEnableSetValid()
    {
        var client = await host.SignedInClientAsync();
        var id = await SaveAsync(client, "-valid", 1);
        Assert.Equal(200, (int)(await PostAsync(client, $"dv/Product/disable/{id}", new { }))["code"]);
        // Disable sets valid to 0, and enable sets it back to 1.
        Assert.Equal(0, (int)(await GetAsync(client, id))["valid"]);
        Assert.Equal(200, (int)(await PostAsync(client, $"dv/Product/enable/{id}", new { }))["code"]);
        Assert.Equal(1, (int)(await GetAsync(client, id))["valid"]);

        // A dataview whose key is named apart from its column.
        var dv = host.Services.GetRequiredService<DataviewService>();
        // This class has no constructor that creates DvItem's table, so the table is created here.
        host.Services.GetRequiredService<SqlSugar.ISqlSugarClient>().CodeFirst.InitTables<DvItem>();
        var itemId = dv.SaveData<DvItem>(new Dictionary<string, object> { ["code"] = run + "-key", ["qty"] = 5 });
        Assert.True(dv.DisableData<DvItemByKey>(itemId.ToString()));
        // Disabling through DvItemByKey sets the row's qty to 0, and enabling sets it to 1, so
        // that dataview's valid field lies on qty.
        Assert.Equal(0, dv.Queryable<DvItem>().SetPrimaryKeyValue(itemId).First<DvItem>()!.Qty);
        Assert.True(dv.EnableData<DvItemByKey>(itemId.ToString()));
        Assert.Equal(1, dv.Queryable<DvItem>().SetPrimaryKeyValue(itemId).First<DvItem>()!.Qty);
    }

    [Fact]
    public async Task ExportGivesAnXlsxOfTheExportColumns()
    {
        var client = await host.SignedInClientAsync();
        await SaveAsync(client, "-x1", 1.5m);
        await SaveAsync(client, "-x2", 2);
        // No direction is given, so price ascending puts x1 (1.5) before x2 (2).
        var response = await client.PostAsJsonAsync("dv/Product/export",
            new { c = Json(new[] { new { f = "name", o = "like", v = run + "%" } }), o = Json(new[] { new { f = "price" } }) });
        using var package = new ExcelPackage(new MemoryStream(await response.Content.ReadAsByteArrayAsync()));
        var sheet = package.Workbook.Worksheets.Single();
        var rows = Enumerable.Range(1, 3).Select(r => (sheet.Cells[r, 1].Text, sheet.Cells[r, 2].Text)).ToList();
        // Row 1 is the header and rows 2 and 3 the products, with prices shown to four decimals.
        Assert.Equal([("名称", "价格"), (run + "-x1", "1.5000"), (run + "-x2", "2.0000")], rows);
        // Only two export columns are written, so the third header cell is empty.
        Assert.Null(sheet.Cells[1, 3].Value);
    }
}
