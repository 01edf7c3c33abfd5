namespace CALNELIA.AppCore.Support.RedeemCodeProvider;

/// <summary>
/// 兑换码服务
/// </summary>
public interface IRedeemCodeProvider
{
    /// <summary>
    /// 创建兑换码
    /// </summary>
    /// <param name="groupId">分组</param>
    /// <param name="codeCount">数量</param>
    /// <param name="codeLen">兑换码长度，最短12位</param>
    /// <param name="codeIndex">起始序号</param>
    /// <param name="password">密钥</param>
    List<string> Create(byte groupId, int codeCount, int codeLen = 12, int codeIndex = 0, string password = "YOUR_REDEEM_CODE_PASSWORD");

    /// <summary>
    /// 验证兑换码
    /// </summary>
    bool Verify(string code, string password = "YOUR_REDEEM_CODE_PASSWORD");
}
