namespace CALNELIA.AppCore.Authentication;


/// <summary>
/// 默认AppUser
/// </summary>
public class AppAuthUser:DefaultAuthUser
{
    
    /// <summary>
    /// 账号
    /// </summary>
    public string? Account { get; set; }
    /// <summary>
    /// 密码
    /// </summary>
    public string? Password { get; set; }
    /// <summary>
    /// 昵称
    /// </summary>
    public string? NickName { get; set; }
    /// <summary>
    /// 头像
    /// </summary>
    public string? Avatar { get; set; }
    /// <summary>
    /// 账户状态
    /// </summary>
    public string? Valid { get; set; }
}
