/*
 * Holds connection settings for an Amazon S3-compatible store: the endpoint URL, the access and
 * secret keys, the bucket name and whether to connect over HTTP. Every string defaults to empty
 * and UseHttp defaults to true.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Furion.Logging.Extensions;
using Microsoft.Extensions.FileProviders;
using System.Runtime.Intrinsics.X86;
using static System.Net.WebRequestMethods;

namespace CALNELIA.AppCore.Support.StorageProvider
{
    public class StorageS3Options
    {
        /// <summary>
        /// 您的Amazon S3端点URL
        /// </summary>
        public string ServiceURL { get; set; } = "";

        /// <summary>
        /// 您的AWS访问密钥
        /// </summary>
        public string AccessKey { get; set; } ="";

        /// <summary>
        /// 您的AWS密钥
        /// </summary>
        public string SecretKey { get; set; } = "";

        /// <summary>
        /// 您的存储桶名称
        /// </summary>
        public string BucketName { get; set; } = "" ;

        /// <summary>
        /// 是否使用Http连接
        /// </summary>
        public bool UseHttp { get; set; } = true;
    }
}
