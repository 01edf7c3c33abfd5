using System.Threading.Tasks;

namespace CALNELIA.AppCore.Support.EmailProvider
{
    /// <summary>
    /// 邮件发送服务
    /// </summary>
    public interface IEmailProvider
    {
        /// <summary>
        /// 发送邮件
        /// </summary>
        Task<EmailResult> Send(EmailFormData data);
    }
}
