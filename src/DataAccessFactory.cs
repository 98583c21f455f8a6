/*
 * Chooses and builds a data-access object from the database-type string in a PersistenceProperty,
 * using either one passed in or a static default that DefaultPersistenceProperty sets beforehand,
 * and returns it as IDBAccess.
 */
using System;

namespace DBAcess
{
	/// <summary>
	/// 数据访问类工厂。
	/// 例子
	///    IDBAccess da = DataAccessFactory.CreateDataAccess(pp);
	///    
	/// </summary>
	public sealed class DataAccessFactory
	{
		private static PersistenceProperty defaultPersistenceProperty;

		/// <summary>
		///  根据参数创建数据访问类实例
		/// </summary>
		/// <param name="pp"></param>
		/// <returns></returns>
		public static IDBAccess CreateDataAccess(PersistenceProperty pp) 
		{
			DBAccess Dba;
			// Case and surrounding spaces are ignored, so " Oracle " selects Oracle; any unmatched
			// value, including an unset one, falls back to SQL Server.
			switch(pp.DatabaseType.ToLower().Trim()) 
			{
				case "mssqlserver":
					Dba = new MSSqlDataAccess(pp.ConnectionString);
					break;
				case "oracle":
					Dba = new OracleDataAccess(pp.ConnectionString);
					break;
				case "oledbsupported":
					Dba =new  OleDbDataAccess(pp.ConnectionString);
					break;
				default:
					Dba =new  MSSqlDataAccess(pp.ConnectionString);
					break;
			}
			return Dba;
		}

		/// <summary>
		///  根据默认参数创建数据访问类实例
		/// </summary>
		/// <returns></returns>
		public static IDBAccess CreateDataAccess() 
		{
			// DefaultPersistenceProperty must be assigned first, because reading DatabaseType
			// throws while it is null.
			return CreateDataAccess(defaultPersistenceProperty);
		}

		#region	Property
		/// <summary>
		/// 默认数据访问参数
		/// </summary>
		public static PersistenceProperty DefaultPersistenceProperty 
		{
			get { return defaultPersistenceProperty; }
			set { defaultPersistenceProperty = value; }
		}
		#endregion Property

		private DataAccessFactory(){

		}
	}
}
