using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace CALNELIA.AppCore.Dataview.Vos
{
    /// <summary>
    /// 列表查询请求的参数
    /// </summary>
    public class QueryListVO
    {
        /// <summary>
        /// 查询条件
        /// </summary>
        [JsonProperty("c")]
        [JsonPropertyName("c")]
        public string Conditions { get; set; } = "";

        /// <summary>
        /// 排序条件
        /// </summary>
        [JsonProperty("o")]
        [JsonPropertyName("o")]
        public string OrderByConditions { get; set; } = "";
    }
}
