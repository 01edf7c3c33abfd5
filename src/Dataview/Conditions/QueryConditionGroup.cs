/*
 * Represents a WHERE clause as a JSON array that mixes condition objects (field f, operator o,
 * value v), AND/OR words and nested groups, built fluently or parsed from JSON. ToConditionString
 * checks operators and logic words against allow-lists, quotes values and asks a caller-supplied
 * mapping for each field's SQL expression. It recurses into nested groups and wraps the result in
 * parentheses. Invalid or unmapped conditions are dropped with a warning, and the logic words
 * around them are tidied so exactly one remains between two surviving conditions.
 */
using Furion.Logging;
using CALNELIA.AppCore.Support;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace CALNELIA.AppCore.Dataview.Conditions;

/// <summary>
/// 请求条件
/// </summary>
public class QueryConditionGroup : JArray
{
    /// <summary>
    /// Whitespace inside the operator is collapsed to single spaces before this check, so "not
    /// like" matches.
    /// </summary>
    private static readonly Regex OperatorPattern = new(@"^(=|!=|<>|>|<|>=|<=|(not\s+)?like|(not\s+)?in|is(\s+not)?(\s+null)?)$", RegexOptions.IgnoreCase);

    private static readonly Regex LogicPattern = new(@"^(and|or)$", RegexOptions.IgnoreCase);
    /// <summary>
    /// JArray 数据类型数据转换为 QueryConditionGroup
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    public static QueryConditionGroup JArrayToQueryConditionGroup(JArray data)
    {
        var result = new QueryConditionGroup();
        foreach (var item in data)
        {
            if (item is JArray childData)
            {
                // Nested arrays must become QueryConditionGroup, because ToConditionString
                // recognizes groups by that type; a plain JArray would be treated as a logic word
                // and rejected.
                result.Add(JArrayToQueryConditionGroup(childData));
            }
            else
            {
                result.Add(item);
            }
        }
        return result;
    }

    public static QueryConditionGroup Parse(string json)
    {
        var jArray = Newtonsoft.Json.Linq.JArray.Parse(json);
        return JArrayToQueryConditionGroup(jArray);
    }

    public JObject CreateWhere(string fieldName, string operatorChar, string value)
    {
        return new JObject
        {
            ["f"] = fieldName,
            ["o"] = operatorChar,
            ["v"] = value
        };
    }

    public QueryConditionGroup AddWhere(string fieldName, string operatorChar, string value)
    {
        // A connector is only added between items, never before the first one.
        if (this.Count() > 0)
        {
            this.Add("AND");
        }
        this.Add(CreateWhere(fieldName, operatorChar, value));
        return this;
    }

    public QueryConditionGroup AddWhere(string fieldName, string value)
    {
        return AddWhere(fieldName, "=", value);
    }

    public QueryConditionGroup AddOrWhere(string fieldName, string operatorChar, string value)
    {
        if (this.Count() > 0)
        {
            this.Add("OR");
        }
        this.Add(CreateWhere(fieldName, operatorChar, value));
        return this;
    }

    public QueryConditionGroup AddOrWhere(string fieldName, string value)
    {
        return AddOrWhere(fieldName, "=", value);
    }

    public QueryConditionGroup AddWhereGroup(Action<QueryConditionGroup> action)
    {
        var queryConditionGroup = new QueryConditionGroup();
        // The subgroup is filled before it is appended; if it stays empty it renders as null and
        // is dropped.
        action(queryConditionGroup);
        if (this.Count() > 0)
        {
            this.Add("AND");
        }
        this.Add(queryConditionGroup);
        return this;
    }

    public QueryConditionGroup AddOrWhereGroup(Action<QueryConditionGroup> action)
    {
        var queryConditionGroup = new QueryConditionGroup();
        action(queryConditionGroup);
        if (this.Count() > 0)
        {
            this.Add("OR");
        }
        this.Add(queryConditionGroup);
        return this;
    }

    /// <summary>
    /// 转成条件字符串
    /// </summary>
    /// <param name="processAction"></param>
    /// <returns></returns>
    public string? ToConditionString(Func<string, string> processAction)
    {
        // An empty group returns null, so an enclosing group drops it.
        if (this.Count <= 0) return null;
        // The index counts every item, including dropped ones, so only the very first item is
        // skipped when read as a logic word.
        int index = 0;

        var strBlock = this.Select(item =>
        {
            index++;

            //非第一个条件位置时，可添加逻辑运算符
            if (item is JObject conditionItem)
            {
                var fieldName = conditionItem["f"] != null ? conditionItem["f"]!.ToString().Trim().ToUpperFirst() : null;
                var queryValue = conditionItem["v"]?.ToString().Trim() ?? "";
                var operatorChar = conditionItem["o"]?.ToString().Trim();

                // Single quotes are doubled, so O'Neil becomes 'O''Neil'.
                string wrapQueryValue = $"'{queryValue.Replace("'", "''")}'";
                // A condition with an empty field, operator or value is dropped, so even is null
                // needs a non-empty value.
                if (!string.IsNullOrEmpty(fieldName) && !string.IsNullOrEmpty(operatorChar) && !string.IsNullOrEmpty(queryValue))
                {
                    operatorChar = Regex.Replace(operatorChar, "\\s+", " ");
                    if (!OperatorPattern.IsMatch(operatorChar))
                    {
                        Log.Warning("{0} : 该条件运算符不受支持!", operatorChar);
                        return null;
                    }
                    if (operatorChar.ToLower() == "is" || Regex.Replace(operatorChar.ToLower(), "\\s+", "") is "isnot" or "isnull" or "isnotnull")
                    {
                        // With bare is or is not, a value of null or not null is written unquoted;
                        // any other value stays quoted.
                        if (queryValue.ToLower() is "null" or "not null")
                        {
                            wrapQueryValue = queryValue;
                        }
                        // is null / is not null 已含 null，不再接值
                        if (operatorChar.ToLower().EndsWith("null")) wrapQueryValue = "";
                    }
                    else if (operatorChar.ToLower() == "in" || Regex.Replace(operatorChar.ToLower(), "\\s+", "") == "notin")
                    {
                        //去除外层括号
                        var listValue = queryValue.IndexOf("(") < 0 ? queryValue : queryValue.TrimStart('(').TrimEnd(')');
                        // For example, "(1,a'b)" loses its outer brackets and becomes
                        // ('1','a''b'); items are not trimmed, so "1, 2" keeps the space in ' 2'.
                        wrapQueryValue = "(" + string.Join(",", listValue.Split(",").Select(i => $"'{i.Replace("'", "''")}'")) + ")";
                    }

                    //处理用户传入的表达式字段
                    var expr = processAction(fieldName);
                    if (expr != null)
                    {
                        // TrimEnd drops the trailing space when the value part is empty, as with
                        // is null.
                        return $"{expr} {operatorChar} {wrapQueryValue}".TrimEnd();
                    }
                    else
                    {
                        Log.Warning("{0} : 该条件字段在对应视图未找到对应字段!", fieldName);
                    }
                }
            }
            else if (item is QueryConditionGroup queryConditionGroup)
            {
                // A nested group comes back already wrapped in its own parentheses.
                var getSql = queryConditionGroup.ToConditionString(processAction);
                return string.IsNullOrEmpty(getSql) ? null : getSql;
            }
            else
            {
                //第一个位置不解析
                if (index != 1)
                {
                    // A logic word in the first position is ignored without a warning.
                    var logic = item.ToString().Trim();
                    if (LogicPattern.IsMatch(logic)) return logic;
                    Log.Warning("{0} : 该逻辑运算符不受支持!", logic);
                }
            }
            return null;
        }).Where(item => item != null);

        // 丢弃的条件不留下多余的逻辑运算符：逻辑运算符只留在两个条件之间
        var rows = new List<string>();
        // For example, the items A, AND, bad, OR, C give A, AND, OR, C after filtering; OR
        // replaces AND, giving A OR C. A logic word that arrives before any condition is skipped.
        foreach (var row in strBlock)
        {
            if (!LogicPattern.IsMatch(row!)) rows.Add(row!);
            else if (rows.Count > 0 && LogicPattern.IsMatch(rows[^1])) rows[^1] = row!;
            else if (rows.Count > 0) rows.Add(row!);
        }
        // A logic word left at the end is removed.
        if (rows.Count > 0 && LogicPattern.IsMatch(rows[^1])) rows.RemoveAt(rows.Count - 1);
        // The surviving parts are wrapped in parentheses, such as (A OR C); the result is null if
        // nothing survives.
        return rows.Count() > 0 ? "(" + string.Join(" ", rows).Trim() + ")" : null;
    }
}
