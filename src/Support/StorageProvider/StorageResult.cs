namespace CALNELIA.AppCore.Support.StorageProvider;

/// <summary>
/// 文件保存结果
/// </summary>
public class StorageResult
{
    /// <summary>
    /// 文件访问地址
    /// </summary>
    public string AccessPath { get; set; }
}
