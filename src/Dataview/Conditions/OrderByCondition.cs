/*
 * Holds sort instructions as a JSON array of objects, each with a field name under f and a
 * direction under n, built by Push or parsed from JSON text. ToConditionString maps each field
 * through a caller-supplied function to a SQL expression, appends the direction, and joins the
 * entries with commas. Entries with an empty field, or whose mapping returns empty, are left out.
 */
using Furion.Logging;
using CALNELIA.AppCore.Support;
using Newtonsoft.Json.Linq;

namespace CALNELIA.AppCore.Dataview.Conditions;

/// <summary>
/// 排序条件
/// </summary>
public class OrderByCondition : JArray
{
    public static OrderByCondition Parse(string json)
    {
        var jArray = Newtonsoft.Json.Linq.JArray.Parse(json);
        var result = new OrderByCondition();
        foreach (var item in jArray)
        {
            result.Add(item);
        }
        return result;
    }

    /// <summary>
    /// 推入
    /// </summary>
    /// <param name="fieldName"></param>
    /// <param name="sort"></param>
    /// <returns></returns>
    public OrderByCondition Push(string fieldName, OrderEnum sort = OrderEnum.ASC)
    {
        this.Add(new JObject
        {
            ["f"] = fieldName,
            ["n"] = Enum.GetName(sort),
        });
        return this;
    }

    /// <summary>
    /// 转成条件字符串
    /// </summary>
    /// <param name="processAction"></param>
    /// <returns></returns>
    public string? ToConditionString(Func<string, string> processAction)
    {
        //处理用户传入的表达式字段
        var result = this.Select(item =>
        {
            // The field name goes through ToUpperFirst before mapping, so the mapping sees it in
            // that form.
            var fieldName = item["f"] != null ? item["f"]!.ToString().Trim().ToUpperFirst() : null;
            var typeText = item["n"]?.ToString().Trim();
            // The direction is matched case-insensitively against OrderEnum names; a missing or
            // unknown value falls back to ASC, so asc or junk both give ASC.
            var type = Enum.GetNames<OrderEnum>().FirstOrDefault(n => string.Equals(n, typeText, StringComparison.OrdinalIgnoreCase)) ?? Enum.GetName(OrderEnum.ASC);

            if (!string.IsNullOrEmpty(fieldName))
            {
                string exp = processAction(fieldName);
                return string.IsNullOrEmpty(exp) ? null : $"{exp} {type}";
            }
            else
            {
                Log.Warning("{0} : 该排序字段在对应视图未找到对应字段!", fieldName!);
            }
            return null;
        }).Where(expr => expr != null);
        // When no entry survives, the result is an empty string, not null.
        return string.Join(" , ", result);
    }
}
