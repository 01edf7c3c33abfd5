using System.Collections.Generic;
using System.Threading.Tasks;
using SqlSugar;

namespace CALNELIA.AppCore.Dataview.Extras
{
    /// <summary>
    /// 查询结果数据二次处理方法
    /// </summary>
    public interface IDvAfterSelectFilter<TDv> where TDv : class, new()
    {
        /// <summary>
        /// 执行
        /// </summary>
        Task AfterSelectHandler(List<TDv> result, ISqlSugarClient dbClient);
    }
}
