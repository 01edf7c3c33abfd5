/*
 * Declares an empty view base type over BaseEntity, adding no members.
 */
using CALNELIA.AppCore.Database;
using SqlSugar;

namespace CALNELIA.AppCore.Dataview
{
    /// <summary>
    /// 基础视图类
    /// </summary>
    public class BaseDataview : BaseEntity
    {
        public BaseDataview() { }
    }
}
