// Stand-in for SqlSugar.
namespace SqlSugar;
