using System.Threading.Tasks;
using CALNELIA.AppCore.Dataview.Tools;
using SqlSugar;

namespace CALNELIA.AppCore.Dataview.Extras
{
    /// <summary>
    /// 查询前过滤器（可追加查询条件）
    /// </summary>
    public interface IDvSelectFilter<T> where T : class, new()
    {
        /// <summary>
        /// 执行
        /// </summary>
        Task BeforeSelectHandler(DVQueryable dvq, ISqlSugarClient dbClient);
    }
}
