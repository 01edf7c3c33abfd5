/*
 * Stores uploads as files in a directory built from the app base path and SaveRootPath. It returns
 * a URL-style access path under AccessRootPath and serves the same directory as a file provider.
 */
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;

namespace CALNELIA.AppCore.Support.StorageProvider;

/// <summary>
/// 本地文件存储：文件保存在 SaveRootPath 下，通过 AccessRootPath 访问
/// </summary>
public class LocalStorageProvider : AbsStorageProvider
{
    private PhysicalFileProvider FileProvider;

    /// <summary>
    /// 存储目录，与 UseMKAppCore 映射的目录相同
    /// </summary>
    private string RootFolder => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, Options.SaveRootPath));

    /// <summary>
    /// Created on first use, which also creates the directory; the root path is read from the
    /// options at that moment and then stays fixed.
    /// </summary>
    private PhysicalFileProvider Files => FileProvider ??= new PhysicalFileProvider(Directory.CreateDirectory(RootFolder).FullName);

    public override async Task<StorageResult> Save(Stream stream, string fileName)
    {
        // 只取文件名，文件不会写到存储目录之外
        fileName = Path.GetFileName(fileName);
        // Makes sure the directory exists even if the file provider has not been created yet.
        Directory.CreateDirectory(RootFolder);
        // File.Create overwrites any existing file with the same name.
        using (var fileStream = File.Create(Path.Combine(RootFolder, fileName)))
        {
            await stream.CopyToAsync(fileStream);
        }
        // Example: AccessRootPath /files/ and name "a b.png" give /files/a%20b.png.
        return new StorageResult
        {
            AccessPath = $"{Options.AccessRootPath.TrimEnd('/')}/{Uri.EscapeDataString(fileName)}"
        };
    }

    public override IFileInfo GetFileInfo(string subpath) => Files.GetFileInfo(subpath);

    public override IDirectoryContents GetDirectoryContents(string subpath) => Files.GetDirectoryContents(subpath);

    public override IChangeToken Watch(string filter) => Files.Watch(filter);
}
