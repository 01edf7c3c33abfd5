/*
 * Result of a send; only status "0" counts as success.
 */
namespace CALNELIA.AppCore.Support.EmailProvider;

public class EmailResult
{
    public String Status { get; set; } = "0";
    public String? Msg { get; set; }

    public bool IsSuccess()
    {
        return Status == "0";
    }
}
