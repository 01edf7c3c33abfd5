// Stand-in for the Furion framework: value validation by type.
using System.ComponentModel.DataAnnotations;
using System.Globalization;

namespace Furion.DataValidation;

/// <summary>验证类型</summary>
public enum ValidationTypes
{
    /// <summary>整数</summary>
    Integer
}

/// <summary>
/// 按验证类型检查值（null 不检查）
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public sealed class DataValidationAttribute(params ValidationTypes[] validationTypes) : ValidationAttribute
{
    public ValidationTypes[] ValidationTypes { get; } = validationTypes;

    /// <summary>
    /// Only Integer is checked here; Furion itself has many more types, such as email.
    /// </summary>
    public override bool IsValid(object value) =>
        value == null || ValidationTypes.All(type => type switch
        {
            DataValidation.ValidationTypes.Integer => long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _),
            _ => false
        });
}
