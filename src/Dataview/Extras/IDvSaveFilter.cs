/*
 * Pre-save hook that works on the raw field dictionary rather than a typed view, with the insert
 * flag and the database client.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SqlSugar;

namespace CALNELIA.AppCore.Dataview.Extras
{
    /// <summary>
    /// 保存前数据过滤器（可修改将要保存的数据）
    /// </summary>
    public interface IDvSaveFilter<TDv> where TDv : class, new()
    {
        Task SaveHandler(bool hasInsertOperation, Dictionary<string, object> data, ISqlSugarClient dbClient);
    }
}
