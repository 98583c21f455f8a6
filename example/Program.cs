/*
 * Builds a SQL Server data access object from the connection string given as the first argument
 * and recreates a Goods table. It then saves three new DataTable rows through Update, saves one
 * change and one delete through a second Update, and prints the stored rows, the largest Qty and
 * the result of a connection check.
 */
using System;
using System.Data;
using DBAcess;

namespace Example
{
	/// <summary>
	/// 例子: dotnet run --project example -- "Data Source=127.0.0.1,14330;User ID=sa;Password=secret"
	/// </summary>
	public static class Program
	{
		public static void Main(string[] args)
		{
			PersistenceProperty pp = new PersistenceProperty();
			// With no command-line argument, args[0] throws IndexOutOfRangeException before any
			// connection is made.
			pp.ConnectionString = args[0];
			pp.DatabaseType = "MSSQLServer";
			// The cast relies on the factory returning MSSqlDataAccess for "MSSQLServer", as the
			// tests check.
			MSSqlDataAccess da = (MSSqlDataAccess)DataAccessFactory.CreateDataAccess(pp);

			da.ExecuteNonQuery("drop table if exists Goods");
			da.ExecuteNonQuery("create table Goods (Code nvarchar(20) primary key, Name nvarchar(50), Qty int)");

			// 新增
			DataTable goods = new DataTable("Goods");
			goods.Columns.Add("Code", typeof(string));
			goods.Columns.Add("Name", typeof(string));
			goods.Columns.Add("Qty", typeof(int));
			goods.Rows.Add("A01", "Apple", 10);
			goods.Rows.Add("B02", "Bread", 25);
			goods.Rows.Add("C03", "Cheese", 7);
			da.Update(goods);

			// 修改、删除
			goods.Rows[0]["Qty"] = 12;
			goods.Rows[2].Delete();
			// After the first Update the rows are Unchanged, so this call sends only A01's new Qty
			// and the delete of C03.
			da.Update(goods);

			// Expected output: "A01 Apple 12" and "B02 Bread 25".
			foreach(DataRow row in da.ExecuteDataTable("select Code, Name, Qty from Goods order by Code").Rows)
			{
				Console.WriteLine("{0} {1} {2}", row["Code"], row["Name"], row["Qty"]);
			}
			// With C03 deleted, the maximum is B02's 25.
			Console.WriteLine("GetFiledMax(Goods, Qty) = " + da.GetFiledMax("Goods", "Qty"));
			Console.WriteLine("TestConn = " + da.TestConn());
		}
	}
}
