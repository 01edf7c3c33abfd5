/*
 * Writes parameter values as JSON text; on reading, takes the column's raw bytes, decodes them as
 * UTF-8 and deserializes that JSON into T.
 */
using Newtonsoft.Json;
using SqlSugar;
using System.Data;
using System.Text;

namespace CALNELIA.AppCore.Converts;

/// <summary>
/// 用于将字节序列数据流字段转成json字段
/// </summary>
public class BytesToJson : ISugarDataConverter
{
    public SugarParameter ParameterConverter<T>(object value, int i)
    {
        // The parameter name comes from the column index, so index 3 gives @myp3.
        return new SugarParameter($"@myp" + i, JsonConvert.SerializeObject(value));
    }

    public T? QueryConverter<T>(IDataRecord dr, int i)
    {
        byte[] jsonBytes = (byte[])dr.GetValue(i);
        return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(jsonBytes));
    }
}
