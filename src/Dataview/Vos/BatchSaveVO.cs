using System.Collections.Generic;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace CALNELIA.AppCore.Dataview.Vos
{
    /// <summary>
    /// 批量保存响应
    /// </summary>
    public class BatchSaveVO<T> 
        where T : class, new()
    {
        /// <summary>
        /// 成功的数据
        /// </summary>
        [JsonProperty("data")]
        [JsonPropertyName("data")]
        public List<T> Data { get; set; }
    }
}
