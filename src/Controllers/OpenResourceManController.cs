/*
 * Serves the open static-resource endpoints. The upload actions validate content and save it
 * through the injected storage provider, returning its access path. Proxy and download fetch a
 * remote address only after the provider approves it, using one static HttpClient that never
 * follows redirects. Upload errors come back as failure results, while rejected addresses throw a
 * friendly exception.
 */
using Furion.FriendlyException;
using Furion.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using CALNELIA.AppCore.ApiResult;
using CALNELIA.AppCore.Support.StorageProvider;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace CALNELIA.AppCore.Controllers
{
    /// <summary>
    /// 公共访问资源管理
    /// </summary>
    [DynamicApiController]
    [ApiDescriptionSettings("MKOpen"), Route("/mk/api/open/static")] //默认开放
    public class OpenResourceManController
    {
        //文件存储服务
        AbsStorageProvider StorageProvider;

        //代理与下载共用的 HttpClient（不跟随重定向），连接得以复用
        private static readonly HttpClient RemoteHttpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        /// <summary>
        /// The storage provider comes from dependency injection and does type detection, extension
        /// and path checks, and saving.
        /// </summary>
        public OpenResourceManController(AbsStorageProvider storageProvider)
        {
            StorageProvider = storageProvider;
        }


        /// <summary>
        /// 上传Base64
        /// </summary>
        [HttpPost("base64image/upload")]
        [RequestSizeLimit(5000000)]
        public async Task<ApiResult<dynamic>> Base64imageUpload([FromBody] string fileBase64,string clientFileName)
        {
            // Accepts bare Base64 or a data URL: for "data:image/png;base64,AAAA" only the text
            // after the 8-character marker, "AAAA", is kept.
            if (fileBase64.Contains(";base64,"))
            {
                fileBase64 = fileBase64.Substring(fileBase64.IndexOf(";base64,") + 8);
            }
            // Invalid Base64 makes Convert.FromBase64String throw here, outside the try block
            // below.
            Stream fileStream = new MemoryStream(Convert.FromBase64String(fileBase64));
            string fileTypeMeta = StorageProvider.GetFileTypeMetaData(fileStream);
            string fileExdName = "unkwon";
            // Only the four type signatures matched below map to an extension; anything else stays
            // "unkwon" and is rejected by the allow-list check.
            if (fileTypeMeta == "7173")
            {
                fileExdName = "gif"; //GIF

            }
            else if (fileTypeMeta == "255216")
            {
                fileExdName = "jpg"; //jpeg
            }
            else if (fileTypeMeta == "13780")
            {
                fileExdName = "png"; //png
            }
            else if (fileTypeMeta == "6677")
            {
                fileExdName = "bmp"; //bmp
            }
            else
            {
                fileExdName = "unkwon";
            }
            if (!new string[] { "jpg", "png", "gif", "bmp" }.Contains(fileExdName))
            {
                return ApiResult<dynamic>.Failure("上传图片不合法！");
            }

            try
            {
                // With no name given, a 32-hex-digit GUID plus the detected extension is used; a
                // supplied name goes to the provider unchanged.
                if (string.IsNullOrEmpty(clientFileName)) clientFileName = $"{Guid.NewGuid().ToString("N")}.{fileExdName}";
                StorageResult result = await StorageProvider.Save(fileStream, clientFileName);
                return ApiResult<dynamic>.OK(new
                {
                    url = result.AccessPath
                });
            }
            catch (Exception)
            {
                return ApiResult<dynamic>.Failure("上传图片失败！");
            }
        }


        [HttpPost("file/upload")]
        [RequestSizeLimit(100000000)]
        public async Task<ApiResult<dynamic>> FileUpload(IFormFile file,[FromForm] string isRandomFileName)
        {
            // 允许上传格式
            if (!StorageProvider.IsAllowedExtension(file))
            {
                return ApiResult<dynamic>.Failure("上传文件不合法！");
            }

            try
            {
                string fileName = file.FileName;
                // A random name is the default: "1" or a missing value renames "report.pdf" to a
                // GUID ending in ".pdf", and any other value keeps the client's name.
                if(isRandomFileName == "1" || string.IsNullOrEmpty(isRandomFileName))
                    fileName = $"{Guid.NewGuid().ToString("N")}{Path.GetExtension(file.FileName)}";

               
                StorageResult result = await StorageProvider.Save(file.OpenReadStream(), fileName);
                return ApiResult<dynamic>.OK(new
                {
                    url = result.AccessPath
                });
            }
            catch (Exception)
            {
                return ApiResult<dynamic>.Failure("上传文件失败！");
            }
        }

        [HttpGet("proxy")]
        public async Task<Stream> imageProxy([FromQuery] string path)
        {
            // No request is made until the provider approves the address; otherwise a friendly
            // exception ends the request.
            if (!StorageProvider.IsAllowedRemotePath(path)) throw Oops.Bah("访问地址不合法！");
            // 使用 HttpClient 获取远程图片（不跟随重定向，只访问允许的主机）
            return await RemoteHttpClient.GetStreamAsync(path);
        }


        /// <summary>
        /// NonUnify keeps this response out of the unified result wrapper, so the client receives
        /// the raw file bytes.
        /// </summary>
        [HttpGet("download")]
        [NonUnify]
        public async Task<IActionResult> download([FromQuery] string path)
        {
            if (!StorageProvider.IsAllowedRemotePath(path)) throw Oops.Bah("访问地址不合法！");
            // 获取文件内容（不跟随重定向，只访问允许的主机）
            byte[] fileBytes = await RemoteHttpClient.GetByteArrayAsync(path);

            // 设置文件名
            string fileName = Path.GetFileName(path);

            if (string.IsNullOrWhiteSpace(fileName)) fileName = $"{Guid.NewGuid().ToString("N")}.unkwon";

            // 返回文件内容
            return new FileContentResult(fileBytes, "application/octet-stream")
            {
                FileDownloadName = fileName
            };
        }
    }
}
