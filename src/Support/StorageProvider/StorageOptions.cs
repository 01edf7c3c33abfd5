using Furion.ConfigurableOptions;

namespace CALNELIA.AppCore.Support.StorageProvider;

/// <summary>
/// 文件存储配置
/// </summary>
[OptionsSettings("MkAppOptions:StorageOptions")]
public class StorageOptions
{
    /// <summary>
    /// 文件保存根目录（相对于程序目录）
    /// </summary>
    public string SaveRootPath { get; set; } = "uploads";

    /// <summary>
    /// 文件访问根路径，如 /uploads 或 https://cdn.example.com/uploads
    /// </summary>
    public string AccessRootPath { get; set; } = "/uploads";

    /// <summary>
    /// 允许上传的文件扩展名，逗号分隔
    /// </summary>
    public string AllowedExtensions { get; set; } = "jpg,jpeg,png,gif,bmp,webp,pdf,txt,doc,docx,xls,xlsx,ppt,pptx,zip,rar,7z,mp3,mp4";

    /// <summary>
    /// 代理与下载接口允许访问的主机名，逗号分隔；为空时不允许访问任何地址
    /// </summary>
    public string ProxyAllowedHosts { get; set; } = "";
}
