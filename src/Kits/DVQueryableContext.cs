using CALNELIA.AppCore.Dataview.Tools;

namespace CALNELIA.AppCore.Kits;

/// <summary>
/// 视图查询上下文（子视图查询时记录上级与顶级查询）
/// </summary>
public class DVQueryableContext
{
    /// <summary>
    /// 当前查询
    /// </summary>
    public DVQueryable Dvq { get; }

    /// <summary>
    /// 上级查询上下文
    /// </summary>
    public DVQueryableContext? Parent { get; }

    /// <summary>
    /// 顶级查询上下文（顶级查询自身为 null）
    /// </summary>
    public DVQueryableContext? Root { get; }

    public DVQueryableContext(DVQueryable dvq, DVQueryableContext? parent)
    {
        Dvq = dvq;
        Parent = parent;
        Root = parent?.Root ?? parent;
    }
}
