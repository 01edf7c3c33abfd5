/*
 * Base class for storage backends that also act as file providers. It supplies header,
 * upload-extension and remote-host checks, each reading the storage options again on every access,
 * and leaves saving and the file-provider members to subclasses.
 */
using Furion;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;

namespace CALNELIA.AppCore.Support.StorageProvider;

/// <summary>
/// 文件存储服务基类
/// </summary>
public abstract class AbsStorageProvider : IStorageProvider
{
    /// <summary>
    /// 存储配置
    /// </summary>
    protected StorageOptions Options => App.GetOptions<StorageOptions>();

    /// <summary>
    /// 文件头两个字节的十进制文本，如 JPEG 为 255216；读取后流回到开头
    /// </summary>
    public string GetFileTypeMetaData(Stream stream)
    {
        stream.Position = 0;
        // ReadByte returns -1 at end of stream, so an empty stream gives "-1-1".
        string meta = $"{stream.ReadByte()}{stream.ReadByte()}";
        stream.Position = 0;
        return meta;
    }

    /// <summary>
    /// 上传文件的扩展名是否允许
    /// </summary>
    public bool IsAllowedExtension(IFormFile file)
    {
        // Example: photo.JPG gives JPG, which matches jpg in the allowed list because case is
        // ignored. A name with no extension is refused.
        string extension = Path.GetExtension(file.FileName).TrimStart('.');
        return !string.IsNullOrEmpty(extension)
            && Options.AllowedExtensions.Split(',', StringSplitOptions.TrimEntries).Contains(extension, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 代理与下载的远程地址是否允许：http(s) 地址，主机在 ProxyAllowedHosts 中
    /// </summary>
    public bool IsAllowedRemotePath(string path)
    {
        // Both scheme and host must match. A relative path or an ftp address fails before the host
        // list is checked.
        return Uri.TryCreate(path, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            && Options.ProxyAllowedHosts.Split(',', StringSplitOptions.TrimEntries).Contains(uri.Host, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 保存文件
    /// </summary>
    /// <param name="stream">文件内容</param>
    /// <param name="fileName">文件名</param>
    public abstract Task<StorageResult> Save(Stream stream, string fileName);

    public abstract IFileInfo GetFileInfo(string subpath);

    public abstract IDirectoryContents GetDirectoryContents(string subpath);

    public abstract IChangeToken Watch(string filter);
}
