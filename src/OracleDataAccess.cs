/*
 * Supplies the accessor the factory builds when the database type reads "oracle" after lowering
 * and trimming, by overriding the DBAccess members. Every method and property getter raises a
 * plain Exception, so a caller gets the accessor object but no query, schema, connection or
 * transaction result from it.
 */
using System;
using System.Data;
using System.Data.Common;

namespace DBAcess
{
	public class OracleDataAccess : DBAccess
	{
		#region Constructer

		/// <summary>
		/// The connection string from the factory is accepted here but not kept.
		/// </summary>
		public OracleDataAccess(string ConnectionString)
		{
		}
		#endregion

		#region Method
		public override DataTable GetColumns()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public override DataTable GetColumns(string strTable)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// Throws before it uses its server, database, user or password arguments.
		/// </summary>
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

		/// <summary>
		/// Even this type query throws, so code that branches on DatabaseType has to guard the
		/// read for this accessor.
		/// </summary>
		public override DBType DatabaseType
		{
			get{throw new Exception("The method or operation is not implemented.");}
		}

		public override IDbConnection DbConnection
		{
			get{throw new Exception("The method or operation is not implemented.");}
		}

		public override IDbTransaction BeginTransaction()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public override int ExecuteNonQuery(string commandText)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// Throws before the command text is read, so neither an empty string nor null reaches a
		/// database.
		/// </summary>
		public override DataSet ExecuteDataset(string commandText)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		#endregion
	}
}
