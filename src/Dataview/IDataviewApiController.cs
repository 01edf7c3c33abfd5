namespace CALNELIA.AppCore.Dataview
{
    /// <summary>
    /// Dataview 控制器标记
    /// </summary>
    public interface IDataviewApiController
    {
    }
}
