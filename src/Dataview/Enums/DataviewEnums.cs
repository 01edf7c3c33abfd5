namespace CALNELIA.AppCore.Dataview.Enums
{
    /// <summary>
    /// 聚合函数枚举
    /// </summary>
    public enum AggregateFuncEnum
    {
        /// <summary>
        /// 不存在函数
        /// </summary>
        NULL,

        /// <summary>
        /// 最大值
        /// </summary>
        MAX,

        /// <summary>
        /// 最小值
        /// </summary>
        MIN,

        /// <summary>
        /// 计数
        /// </summary>
        COUNT,

        /// <summary>
        /// 平均值
        /// </summary>
        AVG,

        /// <summary>
        /// 求和
        /// </summary>
        SUM,
    }

    /// <summary>
    /// 连接类型
    /// </summary>
    public enum JoinDVTypeEnum
    {
        /// <summary>
        /// 内连接
        /// </summary>
        INNER,
        /// <summary>
        /// 左连接
        /// </summary>
        LEFT,
        /// <summary>
        /// 右连接
        /// </summary>
        RIGHT,
        /// <summary>
        /// 等值连接
        /// </summary>
        JOIN,
    }
}
