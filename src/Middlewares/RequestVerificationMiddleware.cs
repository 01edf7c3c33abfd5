/*
 * Checks request signatures when the options turn verification on, and otherwise passes every
 * request straight through. Query parameters, then JSON-object or form body fields, then a
 * client-id header and a sign value are gathered into one dictionary. The timestamp is checked
 * against a window around the current time. CreateSign then recomputes the expected signature from
 * the same dictionary. A match calls the next middleware. A failure logs a warning and writes a
 * JSON ApiResult whose Code is 403. The JSON body is buffered and rewound so the next middleware
 * can still read it.
 */
using Furion;
using Furion.DataEncryption;
using Furion.Templates;
using Mapster;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CALNELIA.AppCore.ApiResult;
using CALNELIA.AppCore.Support;

namespace CALNELIA.AppCore.Middlewares;

/// <summary>
/// 请求签名验证中间件
/// 通过签名效验请求合法性
/// </summary>
public class RequestVerificationMiddleware
{
    /// <summary>
    /// The next middleware delegate, invoked only when verification passes or is disabled.
    /// </summary>
    private readonly RequestDelegate NextFunc;

    private readonly ILogger Logger;

    //框架配置
    private readonly MkAppOptions AppOptions;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="next"></param>
    /// <param name="logger"></param>
    public RequestVerificationMiddleware(RequestDelegate next, ILoggerFactory logger)
    {
        NextFunc = next;
        Logger = logger.CreateLogger("MKRequestVerification");
        // Options are fetched once when the middleware is built and are shared by every request.
        AppOptions = App.GetOptions<MkAppOptions>()!;
    }

    /// <summary>
    /// 创建签名
    /// </summary>
    /// <param name="paramList"></param>
    /// <returns></returns>
    public string CreateSign(Dictionary<string, string> paramList)
    {
        // The signature ignores insertion order because the keys are sorted first.
        string[] keys = paramList.Keys.ToArray();

        string sign = "";
        // Ordinal sorting compares character codes, not culture rules, so "Zeta" sorts before
        // "alpha"; clients must sort the same way.
        Array.Sort(keys, string.CompareOrdinal);

        foreach (var key in keys)
        {
            var value = paramList[key];
            // Empty values and the sign itself are left out, so a client must drop them too, e.g.
            // {a=1, b="", sign=x} signs only "a=1".
            if (!string.IsNullOrEmpty(value) && key != "sign")
            {
                if (!string.IsNullOrEmpty(sign))
                {
                    sign += "&";
                }
                sign += key + "=" + value;
            }
        }

        // Example: {b=2, a=1} gives "a=1&b=2", which is Base64-encoded, joined with "#" and the
        // app key, and then MD5-hashed into lowercase text.
        sign = sign.EncodeBase64() + "#" + AppOptions.AppKey;
        sign = MD5Encryption.Encrypt(sign, false, false).ToLower();
        return sign;
    }

    /// <summary>
    /// 管道中间件
    /// </summary>
    /// <param name="context"></param>
    public async Task InvokeAsync(HttpContext context)
    {
        // Starts true so requests pass untouched when verification is turned off.
        bool verificationResult = true;

        //日志内容
        string logInfo = "";
        //错误信息
        string errorInfo = "";

        #region 签名验签逻辑
        //判断请求签名:有效的情况下对请求的合法性进行验证
        if (AppOptions.UseRequestVerification)
        {
            // Once verification is enabled, the request is refused unless every check below
            // succeeds.
            verificationResult = false;

            //获取请求签名字段
            Dictionary<string, string> paramList = new Dictionary<string, string>();

            //获取请求方法 以判断参数获取方式
            var requestMethod = context.Request.Method;

            //获取uri get 参数
            foreach (var field in context.Request.Query)
            {
                // A repeated query key arrives as several values, and StringValues.ToString joins
                // them with commas, e.g. "a=1&a=2" becomes "1,2".
                paramList.Add(field.Key, field.Value.ToString());
            }

            //应用Json BODY 请求与FORM 请求处理获取body参数
            if (requestMethod.ToLower() != "get")
            {
                // 判断 Json 提交方式:先判断再处理, 不然body 会丢失(post,delete)
                if (context.Request.HasJsonContentType())
                {
                    //请求数据 转换 json字符串，取出所有参数
                    context.Request.EnableBuffering();
                    // Buffering must be enabled before this read; rewinding to position 0
                    // afterwards lets downstream model binding read the same body.
                    var stream = new StreamReader(context.Request.Body);
                    var bodyData = stream.ReadToEndAsync().GetAwaiter().GetResult();
                    context.Request.Body.Position = 0;

                    //json 解析：只有 JSON 对象的字段参与签名，数组或无效的 JSON 不带参数
                    Dictionary<string, object>? bodyJsonData = null;
                    try
                    {
                        // DateParseHandling.None keeps date-like strings as their raw text, so
                        // they sign exactly as sent.
                        bodyJsonData = JsonConvert.DeserializeObject<Dictionary<string, object>>(bodyData, new JsonSerializerSettings
                        {
                            DateParseHandling = DateParseHandling.None
                        });
                    }
                    catch (JsonException)
                    {
                    }
                    if (bodyJsonData != null && bodyJsonData.Count > 0)
                    {
                        foreach (var field in bodyJsonData)
                        {
                            // Nested objects and arrays are re-serialized as compact JSON, so the
                            // client must sign that compact form.
                            if (field.Value != null && (field.Value.GetType().Equals(typeof(JArray)) || field.Value.GetType().Equals(typeof(JObject))))
                            {
                                paramList[field.Key] = JsonConvert.SerializeObject(field.Value);
                            }
                            else
                            {
                                // Primitive values use ToString, so a JSON true becomes "True". A
                                // JSON null becomes "", which CreateSign then skips.
                                paramList[field.Key] = field.Value?.ToString() ?? "";
                            }
                        }
                    }
                }
                else if (context.Request.HasFormContentType)
                {
                    //form 参数
                    foreach (var formField in context.Request.Form)
                    {
                        // Indexer assignment lets a form field replace a query parameter with the
                        // same name instead of throwing.
                        paramList[formField.Key] = formField.Value.ToString();
                    }
                }
            }

            //请求clientId
            string? mkClientId = context.Request.Headers[AppOptions.RequestClientIdAttrName];
            if (!string.IsNullOrEmpty(mkClientId))
            {
                // The header value is stored under the lowercased header name and overrides any
                // parameter with that key.
                paramList[AppOptions.RequestClientIdAttrName.ToLower()] = mkClientId;
            }

            //签名参数
            string signAttrName = "sign";
            // A sign parameter from the query or body takes precedence over the sign header.
            if (!paramList.ContainsKey(signAttrName))
            {
                string? sign = context.Request.Headers[AppOptions.RequestSignAttrName];
                string signPrefix = "sign:";
                if (!string.IsNullOrEmpty(sign))
                {
                    if (sign.StartsWith(signPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        // The prefix is matched case-insensitively, so "Sign: abc" becomes "abc".
                        sign = sign.Substring(signPrefix.Length).Trim();
                    }

                    paramList.Add(signAttrName, sign);
                }
            }

            //签名
            string signValue = paramList.ContainsKey("sign") && paramList["sign"] != null ? paramList["sign"]! : "";
            string signTimestamp = (paramList.ContainsKey("timestamp") && paramList["timestamp"] != null) ? paramList["timestamp"]! : "";

            //计算出来的签名
            string computedSign = "";
            // Milliseconds, so the client's timestamp must also be in Unix milliseconds.
            long timestamp = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            //是否有签名
            if (!string.IsNullOrEmpty(signValue))
            {
                // Both bounds form a symmetric window. With RequestSignExpiresIn = 300, a
                // timestamp up to 300000 ms before or after now is accepted.
                if (!string.IsNullOrEmpty(signTimestamp))
                {
                    //验证签名是否超时
                    if (long.TryParse(signTimestamp, out long requestTimestamp)
                        && timestamp <= requestTimestamp + AppOptions.RequestSignExpiresIn * 1000
                        && requestTimestamp <= timestamp + AppOptions.RequestSignExpiresIn * 1000)
                    {
                        //生成签名
                        computedSign = CreateSign(paramList);

                        // FixedTimeEquals takes the same time wherever the bytes differ, and it
                        // returns false when the lengths differ.
                        if (CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(computedSign), Encoding.UTF8.GetBytes(signValue)))
                        {
                            verificationResult = true;
                        }
                        else
                        {
                            errorInfo = "签名错误";
                        }
                    }
                    else
                    {
                        errorInfo = "签名超时";
                    }
                }
                else
                {
                    errorInfo = "请求错误,无签名参数";
                }
            }
            else
            {
                errorInfo = "请求错误,无签名参数";
            }

            //验证失败时 写日志
            if (!verificationResult)
            {
                // The log entry records the received and computed signatures and both times, so a
                // mismatch or clock skew can be diagnosed.
                logInfo = TP.Wrapper(
                    "示例平台-请求签名拦截", errorInfo,
                    new string[]{
                        "##请求签名## " + signValue,
                        "##计算签名## " + computedSign,
                        "##请求时间## " + signTimestamp,
                        "##当前时间## " + timestamp,
                        "##参数清单## " + paramList.ToString()
                    }
                );
            }
        }
        #endregion

        //验证结果:执行管道内下一个中间件 否则 抛出异常
        if (verificationResult)
        {
            // The next middleware runs only here, so a failed request never reaches the endpoint.
            await NextFunc(context);
        }
        else
        {
            if(!string.IsNullOrEmpty(logInfo))
            {
                //记录日志
                Logger.LogWarning(logInfo);
            }

            //写入验签失败结果
            await context.Response.WriteAsJsonAsync(new ApiResult<object>()
            {
                Code = StatusCodes.Status403Forbidden,
                Msg = "拒绝访问"
            }, App.GetOptions<JsonOptions>()?.JsonSerializerOptions);
        }

    }

}
