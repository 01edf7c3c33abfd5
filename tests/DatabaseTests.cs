/*
 * Checks the SqlSugar layer against the test database using MySQL-dialect SQL: table migration,
 * the repository's Add and Update, the value converters and the SQL log files. DbItem is a sample
 * entity whose column attributes each have an effect that a test reads back from the table.
 * Migrate is called at the start of every test that touches t_db_item, so no test depends on
 * another running first. The services are taken from the shared host, so inserted rows stay in the
 * table between tests, and the assertions look rows up by their snowflake ids.
 */
using CALNELIA.AppCore.Converts;
using CALNELIA.AppCore.Database;
using CALNELIA.AppCore.Repositorys;
using CALNELIA.AppCore.Support.IdGenerator;
using CALNELIA.AppCore.Tests.DbEntities;
using Furion;
using Microsoft.Extensions.DependencyInjection;
using SqlSugar;

namespace CALNELIA.AppCore.Tests.DbEntities
{
#nullable enable
    /// <summary>A caller's entity: Id has no attribute (the migration's EntityService makes it the key), Note is a nullable reference.</summary>
    [SugarTable("t_db_item")]
    public class DbItem
    {
        public long Id { get; set; }
        [SugarColumn(ColumnName = "item_name", Length = 50)] public string Name { get; set; } = "";
        public string? Note { get; set; }
        /// <summary>
        /// created_at is filled in by the server on insert, so rows read back have a non-default
        /// time.
        /// </summary>
        [SugarColumn(ColumnName = "created_at", InsertServerTime = true)] public DateTime CreatedAt { get; set; }
        /// <summary>
        /// Leaving this out of inserts lets the column default 1 apply: a row added with Valid = 0
        /// reads back as 1.
        /// </summary>
        [SugarColumn(ColumnName = "valid", DefaultValue = "1", IsOnlyIgnoreInsert = true)] public int Valid { get; set; } = 1;
        /// <summary>
        /// Saved through BytesToJson as JSON text: ["红","blue"] is stored as exactly that string.
        /// </summary>
        [SugarColumn(ColumnName = "tags", SqlParameterDbType = typeof(BytesToJson))] public List<string> Tags { get; set; } = [];
        /// <summary>
        /// Saved through BytesToStringConvert and read back unchanged, including the non-ASCII
        /// text.
        /// </summary>
        [SugarColumn(ColumnName = "body", SqlParameterDbType = typeof(BytesToStringConvert))] public string Body { get; set; } = "";
    }
#nullable restore

    /// <summary>A caller's repository (registered as IDataRepository&lt;DbItem&gt; by the host, it is an ISingleton).</summary>
    public class DbItemRepository : DataRepository<DbItem>
    {
        /// <summary>
        /// Deleting and listing throw here. The tests use only the Add and Update inherited from
        /// DataRepository.
        /// </summary>
        public override DbItem Delete(DbItem entity) => throw new NotSupportedException();
        public override bool Delete(string id) => throw new NotSupportedException();
        public override List<DbItem> List() => throw new NotSupportedException();
        public override List<DbItem> TurnPageList(int pageNo, int pageSize, ref int totalRecCount) => throw new NotSupportedException();
    }
}

namespace CALNELIA.AppCore.Tests
{
    [Collection("host")]
    public class DatabaseTests(HostFixture host)
    {
        private readonly ISqlSugarClient db = host.Services.GetRequiredService<ISqlSugarClient>();
        private readonly IdGenerator ids = host.Services.GetRequiredService<IdGenerator>();

        /// <summary>
        /// Uses the connection settings under MkAppOptions:DBConnectionOptions and a callback that
        /// creates only DbItem's table.
        /// </summary>
        private static void Migrate() => AppDatabaseMigrations.Migration(App.GetConfig<ConnectionConfig>("MkAppOptions:DBConnectionOptions"),
            migrations => migrations.CreateTablesByType(typeof(DbItem)));

        [Fact]
        public void MigrationCreatesTheSugarTablesOfTheNamespace()
        {
            // The table is dropped first so that the migration builds it again and the column
            // rules reflect the current attributes.
            db.Ado.ExecuteCommand("DROP TABLE IF EXISTS `t_db_item`");
            Migrate();
            var columns = db.SqlQueryable<Dictionary<string, object>>("SELECT COLUMN_NAME, IS_NULLABLE, COLUMN_KEY FROM information_schema.COLUMNS " +
                "WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 't_db_item'").ToList()
                .ToDictionary(c => (string)c["COLUMN_NAME"], c => $"{c["IS_NULLABLE"]}/{c["COLUMN_KEY"]}");
            // Id becomes a NOT NULL primary key and the nullable Note becomes NULL. Name is stored
            // under its ColumnName item_name as NOT NULL with no key.
            Assert.Equal(("NO/PRI", "YES/", "NO/"), (columns["Id"], columns["Note"], columns["item_name"]));

            // Only [SugarTable] types of the given namespaces: not the repository beside it, nor tables of other namespaces.
            var found = new List<Type>();
            // The callback receives every type the call creates a table for, so found holds
            // exactly what was picked up in that namespace.
            DatabaseMigrationTools.CreateTablesByAssembly(typeof(DbItem).Assembly, [typeof(DbItem).Namespace], found.Add);
            Assert.Equal(new[] { typeof(DbItem) }, found);
        }

        [Fact]
        public void RepositoryAddsByTheColumnAttributesAndUpdatesOnlyMatchingRows()
        {
            Migrate();
            var repository = host.Services.GetRequiredService<IDataRepository<DbItem>>();
            // Two fresh snowflake ids keep these rows apart from rows left by other runs.
            var (a, b) = (ids.NextSnowflakeID(), ids.NextSnowflakeID());
            foreach (var id in new[] { a, b }) Assert.Equal(1, repository.Add(new DbItem { Id = id, Name = "item", Valid = 0 }));

            // The member-init expression sets only Note and Name, and the predicate limits the
            // update to row a, so 1 row is affected.
            Assert.Equal(1, repository.Update(it => new DbItem { Note = "changed", Name = "renamed" }, it => it.Id == a));
            var rows = db.SqlQueryable<DbItem>("SELECT * FROM `t_db_item`").ToList().ToDictionary(r => r.Id);
            Assert.Equal(("renamed", "changed"), (rows[a].Name, rows[a].Note));
            // Row b keeps its inserted name, and its Note is still null.
            Assert.Equal(("item", (string)null), (rows[b].Name, rows[b].Note));
            // valid is left out of the insert (the table default 1), created_at is the server's time.
            Assert.All(new[] { rows[a], rows[b] }, r => Assert.True(r.Valid == 1 && r.CreatedAt != default));
        }

        [Fact]
        public void ConvertersSaveAndReadTheirColumns()
        {
            Migrate();
            var id = ids.NextSnowflakeID();
            db.Insertable(new DbItem { Id = id, Tags = ["红", "blue"], Body = "正文 body" }).ExecuteCommand();

            // The raw column holds the JSON array with the non-ASCII item unescaped.
            Assert.Equal("[\"红\",\"blue\"]", db.Ado.GetString("SELECT `tags` FROM `t_db_item` WHERE `id` = @id", new { id }));
            var item = db.SqlQueryable<DbItem>("SELECT * FROM `t_db_item`").ToList().Single(r => r.Id == id);
            Assert.Equal(["红", "blue"], item.Tags);
            Assert.Equal("正文 body", item.Body);
        }

        [Fact]
        public async Task SqlStatementsAndFailedStatementsGoToTheSqlLogs()
        {
            // The test host runs with MkAppOptions:UseDebug (HostFixture); the logs are under the working directory.
            var marker = Guid.NewGuid().ToString("N");
            // The parameter value should appear in the information log as "marker : <value>".
            db.Ado.GetString("SELECT @marker", new { marker });
            // A table named after the marker does not exist, so the statement fails and should be
            // written to the error log with its SQL.
            Assert.ThrowsAny<Exception>(() => db.Ado.ExecuteCommand($"SELECT * FROM `t_db_missing_{marker}`"));

            var now = DateTime.UtcNow;
            // Joins all the day's files for a level under logs/sql/yyyy-MM by the UTC date.
            // FileShare.ReadWrite lets a file be read while the logger still has it open.
            string Logged(string level) => string.Concat(Directory.GetFiles($"logs/sql/{now:yyyy-MM}", $"{level}-{now:dd}*.log").Select(file =>
            {
                using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                return reader.ReadToEnd();
            }));
            // Waits at most 50 × 100 ms = 5 s for both markers to reach the files before
            // asserting.
            for (var i = 0; i < 50 && !(Logged("information").Contains(marker) && Logged("error").Contains(marker)); i++) await Task.Delay(100);
            Assert.Contains($"marker : {marker}", Logged("information"));
            Assert.Contains($"SQL: SELECT * FROM `t_db_missing_{marker}`", Logged("error"));
        }
    }
}
