namespace CALNELIA.AppCore.Authentication;


/// <summary>
/// 默认授权对象
/// </summary>
public class DefaultAuthUser
{
    public long? Id { get; set; }
}
