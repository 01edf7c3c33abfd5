/*
 * Passes each type in an assembly that sits in a listed namespace and carries SugarTable to a
 * caller-supplied action, such as table creation.
 */
using SqlSugar;
using System;
using System.Linq;
using System.Reflection;

namespace CALNELIA.AppCore.Database
{
    /// <summary>
    /// 数据库迁移常用方法
    /// </summary>
    public static class DatabaseMigrationTools
    {
        /// <summary>
        /// 通过程序集名称创建对应数据表
        /// </summary>
        public static void CreateTablesByAssembly(Assembly assembly, string[] namespaceList, Action<Type> action)
        {
            // A null assembly gives null here, so the method does nothing.
            var typeEntityAssembly = assembly?.GetTypes();
            if (typeEntityAssembly != null)
            {
                //遍历所有类型
                foreach (Type typeEntity in typeEntityAssembly)
                {
                    // The match is exact and case-sensitive, so sub-namespaces are not included.
                    if (namespaceList.Contains(typeEntity.Namespace))
                    {
                        //获取定义的数据表
                        var sugarTable = typeEntity.GetCustomAttribute<SugarTable>();
                        if (sugarTable != null)
                        {
                            // Called once for each matching type.
                            action(typeEntity);
                        }
                    }
                }
            }
        }
    
    }
}
