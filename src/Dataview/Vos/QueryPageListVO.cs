/*
 * Adds paging to the inherited condition and order strings, read from JSON keys pn and pc and
 * defaulting to page 1 with 10 records. Attributes check that the values are integers, and
 * Validate adds the range checks.
 */
using Furion.DataValidation;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace CALNELIA.AppCore.Dataview.Vos
{
    /// <summary>
    /// 分页查询请求的VO
    /// </summary>
    public class QueryPageListVO : QueryListVO, IValidatableObject
    {
        /// <summary>
        /// 页码,默认1
        /// </summary>
        [JsonProperty("pn")]
        [JsonPropertyName("pn")]
        [DataValidation(ValidationTypes.Integer, ErrorMessage = "无效的页码")]
        public int PageNum { get; set; } = 1;

        /// <summary>
        /// 每页记录条数 , 默认10
        /// </summary>
        [JsonProperty("pc")]
        [JsonPropertyName("pc")]
        [DataValidation(ValidationTypes.Integer, ErrorMessage = "无效的每页记录条数")]
        public int PageRecCount { get; set; } = 10;

        /// <summary>
        /// 验证
        /// </summary>
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // Zero or negative page numbers are rejected, so paging starts at 1.
            if (PageNum <= 0)
                yield return new ValidationResult("无效的页码");

            // This is checked separately from the page number, so pn 0 with pc 0 yields both
            // messages.
            if (PageRecCount <= 0)
                yield return new ValidationResult("无效的每页记录条数");
        }
    }
}
