namespace CALNELIA.AppCore.Authentication;

/// <summary>
/// 默认授权模块服务商类
/// </summary>
public class DefaultAuthenticationServiceProvider : AbsAuthenticationServiceProvider
{
}
