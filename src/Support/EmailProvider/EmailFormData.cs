/*
 * Carries a message's subject, recipients, template code with parameters, and body content.
 */
namespace CALNELIA.AppCore.Support.EmailProvider;

public class EmailFormData
{
    public String Subject { get; set; }
    public String Email { get; set; }
    public String[] Emails { get; set; }
    public String TemplateCode { get; set; }
    public object? TemplateParams { get; set; }
    public String Content { get; set; }
}
