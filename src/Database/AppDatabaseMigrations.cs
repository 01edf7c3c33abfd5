/*
 * Creates or updates database tables from entity classes through SqlSugar's code-first API.
 * Migration builds a SqlSugarScope whose entity service makes any property named id (in any
 * casing) the primary key and turns nullable non-key properties into nullable columns. It then
 * hands a migrator bound to that scope to the caller's action. CreateTablesByType reduces a type
 * to its assembly and namespace and delegates to CreateTablesByAssembly, which initializes a table
 * for each type in the listed namespaces that carries SugarTable.
 */
using SqlSugar;
using System.Reflection;

namespace CALNELIA.AppCore.Database;

/// <summary>
/// Sqlsugar迁移
/// </summary>
/// <param name="db"></param>
public class AppDatabaseMigrations(ISqlSugarClient db)
{
    public ISqlSugarClient DbClient = db;

    /// <summary>
    /// 按类型迁移
    /// </summary>
    /// <param name="classType"></param>
    public void CreateTablesByType(Type classType)
    {
        var getAssembly = Assembly.GetAssembly(classType);
        if (getAssembly != null && classType.Namespace != null)
        {
            // Only the namespace is passed on, so every SugarTable class in that namespace is
            // migrated, not just classType.
            CreateTablesByAssembly(getAssembly, [classType.Namespace]);
        }
        else
        {
            Console.WriteLine("未能找到迁移对象：{0}", classType.Namespace);
        }
    }

    /// <summary>
    /// 按程序程序集、命名空间迁移
    /// </summary>
    /// <param name="assembly"></param>
    /// <param name="namespaceList"></param>
    public void CreateTablesByAssembly(Assembly assembly, string[] namespaceList)
    {
        var assemblyTypes = assembly?.GetTypes();
        if (assemblyTypes != null)
        {
            foreach (var itemType in assemblyTypes)
            {
                // The namespace match is exact, so classes in sub-namespaces are not included.
                if (namespaceList.Contains(itemType.Namespace) && itemType.GetCustomAttribute<SugarTable>() != null)
                {
                    DbClient.CodeFirst.InitTables(itemType);
                    Console.WriteLine($"{itemType.FullName} ： " + "migration ok");
                }
            }
        }
    }

    /// <summary>
    /// 执行迁移
    /// </summary>
    /// <param name="config"></param>
    /// <param name="action"></param>
    public static void Migration(
        ConnectionConfig config,
        Action<AppDatabaseMigrations> action)
    {
        var scope = new SqlSugarScope(config, db =>
        {
            db.CurrentConnectionConfig.ConfigureExternalServices = new ConfigureExternalServices()
            {

                EntityService = (t, column) =>
                {
                    if (column.PropertyName.ToLower() == "id")
                    {
                        column.IsPrimarykey = true;
                    }
                    // The key check runs first, so a property already made primary key by the id
                    // rule never becomes nullable; for other properties, string? gives a nullable
                    // column and string a not-null one.
                    if (!column.IsPrimarykey && new NullabilityInfoContext()
                    .Create(t).WriteState is NullabilityState.Nullable)
                    {
                        column.IsNullable = true;
                    }
                }
            };
            db.Aop.OnError = ex =>
            {
                Console.WriteLine("SQL ERR {0}", ex);
            };
        });
        // The scope is used only inside the action; the caller does all its table creation there.
        action(new AppDatabaseMigrations(scope));
    }
}
