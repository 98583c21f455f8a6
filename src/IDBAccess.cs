using System.Data;

namespace DBAcess
{
    /// <summary>
    /// Contract each provider implements so callers work through IDbConnection and IDbTransaction
    /// rather than a concrete ADO.NET type. DbConnection returns the connection without opening it,
    /// so callers that need it live must call Open first and pair it with Close. DatabaseType tells
    /// callers which DBType the provider targets.
    /// </summary>
    public interface IDBAccess
    {
        ///<summary>初始化数据库 access或oledb</summary>
        ///<param name="strServer">服务器 如果是acess则是路 径path</param>
        ///<param name="strDataBase">数据库id</param>
        ///<param name="strUser">数据库用户登录名</param>
        ///<param name="strPwd">数据库用户登录口令</param>
        void Init(string strServer, string strDataBase, string strUser, string strPwd);

        ///<summary>得到戴入所有列,并返回一个有关列信息的表</summary>
        ///<param name="strTable">表名</param>
        DataTable GetColumns(string strTable);

        ///<summary>得到当前数据库的所有列,并返回一个有关列信息的表</summary>
        DataTable GetColumns();

        ///<summary>得到表的最大列</summary>
        ///<param name="strTable">表名</param>
        ///<param name="strField">字段名</param>
        int GetFiledMax(string strTable, string strField);

        ///<summary>测试数据库的用户名和口令是否正确</summary>
        bool TestConn();

        ///<summary>数据库类型</summary>
        DBType DatabaseType { get; }

        ///<summary>得到数据库链接,不是打开</summary>
        IDbConnection DbConnection { get; }

        ///<summary>打开数据库护链接</summary>
        void Open();

        ///<summary>关闭数据库链接</summary>
        void Close();

        ///<summary>开始执行事务</summary>
        IDbTransaction BeginTransaction();

        ///<summary>执行数据库，返回影响的行数</summary>
        int ExecuteNonQuery(string commandText);

        ///<summary>执行数据库，返回DataSet</summary>
        DataSet ExecuteDataset(string commandText);
    }
}
