namespace CALNELIA.AppCore.Support.VerificationCodeProvider;

/// <summary>
/// 验证码服务
/// </summary>
public class HybridVerificationProvider
{
}
