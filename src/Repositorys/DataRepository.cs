/*
 * Base repository over SqlSugar: inserts and expression-based updates are shared, while deletion
 * and listing are left to each entity's subclass. The client is fetched from the service container
 * on every access.
 */
using Furion;
using Furion.DependencyInjection;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using System.Security.Cryptography;

namespace CALNELIA.AppCore.Repositorys
{
    /// <summary>
    /// 数据仓储
    /// </summary>
    public abstract class DataRepository<TEntity> : IDataRepository<TEntity> where TEntity : class, new()
    {
        /// <summary>
        /// 数据连接
        /// </summary>
        protected ISqlSugarClient DbClient => App.GetService<ISqlSugarClient>();
        public int Add(TEntity entity)
        {
            // Returns the number of rows the insert affected.
            return this.DbClient.Insertable(entity).ExecuteCommand();
        }


        public abstract TEntity Delete(TEntity entity);

        public abstract bool Delete(string id);

        public abstract List<TEntity> List();

        public abstract List<TEntity> TurnPageList(int pageNo, int pageSize, ref int totalRecCount);

        public int Update(Expression<Func<TEntity, TEntity>> columns, Expression<Func < TEntity, bool >> expression)
        {
            // For columns x => new T { Name = "a" } and condition x => x.Id == "1", only Name is
            // set on matching rows; the affected-row count is returned.
            return this.DbClient.Updateable<TEntity>().Where(expression).SetColumns(columns).ExecuteCommand();
        }
    }
}
