/*
 * Passes parameter values through unchanged, and reads a column's raw bytes back as a UTF-8
 * string.
 */
using SqlSugar;
using System.Data;
using System.Text;

namespace CALNELIA.AppCore.Converts;

/// <summary>
/// 用于cast(convert([字段名] using utf8) as char(1000)) 这种方式转码字段自动调用
/// </summary>
public class BytesToStringConvert : ISugarDataConverter
{
    public SugarParameter ParameterConverter<T>(object value, int i)
    {
        return new SugarParameter($"@myp" + i, value);
    }

    public T? QueryConverter<T>(IDataRecord dr, int i)
    {
        byte[] strBytes = (byte[])dr.GetValue(i);
        object value = Encoding.UTF8.GetString(strBytes);
        // The string is held as object so it can be cast to the generic T; the cast only succeeds
        // when T is string or object.
        return (T?)value;
    }
}
