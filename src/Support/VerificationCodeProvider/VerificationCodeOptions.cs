using Furion.ConfigurableOptions;

namespace CALNELIA.AppCore.Support.VerificationCodeProvider;

/// <summary>
/// 验证码配置
/// </summary>
[OptionsSettings("MkAppOptions:VerificationCodeOptions")]
public class VerificationCodeOptions
{
}
