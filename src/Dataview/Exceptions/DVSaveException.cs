/*
 * Defines a save exception that can wrap a cause, plus a no-data subtype with a fixed message.
 */
namespace CALNELIA.AppCore.Dataview.Exceptions;

/// <summary>
/// 视图保存异常
/// </summary>
public class DVSaveException : Exception
{
    public DVSaveException(string message, Exception? innerException = null) : base(message, innerException) { }
}

/// <summary>
/// 保存时无数据
/// </summary>
public class DVSaveNoDataException : DVSaveException
{
    public DVSaveNoDataException() : base("保存失败！无数据") { }
}
