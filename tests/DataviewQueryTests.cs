/*
 * Every test saves its own rows through DataviewService.SaveData with codes that start with this
 * instance's run value. Because xUnit builds a new instance per test, like filters on that prefix
 * ignore rows from other tests and runs. The constructor creates DvItem's table before any save.
 * The tests then read back through Queryable chains and compare the rows, or compare the SQL text
 * that DataviewMapper builds from parsed QueryConditionGroup and OrderByCondition JSON. One test
 * goes over HTTP to the DvItemLocked routes with a signed-in client.
 */
using CALNELIA.AppCore.Database;
using CALNELIA.AppCore.Dataview;
using CALNELIA.AppCore.Dataview.Conditions;
using CALNELIA.AppCore.Dataview.Mappers;
using CALNELIA.AppCore.Tests.Dataviews;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using SqlSugar;

namespace CALNELIA.AppCore.Tests;

/// <summary>
/// DataviewService and DVQueryable from code, on the test-only dataviews in tests/Dataviews (tables t_dv_*).
/// </summary>
[Collection("host")]
public class DataviewQueryTests
{
    private readonly HostFixture host;
    private readonly ISqlSugarClient db;
    private readonly DataviewService dv;
    /// <summary>
    /// "q" plus the first 8 hex digits of a GUID.
    /// </summary>
    private readonly string run = "q" + Guid.NewGuid().ToString("N")[..8];

    public DataviewQueryTests(HostFixture host)
    {
        this.host = host;
        db = host.Services.GetRequiredService<ISqlSugarClient>();
        dv = host.Services.GetRequiredService<DataviewService>();
        new AppDatabaseMigrations(db).CreateTablesByType(typeof(DvItem));
    }

    /// <summary>
    /// Code and grp get the run prefix, and grp is left out entirely when null. Returns the new
    /// row's id.
    /// </summary>
    private long Save(string code, int qty, string grp = null, string userId = null)
    {
        var data = new Dictionary<string, object> { ["code"] = run + code, ["qty"] = qty };
        if (grp != null) data["grp"] = run + grp;
        return dv.SaveData<DvItem>(data, userId);
    }

    [Fact]
    public void QueryableBuildsConditionsOrderPagesAndColumns()
    {
        Save("a", 1, "g1");
        Save("b", 2, "g1");
        Save("c", 3, "g2");
        // Trace: like run% matches all four rows, and qty = 1 or grp = run g2 keeps a, c and h.
        // With h filtered out, qty descending gives c (3), then a (1).
        Save("h", 1, "hidden"); // left out by the select filter
        // code like run% and (qty = 1 or grp = g2), qty descending
        var query = dv.Queryable<DvItem>().AddWhere("Code", "like", run + "%")
            .AddWhereGroup(g => g.AddWhere("qty", "1").AddOrWhere("Grp", "=", run + "g2")).AddOrderBy("Qty", OrderEnum.DESC);
        // Field names match whatever their case. The two-argument AddWhere("qty", "1") compares
        // for equality.
        Assert.Equal([run + "c", run + "a"], query.List<DvItem>().Select(i => i.Code));

        var total = 0;
        // Page 2 of size 1 is the second match, a, and total is the full count of 2, not the page
        // size.
        Assert.Equal(run + "a", query.Paging(2, 1).PageList<DvItem>(ref total).Single().Code);
        Assert.Equal(2, total);
        Assert.Equal(run + "c", query.First<DvItem>()!.Code);

        // dv_t0 is the main table's alias. With a raw select list, the row is a dictionary holding
        // only the aliased column.
        var row = dv.Queryable<DvItem>().AddWhere("code", run + "b").OnlyMainView().Select("`dv_t0`.`qty` AS `Qty`").First();
        Assert.Equal(["Qty"], row.Keys);
        Assert.Equal(2, Convert.ToInt32(row["Qty"]));
    }

    [Fact]
    public void JoinExpressionAndAggregateColumns()
    {
        var a = Save("a", 1, "x");
        Save("b", 2, "x");
        Save("c", 5, "y");
        Save("d", 2, "x");
        db.Insertable(new DvTag { Id = SnowFlakeSingle.Instance.NextId(), ItemId = a, Label = run + "red" }).ExecuteCommand();

        Assert.Equal(run + "a", dv.Queryable<DvItemTag>().AddWhere("Label", run + "red").List<DvItemTag>().Single().Code);
        // DoubleQty is qty * 2: a = 2, b = 4, d = 4 and c = 10, so only c is above 4.
        var doubled = dv.Queryable<DvItem>().AddWhere("Code", "like", run + "%").AddWhere("DoubleQty", ">", "4").List<DvItem>().Single();
        Assert.Equal((run + "c", 10), (doubled.Code, doubled.DoubleQty));

        var total = 0;
        var stats = dv.Queryable<DvItemStat>().AddWhere("Grp", "like", run + "%").AddOrderBy("Grp").PageList<DvItemStat>(ref total);
        // Grouped by grp: x has a, b and d, so 1 + 2 + 2 = 5 from 3 rows, and y has c with 5 from
        // 1 row.
        Assert.Equal([(run + "x", 5m, 3L), (run + "y", 5m, 1L)], stats.Select(s => (s.Grp, s.Total, s.Count)));
        Assert.Equal(2, total); // the groups, not the first group's rows
    }

    [Fact]
    public void LogicalDeleteMarksTheRowAndItsUniqueCodeAndHidesIt()
    {
        var id = Save("del", 1);
        // The second argument is the user id, which lands in modifier as 9.
        Assert.True(dv.DeleteByMainTableRecId<DvItem>(id.ToString(), "9"));

        var row = db.SqlQueryable<Dictionary<string, object>>("SELECT code, is_delete, modifier FROM t_dv_item WHERE id = @id", new { id }).ToList().Single();
        // The row stays but is marked deleted, and "-mkdel" plus the id is appended to its code,
        // so the prefixed code can be used again.
        Assert.Equal(($"{run}del-mkdel{id}", 1, 9L), ((string)row["code"], Convert.ToInt32(row["is_delete"]), (long)row["modifier"]));
        Assert.Null(dv.Queryable<DvItem>().SetPrimaryKeyValue(id).First<DvItem>()); // hidden by DefaultQueryWhere
    }

    [Fact]
    public void TreeLoadsChildrenFromItself()
    {
        // The root is saved with a null parentId.
        long Node(string name, long? parentId) =>
            dv.SaveData<DvNode>(new Dictionary<string, object> { ["name"] = run + name, ["parentId"] = parentId! });
        var root = Node("root", null);
        var child = Node("child", root);
        Node("leaf", child);
        Node("other", root);

        var tree = dv.Queryable<DvNode>().AddWhere("Id", root.ToString()).First<DvNode>()!;
        // Children are loaded recursively from the same table: child carries leaf, and other has
        // none.
        Assert.Equal([run + "child", run + "other"], tree.Children.Select(n => n.Name));
        Assert.Equal(run + "leaf", tree.Children[0].Children.Single().Name);
        Assert.Empty(tree.Children[1].Children);
        Assert.Equal("node", tree.Kind);

        // Children given from code as dictionaries without a sort: saved, each after the one before.
        var parent = dv.SaveData<DvNode>(new Dictionary<string, object> { ["name"] = run + "parent", ["children"] = new List<Dictionary<string, object>>
            { new() { ["name"] = run + "c1" }, new() { ["name"] = run + "c2" } } });
        var children = dv.Queryable<DvNode>().AddWhere("Id", parent.ToString()).First<DvNode>()!.Children;
        // Sort numbers follow the list order, 1 and 2. The result is ordered by name only because
        // the test does not check the load order.
        Assert.Equal([(run + "c1", 1), (run + "c2", 2)], children.Select(n => (n.Name, n.Sort)).OrderBy(n => n.Name));
    }

    [Fact]
    public void TheSixFiltersRunAtTheirPoints()
    {
        // Calls is static and shared, so it is cleared before counting. The collection keeps other
        // tests from adding to it meanwhile.
        DvItemFilters.Calls.Clear();
        var id = Save("f", 1);
        // An update that sends only id and qty, so the save filter sees False and an empty code.
        dv.SaveData<DvItem>(new Dictionary<string, object> { ["id"] = id, ["qty"] = 2 });
        var item = dv.Queryable<DvItem>().AddWhere("Id", id.ToString()).First<DvItem>()!;
        dv.DeleteByMainTableRecId<DvItem>(id.ToString());

        Assert.Equal("filled", item.Grp); // set by the save filter
        // Order: insert (save, then afterSave with qty 1), update (qty 2), one select with its
        // afterSelect, then delete and afterDelete with the id.
        Assert.Equal([$"save True {run}f", $"afterSave True {run}f 1", "save False ", "afterSave False  2", "select",
            $"afterSelect {run}f", $"delete {id}", $"afterDelete {id}"], DvItemFilters.Calls);
    }

    [Fact]
    public async Task DisallowedCallsAreRefused()
    {
        var id = Save("locked", 1);
        var client = await host.SignedInClientAsync();
        // Every route of the DvItemLocked dataview, reads as well as writes. Each must answer with
        // the invalid-access message.
        var calls = new (HttpMethod method, string path, string body)[]
        {
            (HttpMethod.Post, "list", "{}"), (HttpMethod.Post, "allList", "{}"), (HttpMethod.Get, $"{id}", null), (HttpMethod.Post, $"{id}", null),
            (HttpMethod.Post, "save", "{\"code\":\"x\"}"), (HttpMethod.Post, "save", $"{{\"id\":\"{id}\",\"qty\":5}}"),
            (HttpMethod.Post, "batch/save", "{\"data\":[{\"code\":\"x\"}]}"), (HttpMethod.Delete, $"{id}", null),
            (HttpMethod.Post, "batch/delete", $"{{\"recId\":\"{id}\"}}"), (HttpMethod.Post, $"disable/{id}", null),
            (HttpMethod.Post, $"enable/{id}", null), (HttpMethod.Post, "export", "{}"),
        };
        foreach (var (method, path, body) in calls)
        {
            var request = new HttpRequestMessage(method, "dv/DvItemLocked/" + path);
            if (body != null) request.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
            var result = await HostFixture.ReadJsonAsync(await client.SendAsync(request));
            Assert.StartsWith("Invalid access 无效访问！", (string)result["msg"]);
        }
        var item = dv.Queryable<DvItem>().SetPrimaryKeyValue(id).First<DvItem>()!;
        // The row is as it was saved: not deleted, and qty still 1.
        Assert.Equal((0, 1), (item.IsDelete, item.Qty));
    }

    [Fact]
    public void ConditionsAndOrderBecomeSql()
    {
        var mapper = DataviewMapper.Build<DvItem>();
        var json = new JArray(
            Where("qty", "=", "1"), "and", Where("qty", "!=", "2"), "or", Where("qty", "<>", "3"), "AND", Where("qty", ">", "4"), "and",
            Where("qty", "<", "5"), "and", Where("qty", ">=", "6"), "and", Where("qty", "<=", "7"), "and", Where("code", "like", "%o'k%"), "and",
            Where("code", "not  like", "b%"), "and", new JArray(Where("qty", "in", "(1,2)"), "or", Where("qty", "not in", "3")), "and",
            Where("grp", "is", "null"), "and", Where("grp", "is not", "null"), "and", Where("DoubleQty", "is", "not null"), "and",
            Where("grp", "is null", "x"), "and", Where("grp", "is not null", "null"));
        const string q = "`dv_t0`.`qty`", c = "`dv_t0`.`code`", g = "`dv_t0`.`grp`";
        Assert.Equal($"({q} = '1' and {q} != '2' or {q} <> '3' AND {q} > '4' and {q} < '5' and {q} >= '6' and {q} <= '7' and {c} like '%o''k%' and " +
            $"{c} not like 'b%' and ({q} in ('1','2') or {q} not in ('3')) and {g} is null and {g} is not null and `dv_t0`.`qty` * 2 is not null and {g} is null and {g} is not null)",
            mapper.ConditionToString(QueryConditionGroup.Parse(json.ToString())));

        // Unknown operators and fields are dropped together with the and/or they leave dangling; so are empty groups.
        var dropped = new JArray(Where("qty", "~", "1"), "and", Where("qty", ">", "1"), "or", Where("nope", "=", "1"), "and", new JArray(),
            "or", Where("qty", "<", "9"), "and", Where("qty", "; drop", "1"));
        Assert.Equal($"({q} > '1' or {q} < '9')", mapper.ConditionToString(QueryConditionGroup.Parse(dropped.ToString())));
        // Builder calls write AND and OR in capitals. The unknown field inside the group is
        // dropped without breaking it.
        Assert.Equal($"({q} > '1' OR ({c} = 'a' AND {g} = 'b'))", mapper.ConditionToString(
            new QueryConditionGroup().AddWhere("Qty", ">", "1").AddOrWhereGroup(w => w.AddWhere("code", "a").AddWhere("nope", "x").AddWhere("grp", "b"))));

        // "desc" becomes DESC, a missing direction becomes ASC, and the unknown field is skipped.
        // Terms are joined with " , ".
        Assert.Equal($"{q} DESC , {c} ASC", mapper.ConditionToString(OrderByCondition.Parse("[{\"f\":\"qty\",\"n\":\"desc\"},{\"f\":\"nope\"},{\"f\":\"code\"}]")));
    }

    private static JObject Where(string f, string o, string v) => new() { ["f"] = f, ["o"] = o, ["v"] = v };
}
