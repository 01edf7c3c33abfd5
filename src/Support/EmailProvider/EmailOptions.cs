/*
 * Binds SMTP settings and default sender credentials from the MkAppOptions:EmailOptions
 * configuration section. PostConfigure fills host, sender name, address and password only where
 * each is null, so configured values are kept. OnListener copies the host, port and sender fields
 * from the incoming instance into this one; the timeout, AppKey, AppSecret and Region are not
 * copied.
 */
using Furion.ConfigurableOptions;
using Microsoft.Extensions.Configuration;

namespace CALNELIA.AppCore.Support.EmailProvider;
/// <summary>
/// 邮件配置
/// </summary>
[OptionsSettings("MkAppOptions:EmailOptions")]
public class EmailOptions:  IConfigurableOptionsListener<EmailOptions>
{
    /// <summary>
    /// SMTP服务器地址
    /// </summary>
    public String? Host { get; set; }
    /// <summary>
    /// SMTP服务器端口
    /// </summary>
    public int Port { get; set; } = 465;
    /// <summary>
    /// 默认的发件人姓名
    /// </summary>
    public String? DefaultSenderName { get; set; }
    /// <summary>
    /// 默认的发件人邮箱
    /// </summary>
    public String? DefaultSenderAddress { get; set; }
    /// <summary>
    /// 默认的发件人密码
    /// </summary>
    public String? DefaultSenderPassword { get; set; }
    /// <summary>
    /// 默认的发件人代理超时时间
    /// </summary>
    public int DefaultSenderTimeout { get; set; } = 5000;

    public String? AppKey { get; set; }
    public String? AppSecret { get; set; }
    public String? Region { get; set; }
        
    public void OnListener(EmailOptions options, IConfiguration configuration)
    {
        Host = options.Host;
        Port = options.Port;
        DefaultSenderName = options.DefaultSenderName;
        DefaultSenderAddress = options.DefaultSenderAddress;
        DefaultSenderPassword = options.DefaultSenderPassword;
    }

    public void PostConfigure(EmailOptions options, IConfiguration configuration)
    {
        options.Host ??= "smtp.exmail.qq.com";
        options.DefaultSenderName ??= "示例发件人";
        options.DefaultSenderAddress ??= "sender@mail.example";
        options.DefaultSenderPassword ??= "YOUR_SENDER_PASSWORD";
    }
}
