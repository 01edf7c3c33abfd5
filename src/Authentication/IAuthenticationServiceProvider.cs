using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace CALNELIA.AppCore.Authentication
{
    /// <summary>
    /// 授权服务，用于Controller，Service操作登录用户授权信息
    /// </summary>
    public interface IAuthenticationServiceProvider
    {
        /// <summary>
        /// 获取访问令牌
        /// </summary>
        Task<string> GetToken(HttpContext httpContext = null);

        /// <summary>
        /// 获取刷新令牌
        /// </summary>
        string GetRefreshToken(HttpContext httpContext = null);

        /// <summary>
        /// 验证Token是否有效
        /// </summary>
        Task<bool> Validate(HttpContext httpContext);

        /// <summary>
        /// 登录验证
        /// </summary>
        Task<string> SignIn<UserT>(UserT user) where UserT : DefaultAuthUser;

        /// <summary>
        /// 登录验证同步版本
        /// </summary>
        string SignInSync<UserT>(UserT user) where UserT : DefaultAuthUser;

        /// <summary>
        /// 获取授权用户对象（包括：Furion.Authentication.AuthenticationJwtMiddleware用户信息解析）
        /// </summary>
        UserT GetAuthUser<UserT>() where UserT : DefaultAuthUser;

        /// <summary>
        /// 获取授权用户Id
        /// </summary>
        string GetAuthUserId();

        /// <summary>
        /// 退出登录，默认删除Cookie中的access-token
        /// </summary>
        Task Logout(HttpContext httpContext = null);

        /// <summary>
        /// 退出登录，默认删除Cookie中的access-token
        /// </summary>
        void LogoutSync(HttpContext httpContext = null);
    }
}
