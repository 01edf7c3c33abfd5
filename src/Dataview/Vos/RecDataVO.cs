using System.Text.Json.Serialization;
using NewtonJsonPropertyAttribute = Newtonsoft.Json.JsonPropertyAttribute;

namespace CALNELIA.AppCore.Dataview.Vos
{
    /// <summary>
    /// 单个对象的请求
    /// </summary>
    public class RecDataVO
    {
        /// <summary>
        /// 记录Id
        /// </summary>
        [JsonPropertyName("recId")]
        [NewtonJsonPropertyAttribute("recId")]
        public string RecId { get; set; } = "";
    }
}
