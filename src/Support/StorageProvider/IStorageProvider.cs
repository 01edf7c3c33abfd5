using Microsoft.Extensions.FileProviders;

namespace CALNELIA.AppCore.Support.StorageProvider;

/// <summary>
/// 文件存储服务，同时作为存储目录的文件提供程序
/// </summary>
public interface IStorageProvider : IFileProvider
{
}
