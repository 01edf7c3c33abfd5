namespace CALNELIA.AppCore.Dataview.Conditions
{
    /// <summary>
    /// 排序方式
    /// </summary>
    public enum OrderEnum
    {
        /// <summary>
        /// 升序
        /// </summary>
        ASC,
        /// <summary>
        /// 降序
        /// </summary>
        DESC
    }
}
