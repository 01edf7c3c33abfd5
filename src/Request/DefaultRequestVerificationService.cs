namespace CALNELIA.AppCore.Request;

/// <summary>
/// 接口请求验证服务
/// </summary>
public class DefaultRequestVerificationService
{
}
