// Stand-in for the Furion framework: classes marked as dynamic API controllers become MVC controllers.
using System.ComponentModel;
using System.Reflection;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Furion.DynamicApiController;

/// <summary>实现此接口的类是动态 API 控制器</summary>
public interface IDynamicApiController
{
}

/// <summary>带此特性的类是动态 API 控制器</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class DynamicApiControllerAttribute : Attribute
{
}

/// <summary>接口分组与说明；带此特性的类也是动态 API 控制器</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class ApiDescriptionSettingsAttribute : Attribute
{
    public ApiDescriptionSettingsAttribute()
    {
    }

    public ApiDescriptionSettingsAttribute(string name) => Name = name;

    public string Name { get; }

    public string Description { get; set; }

    public bool IgnoreApi { get; set; }
}

/// <summary>
/// 动态 API 控制器的判定与约定
/// </summary>
internal static class DynamicApi
{
    internal static bool IsDynamic(TypeInfo type) =>
        typeof(IDynamicApiController).IsAssignableFrom(type)
        || type.IsDefined(typeof(DynamicApiControllerAttribute), true)
        || type.IsDefined(typeof(ApiDescriptionSettingsAttribute), true);
}

/// <summary>动态 API 控制器加入 MVC 控制器</summary>
internal sealed class DynamicApiControllerFeatureProvider : ControllerFeatureProvider
{
    protected override bool IsController(TypeInfo type) =>
        type.IsClass && type.IsPublic && !type.IsAbstract && !type.ContainsGenericParameters && DynamicApi.IsDynamic(type);
}

/// <summary>动态 API 控制器中未指定来源的复杂参数取自 JSON 请求体</summary>
internal sealed class DynamicApiControllerConvention : IApplicationModelConvention
{
    /// <summary>
    /// This convention only sets parameter sources. Furion's convention also builds routes and HTTP
    /// verbs from class and method names, for example a Get or Post prefix or a dropped AppService
    /// suffix.
    /// </summary>
    public void Apply(ApplicationModel application)
    {
        foreach (var parameter in application.Controllers.Where(c => DynamicApi.IsDynamic(c.ControllerType))
                     .SelectMany(c => c.Actions).SelectMany(a => a.Parameters))
        {
            if (parameter.BindingInfo?.BindingSource != null || TypeDescriptor.GetConverter(parameter.ParameterType).CanConvertFrom(typeof(string))) continue;
            parameter.BindingInfo ??= new BindingInfo();
            parameter.BindingInfo.BindingSource = BindingSource.Body;
        }
    }
}
