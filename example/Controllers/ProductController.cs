using CALNELIA.AppCore.Dataview;
using CALNELIA.AppCore.Example.Dataviews;

namespace CALNELIA.AppCore.Example.Controllers;

/// <summary>
/// 商品视图接口：dv/Product/...
/// </summary>
public class ProductController : DataviewApiController<ProductDv>
{
}
