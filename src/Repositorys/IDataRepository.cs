using Furion.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;


namespace CALNELIA.AppCore.Repositorys
{
    public interface IDataRepository<TEntity>:ISingleton where TEntity : class, new()
    {
        /// <summary>
        /// 分页
        /// </summary>
        List<TEntity> TurnPageList(int pageNo, int pageSize, ref int totalRecCount);

        /// <summary>
        /// 查询
        /// </summary>
        List<TEntity> List();

        /// <summary>
        /// 添加
        /// </summary>
        int Add(TEntity entity);

        /// <summary>
        /// 动态更新字段
        /// </summary>
        int Update(Expression<Func<TEntity, TEntity>> columns, Expression<Func<TEntity, bool>> expression);

        /// <summary>
        /// 删除
        /// </summary>
        TEntity Delete(TEntity entity);

        /// <summary>
        /// 删除
        /// </summary>
        bool Delete(string id);
    }
}
