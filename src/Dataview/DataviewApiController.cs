/*
 * Exposes a generic set of HTTP endpoints for one view type: paged and full listing, detail and
 * edit fetches, delete, enable, disable, batch delete, save and XLSX export. Each endpoint first
 * checks one of the virtual Allow flags and throws through Oops.Bah when it is off, then hands the
 * work to the shared DataviewService resolved in the constructor. Where data is changed, it also
 * passes the current user id from the authentication provider. The three-parameter class leaves
 * Save and BatchSaveData abstract. The one-parameter subclass fixes the save payload to a
 * string-keyed dictionary and the result to a long, and decides per record whether insert or
 * update permission applies.
 */
using CALNELIA.AppCore.ApiResult;
using CALNELIA.AppCore.Authentication;
using CALNELIA.AppCore.Dataview.Conditions;
using CALNELIA.AppCore.Dataview.Mappers;
using CALNELIA.AppCore.Dataview.Tools;
using CALNELIA.AppCore.Dataview.Vos;
using CALNELIA.AppCore.Support;
using Furion;
using Furion.FriendlyException;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using OfficeOpenXml;

namespace CALNELIA.AppCore.Dataview
{
    /// <summary>
    /// 视图接口基础父类
    /// </summary>
    /// <typeparam name="TDv"></typeparam>
    /// <typeparam name="TSaveVo"></typeparam>
    /// <typeparam name="TSaveResult"></typeparam>
    public abstract class DataviewApiController<TDv,TSaveVo,TSaveResult> : BaseDataviewApiController
        where TDv : class, new()
        where TSaveVo : class, new()
    {

        #region 系统服务提供类
        /// <summary>
        /// Query and persistence service shared by every endpoint; it is set once in the
        /// constructor and never reassigned.
        /// </summary>
        protected readonly DataviewService DvService;
        /// <summary>
        /// Supplies the current user id that each delete, enable, disable and save call passes to
        /// the service.
        /// </summary>
        protected readonly IAuthenticationServiceProvider AuthenticationServiceProvider;
        #endregion

        #region 数据权限
        /// <summary>
        /// 允许查询
        /// </summary>
        public virtual bool AllowSelect { get; set; } = true;

        /// <summary>
        /// 允许新增
        /// </summary>
        public virtual bool AllowInsert { get; set; } = true;

        /// <summary>
        /// 允许修改
        /// </summary>
        public virtual bool AllowUpdate { get; set; } = true;

        /// <summary>
        /// 允许删除
        /// </summary>
        public virtual bool AllowDelete { get; set; } = true;

        /// <summary>
        /// 允许导出
        /// </summary>
        public virtual bool AllowExport { get; set; } = true;
        #endregion

        /// <summary>
        /// 构造
        /// 手动实例化服务提供类
        /// </summary>
        protected DataviewApiController()
        {
            // Both services come from Furion's App container, so the constructor takes no
            // parameters and subclasses need none either.
            DvService = App.GetService<DataviewService>();
            AuthenticationServiceProvider = App.GetService<IAuthenticationServiceProvider>();
        }

        /// <summary>
        /// 分页查询
        /// 所有的分页查询数据会默认返回TDv类
        /// </summary>
        /// <param name="queryListVo"></param>
        /// <returns></returns>
        [HttpPost("list")]
        public virtual TurnPageResult<TDv> TurnPageList(QueryPageListVO queryListVo)
        {
            // Every endpoint opens with a guard like this one. A subclass turns an operation off
            // by overriding the matching Allow property, and the call then fails with an exception
            // rather than a Failure result.
            if (!AllowSelect) throw Oops.Bah("Invalid access 无效访问！");

            var totalCount = 0;
            // The service fills totalCount through the ref argument while returning only the
            // requested page, so one call yields both the page and the overall count.
            var pageList = DvService.TurnPageList<TDv>(queryListVo, ref totalCount);
            return TurnPageResult<TDv>.OK(totalCount, pageList);
        }

        /// <summary>
        /// 获取全部数据默认大于10W将会按照10W返回，请根据自身数量限制查询条件
        /// 所有的查询数据会默认返回TDv类
        /// </summary>
        /// <param name="queryListVo"></param>
        /// <returns></returns>
        [HttpPost("allList")]
        public virtual List<TDv> AllList(QueryListVO queryListVo)
        {
            if (!AllowSelect) throw Oops.Bah("Invalid access 无效访问！");

            // Reads page 1 with a page size of 100000, so at most 100000 rows come back and any
            // further matches are not returned.
            return DvService.SelectList<TDv>(queryListVo, 1, 100000);
        }

        /// <summary>
        /// 获取详情数据
        /// 所有的查询详情数据会默认返回TDv类
        /// </summary>
        /// <param name="recId"></param>
        /// <returns></returns>
        [HttpGet("{recId}")]
        public virtual TDv GetDetailMainRecId(string recId)
        {
            if (!AllowSelect) throw Oops.Bah("Invalid access 无效访问！");

            var data = DvService.GetDetailMainRecId<TDv>(recId);
            // A missing record becomes an exception, so callers never receive a null body.
            if (data == null) throw Oops.Bah("Invalid Data 无效数据！");

            return data;
        }

        /// <summary>
        /// 获取相应数据，用于编辑界面赋值的字段数据
        /// 所有的查询数据会默认返回TDv类
        /// </summary>
        /// <param name="recId"></param>
        /// <returns></returns>
        [HttpPost("{recId}")]
        public virtual TDv GetEditDataByRecId(string recId)
        {
            if (!AllowSelect) throw Oops.Bah("Invalid access 无效访问！");

            // Takes the same recId as the GET detail route but answers POST and calls the
            // form-data lookup instead of the detail lookup. A null result is handled the same way
            // as in the detail route.
            var data = DvService.GetFromDataByMainRecId<TDv>(recId);
            if (data == null) throw Oops.Bah("Invalid Data 无效数据！");

            return data;
        }

        /// <summary>
        /// 删除数据
        /// </summary>
        /// <param name="recId"></param>
        /// <returns></returns>
        [HttpDelete("{recId}")]
        public virtual ApiResult<object> DeleteData(string recId)
        {
            if (!AllowDelete) throw Oops.Bah("Invalid access 无效访问！");

            // The service reports success as a bool. False becomes a Failure result with a message
            // rather than an exception, unlike the permission guard above.
            if (DvService.DeleteByMainTableRecId<TDv>(recId, AuthenticationServiceProvider.GetAuthUserId()))
            {
                return ApiResult<object>.OK();
            }

            return ApiResult<object>.Failure("删除失败！");
        }

        /// <summary>
        /// 禁用数据
        /// </summary>
        /// <param name="recId"></param>
        /// <returns></returns>
        [HttpPost("disable/{recId}")]
        public virtual ApiResult<object> DisableData(string recId)
        {
            // Disabling counts as an update, so it is gated by AllowUpdate, not AllowDelete.
            if (!AllowUpdate) throw Oops.Bah("Invalid access 无效访问！");

            if (DvService.DisableData<TDv>(recId, AuthenticationServiceProvider.GetAuthUserId()))
            {
                return ApiResult<object>.OK();
            }

            return ApiResult<object>.Failure("禁用数据失败！");
        }

        /// <summary>
        /// 启用数据
        /// </summary>
        /// <param name="recId"></param>
        /// <returns></returns>
        [HttpPost("enable/{recId}")]
        public virtual ApiResult<object> EnableData(string recId)
        {
            // Enabling follows the disable flow, with the opposite service call and its own
            // failure message.
            if (!AllowUpdate) throw Oops.Bah("Invalid access 无效访问！");

            if (DvService.EnableData<TDv>(recId, AuthenticationServiceProvider.GetAuthUserId()))
            {
                return ApiResult<object>.OK();
            }

            return ApiResult<object>.Failure("启用数据失败！");
        }

        /// <summary>
        /// 批量删除数据
        /// 所有的查询详情数据会默认返回TDv类
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [HttpPost("batch/delete")]
        public virtual ApiResult<object> BatchDeleteData([FromBody] RecDataVO data)
        {
            if (!AllowDelete) throw Oops.Bah("Invalid access 无效访问！");

            // RecId carries ids joined by commas. For example, "3,7,9" becomes ["3","7","9"] and
            // goes to the list overload of the same delete call.
            if (DvService.DeleteByMainTableRecId<TDv>(data.RecId.Split(",").ToList(), AuthenticationServiceProvider.GetAuthUserId()))
            {
                return ApiResult<object>.OK();
            }

            return ApiResult<object>.Failure("删除失败！");
        }

        /// <summary>
        /// 默认保存接口
        /// 此处保存会有新增或者修改操作
        /// 此接口提供有默认的实现方式
        /// 重写保存接口后下列情况将发生变化
        /// 1、文档将出现HttpPost接口文档，如果多次调用保存文档中将出现多次Save HttpPost接口
        /// 此时转化为此存在3次保存接口，这是因为在重写保存接口类型
        /// 隐藏掉默认的保存接口，隐藏方式：ApiDescriptionSettings(IgnoreApi = true)
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [Route("save")]
        [HttpPost]
        [ApiDescriptionSettings(Description = "保存数据包含视图主表主键数据则为更新，其他情况一律视为新增！<br /> 视图默认主键字段名称为： id")]
        public abstract ApiResult<TSaveResult> Save([FromBody] TSaveVo data);

        /// <summary>
        /// 批量保存数据
        /// 需要重新实现
        /// </summary>
        /// <param name="batchSaveData"></param>
        /// <returns></returns>
        [HttpPost("batch/save")]
        public abstract ApiResult<List<TSaveResult>> BatchSaveData([FromBody] BatchSaveVO<TSaveVo> batchSaveData);

        /// <summary>
        /// 数据导出
        /// XLSX
        /// </summary>
        /// <param name="queryData"></param>
        /// <returns></returns>
        [HttpPost("export")]
        [NonUnify]
        public virtual IActionResult Export(QueryListVO queryData)
        {
            // Export is gated only by AllowExport, so it can stay on when AllowSelect is off.
            // NonUnify keeps the file result out of Furion's unified response wrapper.
            if (!AllowExport) throw Oops.Bah("Invalid access 无效访问！");

            // Starts one query on the view. Filter, ordering and column list are added to it
            // before it is paged below.
            var dv = DvService.Queryable<TDv>();

            // Conditions and ordering arrive encrypted and are decrypted before parsing. A null or
            // empty decrypted string skips the matching step, so the export is unfiltered or
            // unordered.
            var conditionsStr = MkDataSafety.DecryptData(queryData.Conditions);
            var orderByConditionsStr = MkDataSafety.DecryptData(queryData.OrderByConditions);

            if (!string.IsNullOrEmpty(conditionsStr))
            {
                dv.SetWhere(QueryConditionGroup.Parse(conditionsStr));
            }

            if (!string.IsNullOrEmpty(orderByConditionsStr))
            {
                dv.SetOrderBy(OrderByCondition.Parse(orderByConditionsStr));
            }

            var dvMapper = DataviewMapper.Build<TDv>();
            // The mapper's export columns limit the selected fields. The same list later supplies
            // the header titles and the cell values, so headers and cells share one column order.
            dv.Select(dvMapper.ExportListColumns.Select(item => item.SelectExpr).ToList());

            using var excelPackage = new ExcelPackage();
            // The worksheet is named after the mapper's Desc.
            var worksheet = excelPackage.Workbook.Worksheets.Add(dvMapper.Desc);

            // Row 1 holds the headers, so data starts at row 2. Rows are fetched 10000 at a time.
            int pageNum = 1;
            int pageSize = 10000;
            var tableRowIndex = 1;
            int colIndex = 1;

            // colIndex++ inside the lambda walks columns 1, 2, 3 and onward across the header row.
            dvMapper.ExportListColumns.ForEach(col => worksheet.Cells[tableRowIndex, colIndex++].Value = col.Title);

            while (true)
            {
                // Pages are read until one comes back empty. For example, 25000 rows fill pages 1
                // to 3, and the empty fourth read ends the loop. Every row stays in the in-memory
                // workbook until it is serialized.
                var dvPaging = dv.Paging(pageNum, pageSize).List<TDv>();

                if (dvPaging.Count > 0)
                {
                    dvPaging.ForEach(item =>
                    {
                        // index restarts at 1 for each record while tableRowIndex keeps rising, so
                        // each record fills one new row from column 1.
                        var index = 1;
                        tableRowIndex++;
                        // Values are stored as text, and a null value stores null, which leaves
                        // that cell blank.
                        dvMapper.ExportListColumns.ForEach(col => worksheet.Cells[tableRowIndex, index++].Value = col.GetValue(item)?.ToString());
                    });

                    pageNum++;
                }
                else
                {
                    break;
                }
            }

            // The whole workbook is returned as one byte array. The file is named by the local
            // time to the second in yyyyMMddHHmmss form.
            return new FileContentResult(excelPackage.GetAsByteArray(), "application/xlsx")
            {
                FileDownloadName = DateTime.Now.ToString("yyyyMMddHHmmss") + ".xlsx"
            };
        }
    }

    /// <summary>
    /// 视图接口基础父类
    /// </summary>
    /// <typeparam name="TDv"></typeparam>
    public abstract class DataviewApiController<TDv> : DataviewApiController<TDv, Dictionary<string, object?>, long> where TDv : class, new()
    {
        /// <summary>
        /// 构造
        /// 手动实例化服务提供类
        /// </summary>
        protected DataviewApiController() : base() { }

        /// <summary>
        /// 批量保存数据
        /// 需要重新实现
        /// </summary>
        /// <param name="batchSaveData"></param>
        /// <returns></returns>
        public override ApiResult<List<long>> BatchSaveData([FromBody] BatchSaveVO<Dictionary<string, object?>> batchSaveData)
        {
            // Data?.Count > 0 is false for both a null and an empty list, so both reach the
            // failure result.
            if (batchSaveData.Data?.Count > 0)
            {
                // Every record is checked before anything is saved. One record lacking permission
                // rejects the whole batch, and nothing is written.
                foreach (var item in batchSaveData.Data)
                {
                    // The service decides per record whether the save is an insert. Inserts need
                    // AllowInsert, and everything else needs AllowUpdate.
                    var validationInsert = DvService.HasInsertOperation<TDv>(item);

                    if (validationInsert && !AllowInsert) throw Oops.Bah("Invalid access 无效访问！");
                    if (!validationInsert && !AllowUpdate) throw Oops.Bah("Invalid access 无效访问！");
                }

                // The list overload receives the records, the user id and true. The list of longs
                // it returns is passed straight back.
                return ApiResult<List<long>>.OK(DvService.SaveDataByObjectList<TDv, Dictionary<string, object?>>(batchSaveData.Data, AuthenticationServiceProvider.GetAuthUserId(), true));
            }

            return ApiResult<List<long>>.Failure("保存失败！无效数据！");
        }

        /// <summary>
        /// 默认保存接口
        /// 此处保存会有新增或者修改操作
        /// 此接口提供有默认的实现方式
        /// 重写保存接口后下列情况将发生变化
        /// 1、文档将出现HttpPost接口文档，如果多次调用保存文档中将出现多次Save HttpPost接口
        /// 此时转化为此存在3次保存接口，这是因为在重写保存接口类型
        /// 隐藏掉默认的保存接口，隐藏方式：ApiDescriptionSettings(IgnoreApi = true)
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        [Route("save")]
        [HttpPost]
        [ApiDescriptionSettings(Description = "保存数据包含视图主表主键数据则为更新，其他情况一律视为新增！<br /> 视图默认主键字段名称为： id")]
        public override ApiResult<long> Save([FromBody] Dictionary<string, object?> data)
        {
            // Same rule as the batch check, applied to a single record.
            var validationInsert = DvService.HasInsertOperation<TDv>(data);

            if (validationInsert && !AllowInsert) throw Oops.Bah("Invalid access 无效访问！");
            if (!validationInsert && !AllowUpdate) throw Oops.Bah("Invalid access 无效访问！");

            // The long returned by SaveData becomes the result body.
            return ApiResult<long>.OK(DvService.SaveData<TDv>(data, AuthenticationServiceProvider.GetAuthUserId()));
        }
    }
}
