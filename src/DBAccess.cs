/*
 * Base class for database-specific access classes. Derived classes own the connection in m_oConn
 * and supply commands, adapters, transactions and catalog queries. Open, Close, TestConn and
 * GetFiledMax are built only on m_oConn and the derived ExecuteDataset, and Init only forwards to
 * the derived InitConn. m_oConn must already be set when Open, Close or TestConn runs.
 */
using System;
using System.Data;
using System.Data.Common;

namespace DBAcess
{
	/// <summary>
	/// 数据访问基类，各数据库的访问类由此派生。
	/// </summary>
	public abstract class DBAccess : IDBAccess
	{
		/// <summary>数据库链接，由派生类的构造函数设置</summary>
		protected IDbConnection m_oConn;

		#region Method
		///<summary>得到当前数据库的所有列,并返回一个有关列信息的表</summary>
		public abstract DataTable GetColumns();

		///<summary>得到戴入所有列,并返回一个有关列信息的表</summary>
		///<param name="strTable">表名</param>
		public abstract DataTable GetColumns(string strTable);

		///<summary>构造链接</summary>
		protected abstract void InitConn(string strServer, string strDataBase, string strUser, string strPwd);

		///<summary>获取为执行操作的命令</summary>
		protected abstract DbCommand GetCmd(string strCmd);

		///<summary>开始执行事务</summary>
		public abstract IDbTransaction BeginTransaction();

		///<summary>执行数据库，返回影响的行数</summary>
		public abstract int ExecuteNonQuery(string commandText);

		///<summary>执行数据库，返回DataSet</summary>
		public abstract DataSet ExecuteDataset(string commandText);

		///<summary>初始化数据库</summary>
		public void Init(string strServer, string strDataBase, string strUser, string strPwd)
		{
			InitConn(strServer, strDataBase, strUser, strPwd);
		}

		///<summary>打开数据库链接</summary>
		public void Open()
		{
			// The state check lets callers call Open repeatedly without opening a connection that
			// is already open.
			if(m_oConn.State != ConnectionState.Open)
			{
				m_oConn.Open();
			}
		}

		///<summary>关闭数据库链接</summary>
		public void Close()
		{
			if(m_oConn.State != ConnectionState.Closed)
			{
				m_oConn.Close();
			}
		}

		///<summary>测试数据库的用户名和口令是否正确</summary>
		public bool TestConn()
		{
			// Only DbException, such as a failed login, is turned into false. Any other exception
			// still propagates after the finally block closes the connection.
			try
			{
				Open();
				return true;
			}
			catch(DbException)
			{
				return false;
			}
			finally
			{
				// Closing in finally means TestConn always leaves the connection closed, even when
				// it succeeds.
				Close();
			}
		}

		///<summary>得到表的最大列</summary>
		///<param name="strTable">表名</param>
		///<param name="strField">字段名</param>
		public int GetFiledMax(string strTable, string strField)
		{
			// Names go into the SQL verbatim. For example, ("Goods", "Qty") gives "select max(Qty)
			// from Goods".
			DataSet ds = ExecuteDataset(string.Format("select max({0}) from {1}", strField, strTable));
			object value = ds.Tables[0].Rows[0][0];
			// MAX over an empty table returns one row holding NULL, so an empty table yields 0.
			if(value == DBNull.Value)
			{
				return 0;
			}
			// Values outside the int range make Convert.ToInt32 throw an OverflowException.
			return Convert.ToInt32(value);
		}
		#endregion Method

		#region Property
		///<summary>获取数据库所有表集合</summary>
		public abstract DataTable Tables { get; }

		///<summary>获取只读数据集</summary>
		protected abstract DbDataAdapter DbAdp { get; }

		///<summary>数据库类型</summary>
		public abstract DBType DatabaseType { get; }

		///<summary>得到数据库链接,不是打开</summary>
		public abstract IDbConnection DbConnection { get; }
		#endregion Property
	}
}
