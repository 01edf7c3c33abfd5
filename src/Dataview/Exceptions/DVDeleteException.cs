/*
 * Defines one base delete exception and three subclasses with fixed messages. Callers can catch
 * every delete failure together or a single kind.
 */
namespace CALNELIA.AppCore.Dataview.Exceptions;

/// <summary>
/// 视图删除异常
/// </summary>
public class DVDeleteException : Exception
{
    /// <summary>
    /// The message is the only payload; no inner exception is kept.
    /// </summary>
    public DVDeleteException(string message) : base(message) { }
}

/// <summary>
/// 没有可删除的数据
/// </summary>
public class DVDeleteNoDataException : DVDeleteException
{
    public DVDeleteNoDataException() : base("删除失败！无数据") { }
}

/// <summary>
/// 删除条件不明确（无条件）
/// </summary>
public class DVDeleteAmbiguousDataException : DVDeleteException
{
    public DVDeleteAmbiguousDataException() : base("删除失败！删除条件不明确") { }
}

/// <summary>
/// 存在依赖数据，无法删除
/// </summary>
public class DVDeletePresenceDependentDataException : DVDeleteException
{
    public DVDeletePresenceDependentDataException() : base("删除失败！存在依赖数据") { }
}
