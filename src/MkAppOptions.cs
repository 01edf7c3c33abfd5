/*
 * Holds the settings bound from the MkAppOptions configuration section. These are the app key, the
 * debug switch, the cookie and short-token flags, and the request signature settings: the allowed
 * clock difference in seconds and the header names for the signature, client ID and timestamp.
 * Property initialisers supply the value when a key is absent. OnListener copies values onto this
 * instance when configuration changes.
 */
using Furion;
using Furion.ConfigurableOptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using SqlSugar;
using System.Security.Cryptography;
namespace CALNELIA.AppCore
{
    /// <summary>
    /// UseDebug also decides in AddMKAppCore whether SQL statements and their timings are written
    /// to the SQL log files.
    /// </summary>
    [OptionsSettings("MkAppOptions")]
    public class MkAppOptions : IConfigurableOptionsListener<MkAppOptions>
    {
        /// <summary>
        /// 应用端密钥
        /// </summary>
        public string AppKey { get; set; } = "YOUR_APP_KEY";

        /// <summary>
        /// 是否启用调试模式
        /// 
        /// false 生产环境应关闭该选项
        /// </summary>
        public bool UseDebug { get; set; } = false;


        /// <summary>
        /// api 返回是否使用cookie保存
        /// </summary>
        public bool UseCookieAuth { get; set; } = true;


        /// <summary>
        /// 短AuthToken
        /// </summary>
        public bool UseShortAuthToken { get; set; } = true;
        /// <summary>
        /// 是否启用请求验证
        /// </summary>
        public bool UseRequestVerification { get; set; } = true;
        /// <summary>
        /// 请求签名时间错差，单位秒 默认 5分钟
        /// </summary>
        public int RequestSignExpiresIn { get; set; } = 5 * 60;

        /// <summary>
        /// 用于检测请求是否经过验证的 Header 键
        /// </summary>
        public string RequestSignAttrName { get; set; } = "Mk-Request-Sign";
        /// <summary>
        /// 请求客户端ID
        /// </summary>
        public string RequestClientIdAttrName { get; set; } = "Mk-Request-Client-Id";
        /// <summary>
        /// 请求时间
        /// </summary>
        public string RequestDateTimeAttrName { get; set; } = "Mk-Request-Timestamp";




        /// <summary>
        /// Copies the new values one property at a time, so any property not assigned here keeps
        /// the value it had when first bound.
        /// </summary>
        public void OnListener(MkAppOptions options, Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            AppKey = options.AppKey;
            UseDebug = options.UseDebug;
            UseRequestVerification = options.UseRequestVerification;
            RequestSignExpiresIn = options.RequestSignExpiresIn;
            RequestSignAttrName = options.RequestSignAttrName;
            RequestClientIdAttrName = options.RequestClientIdAttrName;
            RequestDateTimeAttrName = options.RequestDateTimeAttrName;
            UseCookieAuth = options.UseCookieAuth;
            UseShortAuthToken = options.UseShortAuthToken;
        }

        public void PostConfigure(MkAppOptions options, Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
        }
    }


}
