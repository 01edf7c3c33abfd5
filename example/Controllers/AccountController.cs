/*
 * Provides sign-in, current-user, admin-only and logout endpoints under api/account, each handing
 * off to the injected authentication provider. The posted user, including its role names, goes to
 * SignIn exactly as received.
 */
using CALNELIA.AppCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace CALNELIA.AppCore.Example.Controllers;

/// <summary>
/// 登录用户：角色写入 RoleNames 声明
/// </summary>
public class ExampleUser : AppAuthUser
{
    /// <summary>
    /// Defaults to an empty array when the request body leaves the field out, so a user with no
    /// roles never has a null list.
    /// </summary>
    public string[] RoleNames { get; set; } = [];
}

/// <summary>
/// 登录、当前用户、管理员接口、退出。校验账号密码是应用自己的事，这里直接采用传入的账号和角色。
/// </summary>
[ApiController, Route("api/account")]
public class AccountController(IAuthenticationServiceProvider auth) : ControllerBase
{
    [HttpPost("signin")]
    public async Task<string> SignIn(ExampleUser user) => await auth.SignIn(user);

    [Authorize, HttpGet("me")]
    public object Me() => new { user = auth.GetAuthUser<ExampleUser>(), id = auth.GetAuthUserId() };

    [Authorize(Roles = "admin"), HttpGet("admin")]
    public string Admin() => "admin";

    [Authorize, HttpPost("logout")]
    public async Task Logout() => await auth.Logout();
}
