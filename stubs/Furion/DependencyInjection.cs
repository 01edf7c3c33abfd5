// Stand-in for the Furion framework: service markers.
namespace Furion.DependencyInjection;

/// <summary>实现此接口的类在 Inject 时按其接口注册为单例</summary>
public interface ISingleton
{
}

/// <summary>带此特性的类型不参与 App.EffectiveTypes 的扫描</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Struct | AttributeTargets.Enum)]
public sealed class SuppressSnifferAttribute : Attribute
{
}
