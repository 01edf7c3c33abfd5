// Stand-in for SqlSugar: SqlQueryable, Insertable and Updateable, with simple expression trees turned into parameterised SQL.
using System.Linq.Expressions;
using MySqlConnector;

namespace SqlSugar;

/// <summary>
/// SQL 查询
/// </summary>
public class QueryableProvider<T>
{
    private readonly SqlSugarScope Db;
    private readonly string Sql;
    private readonly SugarParameter[] Parameters;

    internal QueryableProvider(SqlSugarScope db, string sql, SugarParameter[] parameters)
    {
        Db = db;
        Sql = sql;
        Parameters = parameters;
    }

    public List<T> ToList() => Db.Ado.Run(Sql, Parameters, cmd =>
    {
        using var reader = cmd.ExecuteReader();
        return EntityInfo.ReadRows<T>(reader);
    });
}

/// <summary>
/// 插入：字典按键插入；实体按 SugarColumn 插入（跳过 IsIgnore、IsOnlyIgnoreInsert、IsIdentity，InsertServerTime 取 NOW()）
/// </summary>
public class InsertableProvider<T> where T : class
{
    private readonly SqlSugarScope Db;
    private readonly T Data;
    private string TableName = EntityInfo.TableName(typeof(T));

    internal InsertableProvider(SqlSugarScope db, T data)
    {
        Db = db;
        Data = data;
    }

    public InsertableProvider<T> AS(string tableName)
    {
        TableName = tableName;
        return this;
    }

    public int ExecuteCommand() => Execute(cmd => cmd.ExecuteNonQuery());

    /// <summary>插入并返回自增主键</summary>
    public long ExecuteReturnIdentity() => Execute(cmd =>
    {
        // This gives the id as a long. In SqlSugar, ExecuteReturnIdentity returns int, and
        // ExecuteReturnBigIdentity is the one that returns long.
        cmd.ExecuteNonQuery();
        return cmd.LastInsertedId;
    });

    private TResult Execute<TResult>(Func<MySqlCommand, TResult> action)
    {
        var sql = new SqlBuilder<T>();
        var names = new List<string>();
        var values = new List<string>();
        if (Data is IDictionary<string, object> dict)
        {
            foreach (var kv in dict)
            {
                names.Add(kv.Key);
                values.Add(sql.AddParameter(kv.Value));
            }
        }
        else
        {
            foreach (var col in EntityInfo.Columns(typeof(T)).Where(c => !c.Attr.IsIgnore && !c.Attr.IsOnlyIgnoreInsert && !c.Attr.IsIdentity))
            {
                names.Add(col.Name);
                values.Add(col.Attr.InsertServerTime ? "NOW()" : sql.AddParameter(col.Property.GetValue(Data), col));
            }
        }
        var result = Db.Ado.Run($"INSERT INTO {EntityInfo.Quote(TableName)} ({string.Join(",", names.Select(EntityInfo.Quote))}) VALUES ({string.Join(",", values)})",
            sql.Parameters.ToArray(), action);
        Db.Aop.DataExecuted?.Invoke(Data, typeof(T));
        return result;
    }
}

/// <summary>
/// 更新：字典按 WhereColumns 指定的键更新其余列；实体表按 Where 与 SetColumns 表达式更新
/// </summary>
public class UpdateableProvider<T> where T : class
{
    private readonly SqlSugarScope Db;
    private readonly T Data;
    private string TableName = EntityInfo.TableName(typeof(T));
    private string WhereColumn;
    private readonly SqlBuilder<T> Sql = new();
    private readonly List<string> Sets = new();
    private readonly List<string> Wheres = new();

    internal UpdateableProvider(SqlSugarScope db, T data)
    {
        Db = db;
        Data = data;
    }

    public UpdateableProvider<T> AS(string tableName)
    {
        TableName = tableName;
        return this;
    }

    /// <summary>字典中作为条件的列（键名不区分大小写）</summary>
    public UpdateableProvider<T> WhereColumns(string columnName)
    {
        WhereColumn = columnName;
        return this;
    }

    public UpdateableProvider<T> Where(Expression<Func<T, bool>> predicate)
    {
        Wheres.Add(Sql.Translate(predicate.Body));
        return this;
    }

    /// <summary>it => new T { A = …, B = … }：IsIgnore、IsOnlyIgnoreUpdate 的列跳过，UpdateServerTime 的列取 NOW()</summary>
    public UpdateableProvider<T> SetColumns(Expression<Func<T, T>> columns)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var bind in ((MemberInitExpression)columns.Body).Bindings.OfType<MemberAssignment>())
        {
            var col = EntityInfo.Column(typeof(T), bind.Member.Name);
            if (col?.Attr.IsIgnore == true || col?.Attr.IsOnlyIgnoreUpdate == true) continue;
            var name = col?.Name ?? bind.Member.Name;
            names.Add(name);
            Sets.Add($"{EntityInfo.Quote(name)}={(SqlBuilder<T>.HasParameter(bind.Expression) ? Sql.Translate(bind.Expression) : Sql.AddParameter(SqlBuilder<T>.Evaluate(bind.Expression), col))}");
        }
        foreach (var col in EntityInfo.Columns(typeof(T)).Where(c => c.Attr.UpdateServerTime && !c.Attr.IsIgnore && !names.Contains(c.Name)))
        {
            Sets.Add($"{EntityInfo.Quote(col.Name)}=NOW()");
        }
        return this;
    }

    public int ExecuteCommand()
    {
        if (Data is IDictionary<string, object> dict)
        {
            var key = dict.Keys.FirstOrDefault(k => string.Equals(k, WhereColumn, StringComparison.OrdinalIgnoreCase));
            foreach (var kv in dict.Where(kv => kv.Key != key)) Sets.Add($"{EntityInfo.Quote(kv.Key)}={Sql.AddParameter(kv.Value)}");
            Wheres.Add($"{EntityInfo.Quote(WhereColumn)}={Sql.AddParameter(key == null ? null : dict[key])}");
        }
        var where = Wheres.Count > 0 ? " WHERE " + string.Join(" AND ", Wheres) : "";
        var result = Db.Ado.Run($"UPDATE {EntityInfo.Quote(TableName)} SET {string.Join(",", Sets)}{where}", Sql.Parameters.ToArray(), cmd => cmd.ExecuteNonQuery());
        Db.Aop.DataExecuted?.Invoke(Data, typeof(T));
        return result;
    }
}

/// <summary>
/// 参数与表达式（==、!=、&lt;、&gt;、&lt;=、&gt;=、&amp;&amp;、||、!、+ - * /；与 null 比较为 IS [NOT] NULL）转 SQL；
/// 不含 lambda 参数的部分（常量、捕获的变量）求值后作为参数
/// </summary>
internal sealed class SqlBuilder<T>
{
    private static readonly Dictionary<ExpressionType, string> Operators = new()
    {
        [ExpressionType.AndAlso] = "AND", [ExpressionType.OrElse] = "OR",
        [ExpressionType.Equal] = "=", [ExpressionType.NotEqual] = "<>",
        [ExpressionType.LessThan] = "<", [ExpressionType.GreaterThan] = ">",
        [ExpressionType.LessThanOrEqual] = "<=", [ExpressionType.GreaterThanOrEqual] = ">=",
        [ExpressionType.Add] = "+", [ExpressionType.Subtract] = "-",
        [ExpressionType.Multiply] = "*", [ExpressionType.Divide] = "/",
    };

    public readonly List<SugarParameter> Parameters = new();

    /// <summary>加一个参数，返回参数名；列有转换器时由转换器生成</summary>
    public string AddParameter(object value, EntityColumn col = null)
    {
        var p = col?.Converter != null ? col.ToParameter(value, Parameters.Count) : new SugarParameter("@p" + Parameters.Count, value);
        Parameters.Add(p);
        return p.ParameterName;
    }

    public string Translate(Expression e)
    {
        switch (e)
        {
            case BinaryExpression b when Operators.TryGetValue(b.NodeType, out var op):
                if (b.NodeType is ExpressionType.Equal or ExpressionType.NotEqual)
                {
                    var (column, other) = HasParameter(b.Right) ? (b.Right, b.Left) : (b.Left, b.Right);
                    if (!HasParameter(other) && Evaluate(other) == null)
                        return $"({Translate(column)} IS {(b.NodeType == ExpressionType.NotEqual ? "NOT " : "")}NULL)";
                }
                return $"({Translate(b.Left)} {op} {Translate(b.Right)})";
            case UnaryExpression { NodeType: ExpressionType.Not } u:
                return $"(NOT {Translate(u.Operand)})";
            case UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked } u when HasParameter(u):
                return Translate(u.Operand);
            case MemberExpression { Expression: ParameterExpression } m:
                return EntityInfo.Quote(EntityInfo.Column(typeof(T), m.Member.Name)?.Name ?? m.Member.Name);
            case MemberExpression { Member.Name: "Value" } m when HasParameter(m) && Nullable.GetUnderlyingType(m.Expression!.Type) != null:
                return Translate(m.Expression);
            default:
                // Method calls on a column, such as it.Name.Contains(x), end up here and throw
                // NotSupportedException. SqlSugar translates many of these calls, for example
                // Contains to LIKE.
                if (HasParameter(e)) throw new NotSupportedException("Expression not supported: " + e);
                return AddParameter(Evaluate(e));
        }
    }

    public static object Evaluate(Expression e) => e is ConstantExpression c ? c.Value : Expression.Lambda(e).Compile().DynamicInvoke();

    public static bool HasParameter(Expression e)
    {
        var finder = new ParameterFinder();
        finder.Visit(e);
        return finder.Found;
    }

    private sealed class ParameterFinder : ExpressionVisitor
    {
        public bool Found;

        protected override Expression VisitParameter(ParameterExpression node)
        {
            Found = true;
            return node;
        }
    }
}
