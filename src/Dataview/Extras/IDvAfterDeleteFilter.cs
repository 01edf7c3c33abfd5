using System.Collections.Generic;
using System.Threading.Tasks;
using SqlSugar;

namespace CALNELIA.AppCore.Dataview.Extras
{
    /// <summary>
    /// 删除后过滤器
    /// </summary>
    public interface IDvAfterDeleteFilter<TDv> where TDv : class, new()
    {
        /// <summary>
        /// 删除后处理
        /// </summary>
        Task AfterDeleteHandler(List<TDv> result, ISqlSugarClient dbClient);
    }
}
