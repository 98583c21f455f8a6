/*
 * Supplies the accessor the factory builds for the "oledbsupported" database type by overriding
 * the DBAccess members. Each method and property getter here raises a plain Exception when called,
 * so none of them returns data, a connection or a transaction.
 */
using System;
using System.Data;
using System.Data.Common;

namespace DBAcess
{
	public class OleDbDataAccess : DBAccess
	{
		#region Constructer
		/// <summary>
		/// The factory passes pp.ConnectionString here, but the constructor body keeps nothing from
		/// it.
		/// </summary>
		public OleDbDataAccess(string ConnectionString)
		{
		}
		#endregion


		#region Method
		/// <summary>
		/// Both GetColumns overloads throw before looking at their argument, so a null or unknown
		/// table name gives the same Exception.
		/// </summary>
		public override DataTable GetColumns()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public override DataTable GetColumns(string strTable)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		protected override void InitConn(string strServer, string strDataBase, string strUser, string strPwd)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		protected override DbCommand GetCmd(string strCmd)
		{
			throw new Exception("The method or operation is not implemented.");
		}
		#endregion Method
		#region	Property
		public override DataTable Tables
		{
			get{throw new Exception("The method or operation is not implemented.");}
		}
		protected override DbDataAdapter DbAdp
		{
			get{throw new Exception("The method or operation is not implemented.");}
		}
		#endregion Property
		#region IDBAccess 成员

		public override DBType DatabaseType
		{
			get{throw new Exception("The method or operation is not implemented.");}
		}

		public override IDbConnection DbConnection
		{
			get{throw new Exception("The method or operation is not implemented.");}
		}

		/// <summary>
		/// Throws before any connection is opened, so callers get no IDbTransaction to commit or
		/// roll back.
		/// </summary>
		public override IDbTransaction BeginTransaction()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public override int ExecuteNonQuery(string commandText)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public override DataSet ExecuteDataset(string commandText)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		#endregion
	}
}
