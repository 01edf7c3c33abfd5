namespace CALNELIA.AppCore.Support.SmsProvider
{
    /// <summary>
    /// 短信发送服务
    /// </summary>
    public interface ISmsProvider
    {
        /// <summary>
        /// 发送短信
        /// </summary>
        SmsResult Send(SmsFormData data);
    }
}
