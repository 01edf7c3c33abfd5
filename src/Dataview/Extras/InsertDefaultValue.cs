namespace CALNELIA.AppCore.Dataview.Extras;

/// <summary>
/// 新增数据时的默认值（InsertDefaultValueAttribute 以 Args 构造该类型并取其值）
/// 默认取第一个参数，子类可重写 GetValue
/// </summary>
public class InsertDefaultValue
{
    /// <summary>
    /// 构造参数
    /// </summary>
    protected object?[] Args { get; }

    public InsertDefaultValue(params object?[] args)
    {
        Args = args ?? [];
    }

    /// <summary>
    /// 取得默认值
    /// </summary>
    public virtual object? GetValue() => Args.Length > 0 ? Args[0] : null;
}
