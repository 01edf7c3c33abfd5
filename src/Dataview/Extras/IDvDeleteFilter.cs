using System.Collections.Generic;
using System.Threading.Tasks;
using SqlSugar;

namespace CALNELIA.AppCore.Dataview.Extras
{
    /// <summary>
    /// 删除过滤器
    /// </summary>
    public interface IDvDeleteFilter<TDv> where TDv : class, new()
    {
        /// <summary>
        /// 删除处理
        /// </summary>
        Task DeleteHandler(List<TDv> result,ISqlSugarClient dbClient);
    }
}
