/*
 * Abstract base for dynamic API controllers routed under dv/ plus the controller name, requiring
 * authorization and using the CALNELIA unified result provider.
 */
using Furion.DynamicApiController;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace CALNELIA.AppCore.Dataview
{
    /// <summary>
    /// 基础Dataview控制器
    /// </summary>
    [Route("dv/[controller]")]
    [UnifyProvider("CALNELIA")]
    [Authorize]
    public abstract class BaseDataviewApiController : IDataviewApiController, IDynamicApiController
    {
        protected BaseDataviewApiController() {}
    }
}
