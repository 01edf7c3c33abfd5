// Stand-in for SqlSugar: plain SQL execution on MySqlConnector, transactions per async flow, and the Aop hooks.
using System.Diagnostics;
using System.Text;
using MySqlConnector;

namespace SqlSugar;

/// <summary>
/// SQL 参数
/// </summary>
public class SugarParameter(string name, object value)
{
    public string ParameterName { get; set; } = name;
    public object Value { get; set; } = value;
}

/// <summary>
/// SQL 执行失败
/// </summary>
public class SqlSugarException(string message, Exception inner, string sql) : Exception(message, inner)
{
    public string Sql { get; } = sql;
    public override string ToString() => base.ToString() + Environment.NewLine + "SQL: " + Sql;
}

/// <summary>
/// 执行 SQL 的调用位置（跳过本程序集的栈帧）
/// </summary>
public class SugarStackTrace
{
    internal SugarStackTrace(StackTrace trace)
    {
        var frame = trace.GetFrames().FirstOrDefault(f => f.GetMethod()?.DeclaringType is { } t && t.Assembly != typeof(SugarStackTrace).Assembly);
        FirstFileName = frame?.GetFileName();
        FirstLine = frame?.GetFileLineNumber() ?? 0;
        FirstMethodName = frame?.GetMethod()?.Name;
    }

    public string FirstFileName { get; }
    public int FirstLine { get; }
    public string FirstMethodName { get; }
}

/// <summary>
/// 事件：每条语句执行后 OnLogExecuted，失败时 OnError，插入/更新后 DataExecuted(数据, 实体类型)
/// </summary>
public class AopProvider
{
    public Action<string, SugarParameter[]> OnLogExecuted { get; set; }
    public Action<SqlSugarException> OnError { get; set; }
    /// <summary>
    /// This stub passes only the entity type as the second argument, where SqlSugar passes a
    /// DataAfterModel that carries entity and column info.
    /// </summary>
    public Action<object, Type> DataExecuted { get; set; }
}

/// <summary>
/// 原生 SQL 与事务
/// </summary>
public class AdoProvider
{
    private sealed class Tran
    {
        public MySqlConnection Connection;
        public MySqlTransaction Transaction;
        public int Depth;
    }

    private readonly SqlSugarScope Db;
    private string ConnectionString;
    private readonly AsyncLocal<Tran> CurrentTran = new();
    private readonly AsyncLocal<TimeSpan> ExecutionTime = new();
    private readonly AsyncLocal<SugarStackTrace> StackTraceInfo = new();

    internal AdoProvider(SqlSugarScope db) => Db = db;

    /// <summary>当前流程最近一条语句的执行时长</summary>
    public TimeSpan SqlExecutionTime => ExecutionTime.Value;

    /// <summary>当前流程最近一条语句的调用位置</summary>
    public SugarStackTrace SqlStackTrace => StackTraceInfo.Value ?? new SugarStackTrace(new StackTrace());

    public int ExecuteCommand(string sql, params SugarParameter[] parameters) => Run(sql, parameters ?? [], cmd => cmd.ExecuteNonQuery());

    /// <summary>parameters：匿名对象、字典或 SugarParameter 列表</summary>
    public int ExecuteCommand(string sql, object parameters) => ExecuteCommand(sql, ToParameters(parameters));

    /// <summary>第一行第一列转为 int（无值为 0）</summary>
    public int GetInt(string sql, object parameters = null) =>
        Run(sql, ToParameters(parameters), cmd => cmd.ExecuteScalar() is { } v and not DBNull ? Convert.ToInt32(v) : 0);

    /// <summary>第一行第一列转为字符串（无值为 null）</summary>
    public string GetString(string sql, object parameters = null) =>
        Run(sql, ToParameters(parameters), cmd => cmd.ExecuteScalar() switch
        {
            null or DBNull => null,
            byte[] bytes => Encoding.UTF8.GetString(bytes),
            var v => Convert.ToString(v)
        });

    /// <summary>在当前异步流程开启事务（已开启时只计数）</summary>
    public void BeginTran()
    {
        if (CurrentTran.Value is { } tran)
        {
            tran.Depth++;
            return;
        }
        var conn = OpenConnection();
        CurrentTran.Value = new Tran { Connection = conn, Transaction = conn.BeginTransaction() };
    }

    public void CommitTran() => EndTran(true);

    public void RollbackTran() => EndTran(false);

    private void EndTran(bool commit)
    {
        var tran = CurrentTran.Value;
        if (tran == null || (commit && tran.Depth-- > 0)) return;
        CurrentTran.Value = null;
        try
        {
            if (commit) tran.Transaction.Commit();
            else tran.Transaction.Rollback();
        }
        finally
        {
            tran.Connection.Dispose();
        }
    }

    /// <summary>
    /// 从连接池取连接；tinyint(1) 按整数读出（不转 bool），与写入的 0/1 一致
    /// </summary>
    private MySqlConnection OpenConnection()
    {
        ConnectionString ??= new MySqlConnectionStringBuilder(Db.CurrentConnectionConfig.ConnectionString) { TreatTinyAsBoolean = false }.ConnectionString;
        // Every connection is a MySqlConnection, whatever database type the connection config
        // names, while SqlSugar picks its provider from that type.
        var conn = new MySqlConnection(ConnectionString);
        conn.Open();
        return conn;
    }

    /// <summary>
    /// 在当前事务的连接或连接池的新连接上执行，记录时长与调用位置，然后调用 Aop
    /// </summary>
    internal T Run<T>(string sql, SugarParameter[] parameters, Func<MySqlCommand, T> action)
    {
        var tran = CurrentTran.Value;
        var conn = tran?.Connection;
        var watch = Stopwatch.StartNew();
        T result;
        try
        {
            conn ??= OpenConnection();
            using var cmd = new MySqlCommand(sql, conn, tran?.Transaction);
            foreach (var p in parameters) cmd.Parameters.AddWithValue(p.ParameterName, p.Value ?? DBNull.Value);
            result = action(cmd);
        }
        catch (Exception e)
        {
            var ex = new SqlSugarException(e.Message, e, sql);
            Db.Aop.OnError?.Invoke(ex);
            throw ex;
        }
        finally
        {
            if (tran == null) conn?.Dispose();
        }
        ExecutionTime.Value = watch.Elapsed;
        if (Db.Aop.OnLogExecuted != null)
        {
            StackTraceInfo.Value = new SugarStackTrace(new StackTrace(true));
            Db.Aop.OnLogExecuted(sql, parameters);
        }
        return result;
    }

    internal static SugarParameter[] ToParameters(object parameters) => parameters switch
    {
        null => [],
        IEnumerable<SugarParameter> list => list.ToArray(),
        IDictionary<string, object> dict => dict.Select(kv => new SugarParameter(kv.Key, kv.Value)).ToArray(),
        _ => parameters.GetType().GetProperties().Select(p => new SugarParameter(p.Name, p.GetValue(parameters))).ToArray()
    };
}
