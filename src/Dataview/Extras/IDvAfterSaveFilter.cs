/*
 * Post-save hook that gets the saved view object, whether an insert took place, and the database
 * client.
 */
using System.Threading.Tasks;
using SqlSugar;

namespace CALNELIA.AppCore.Dataview.Extras
{
    /// <summary>
    /// 保存数据过滤器
    /// </summary>
    public interface IDvAfterSaveFilter<in TDv> where TDv : class, new()
    {
        Task AfterSaveHandler(bool hasInsertOperation, TDv data, ISqlSugarClient dbClient);
    }
}
