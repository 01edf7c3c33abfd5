// Stand-in for the Furion framework: text templates.
using System.Text;

namespace Furion.Templates;

public static class TP
{
    /// <summary>框起来的多行文本：标题、说明与各行</summary>
    public static string Wrapper(string title, string description, params string[] items)
    {
        var text = new StringBuilder();
        text.AppendLine($"┏━━━━━━━━━━━  {title} ━━━━━━━━━━━");
        text.AppendLine($"┣ {description}");
        text.AppendLine("┣");
        // Items are written as given. Furion also aligns items that start with a ##key##.
        foreach (var item in items) text.AppendLine($"┣ {item}");
        text.Append($"┗━━━━━━━━━━━  {title} ━━━━━━━━━━━");
        return text.ToString();
    }
}
