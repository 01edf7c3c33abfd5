/*
 * Paged ApiResult holding one page as a list plus the total record count; OK relies on Code's
 * default of 200.
 */
using System.Collections.Generic;

namespace CALNELIA.AppCore.ApiResult;

public class TurnPageResult<T>:ApiResult<List<T>>
{

    public long? TotalRecCount { get; set; }

    public static TurnPageResult<T> OK(long totalRecCount, List<T> data)
    {
        return new TurnPageResult<T> { Data = data, TotalRecCount = totalRecCount };
    }

}
