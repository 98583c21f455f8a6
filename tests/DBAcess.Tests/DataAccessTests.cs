/*
 * Tests the SQL Server access class against a TdsServer that stores its data in a SQLite file,
 * reached through DataAccessFactory and System.Data.SqlClient. xUnit creates a new instance for
 * each test, so the constructor and Dispose give every test its own server, port and database
 * file. Dump turns query results into compact strings for comparison.
 */
using System;
using System.Data;
using System.IO;
using DBAcess;
using SqlServerStandIn;
using Xunit;

namespace DBAcess.Tests
{
	/// <summary>
	/// Each test starts the SQL Server stand-in on a free port with a fresh database file and
	/// reaches it through DataAccessFactory and the real System.Data.SqlClient.
	/// </summary>
	public class DataAccessTests : IDisposable
	{
		/// <summary>
		/// A Guid name keeps each test's database file separate.
		/// </summary>
		private readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
		private readonly TdsServer server;
		private readonly MSSqlDataAccess da;

		public DataAccessTests()
		{
			// Port 0 lets the server choose a port, and Create reads the chosen one from
			// server.Port.
			server = new TdsServer(0, "sa", "secret", file);
			server.Start();
			da = (MSSqlDataAccess)Create("MSSQLServer", "secret");
		}

		public void Dispose()
		{
			server.Dispose();
			File.Delete(file);
		}

		private IDBAccess Create(string type, string password)
		{
			PersistenceProperty pp = new PersistenceProperty();
			pp.DatabaseType = type;
			pp.ConnectionString = string.Format("Data Source=127.0.0.1,{0};User ID=sa;Password={1};Initial Catalog=test", server.Port, password);
			return DataAccessFactory.CreateDataAccess(pp);
		}

		/// <summary>
		/// Joins each row's values with commas and ends each row with ";". DBNull prints as empty
		/// text, and an empty result gives "".
		/// </summary>
		private string Dump(string sql)
		{
			DataTable t = da.ExecuteDataTable(sql);
			string text = "";
			foreach (DataRow row in t.Rows)
			{
				text += string.Join(",", row.ItemArray) + ";";
			}
			return text;
		}

		[Fact]
		public void FactoryMatchesTypeNamesAndFallsBackToSqlServer()
		{
			Assert.IsType<MSSqlDataAccess>(Create("MSSQLServer", "secret"));
			// The surrounding spaces here and the lowercase "oracle" below show that type names
			// are matched after trimming and without regard to case.
			Assert.IsType<OracleDataAccess>(Create(" Oracle ", "secret"));
			Assert.IsType<OleDbDataAccess>(Create("OleDBSupported", "secret"));
			// Unknown names and the empty name fall back to SQL Server.
			Assert.IsType<MSSqlDataAccess>(Create("DB2", "secret"));
			Assert.IsType<MSSqlDataAccess>(Create("", "secret"));
			PersistenceProperty pp = new PersistenceProperty();
			pp.DatabaseType = "oracle";
			// DefaultPersistenceProperty is static, so this setting stays in place for later tests
			// in the same process.
			DataAccessFactory.DefaultPersistenceProperty = pp;
			Assert.IsType<OracleDataAccess>(DataAccessFactory.CreateDataAccess());
		}

		[Fact]
		public void ExecuteNonQueryReturnsRowsAffectedAndThrowsServerMessage()
		{
			da.ExecuteNonQuery("create table T (Code nvarchar(10) primary key, Qty int)");
			Assert.Equal(2, da.ExecuteNonQuery("insert into T values ('a', 1), ('b', 2)"));
			// The T-SQL form without FROM is rewritten by SqliteEngine.Rewrite into DELETE FROM.
			Assert.Equal(1, da.ExecuteNonQuery("Delete T where Code = 'a'"));
			Assert.Equal(0, da.ExecuteNonQuery(""));
			// Assert.Throws requires the exact type Exception, so server errors arrive wrapped in
			// a plain Exception that carries the server's message.
			Exception e = Assert.Throws<Exception>(() => da.ExecuteNonQuery("insert into Missing values (1)"));
			Assert.Contains("no such table: Missing", e.Message);
			Assert.Equal("b,2;", Dump("select * from T"));
			// the stand-in's SQLite checks a deferred key at commit: the failed commit is an error
			da.ExecuteNonQuery("create table C (Code nvarchar(10) references T (Code) deferrable initially deferred)");
			Assert.Contains("FOREIGN KEY", Assert.Throws<Exception>(() => da.ExecuteNonQuery("insert into C values ('x')")).Message);
			Assert.Equal("", Dump("select * from C"));
		}

		[Fact]
		public void ExecuteDatasetAndDataTableReturnWrittenRows()
		{
			da.ExecuteNonQuery("create table T (Code nvarchar(10) primary key, Price float)");
			da.ExecuteNonQuery("insert into T values ('a', 1.5), ('b', NULL)");
			DataSet ds = da.ExecuteDataset("select Code, Price from T order by Code");
			Assert.Equal("a", ds.Tables[0].Rows[0]["Code"]);
			// A float column comes back as a double.
			Assert.Equal(1.5, ds.Tables[0].Rows[0]["Price"]);
			Assert.Equal("a,1.5;b,;", Dump("select Code, Price from T order by Code"));
		}

		[Fact]
		public void UpdateInsertsAndChangesIdentityTableWithFullAndPartialDataTables()
		{
			// Rewrite turns this column into INTEGER PRIMARY KEY AUTOINCREMENT and adds a trigger
			// that aborts any update of Id.
			da.ExecuteNonQuery("create table People (Id int identity(1,1) primary key, Name nvarchar(50), Age int, City nvarchar(20))");
			DataTable full = new DataTable("People");
			full.Columns.Add("Id", typeof(int));
			full.Columns.Add("Name", typeof(string));
			full.Columns.Add("Age", typeof(int));
			full.Columns.Add("City", typeof(string));
			// The Id of 99 is ignored, and the row gets Id 1. The apostrophe checks how values are
			// quoted.
			full.Rows.Add(99, "O'Brien", 40, "Cork");
			Assert.True(da.Update(full));
			// some of the columns, the identity key last and not at its table position: left to the server
			DataTable partial = new DataTable("People");
			partial.Columns.Add("Name", typeof(string));
			partial.Columns.Add("Age", typeof(int));
			partial.Columns.Add("Id", typeof(int));
			partial.Rows.Add("Li", 30, null);
			da.Update(partial);
			// Update accepts the saved changes, so the row is no longer Added.
			Assert.Equal(DataRowState.Unchanged, partial.Rows[0].RowState);
			// changes leave the identity key alone, which the server refuses to set
			foreach (string sql in new string[] { "select * from People where Id = 1", "select Age, Id from People where Id = 2" })
			{
				DataTable loaded = da.ExecuteDataTable(sql);
				loaded.TableName = "People";
				// Only Age changes. If Id were included in the update, the identity trigger would
				// abort it.
				loaded.Rows[0]["Age"] = 50;
				da.Update(loaded);
			}
			Assert.Equal("1,O'Brien,50,Cork;2,Li,50,;", Dump("select * from People order by Id"));
		}

		[Fact]
		public void UpdateChangesAndDeletesRowsByTwoColumnKey()
		{
			da.ExecuteNonQuery("create table Stock (Shop nvarchar(10), Code nvarchar(10), Qty int, Note nvarchar(20), primary key (Shop, Code))");
			da.ExecuteNonQuery("insert into Stock values ('s1', 'a', 1, 'x'), ('s1', 'b', 2, 'y'), ('s2', 'a', 3, 'z')");
			DataTable all = da.ExecuteDataTable("select * from Stock order by Shop, Code");
			all.TableName = "Stock";
			all.Rows[0]["Note"] = "changed";
			// Changing part of the key requires the row to be found by its original values (s1,
			// b).
			all.Rows[1]["Code"] = "c";
			all.Rows[2].Delete();
			da.Update(all);
			// The deleted row is removed from the DataTable after Update.
			Assert.Equal(2, all.Rows.Count);
			Assert.Equal(DataRowState.Unchanged, all.Rows[0].RowState);
			// some of the columns: the other branch of the update builder; a changed key is found by its old value
			DataTable some = da.ExecuteDataTable("select Shop, Code, Qty from Stock where Code = 'c'");
			some.TableName = "Stock";
			some.Rows[0]["Shop"] = "s3";
			some.Rows[0]["Qty"] = 20;
			da.Update(some);
			// Note keeps "y" because the partial table has no Note column.
			Assert.Equal("s1,a,1,changed;s3,c,20,y;", Dump("select * from Stock order by Shop, Code"));
		}

		[Fact]
		public void UpdateOfDeletedRowWithoutPrimaryKeyThrows()
		{
			da.ExecuteNonQuery("create table Loose (Name nvarchar(10), Qty int)");
			da.ExecuteNonQuery("insert into Loose values ('a', 1)");
			DataTable t = da.ExecuteDataTable("select * from Loose");
			t.TableName = "Loose";
			t.Rows[0].Delete();
			Exception e = Assert.Throws<Exception>(() => da.Update(t));
			// With no primary key there is nothing to locate the deleted row by, so the library
			// throws its own message and the table is left as it was.
			Assert.Equal("未找到主键", e.Message);
			Assert.Equal("a,1;", Dump("select * from Loose"));
		}

		[Fact]
		public void TestConnChecksPassword()
		{
			Assert.True(da.TestConn());
			Assert.Equal(ConnectionState.Closed, ((IDBAccess)da).DbConnection.State);
			// A wrong password must fail as a DbException, which is what makes TestConn return
			// false.
			Assert.False(Create("MSSQLServer", "wrong").TestConn());
		}

		[Fact]
		public void GetFiledMaxGivesLargestValueOrZero()
		{
			da.ExecuteNonQuery("create table T (Code nvarchar(10) primary key, Qty int)");
			// An empty table gives 0 through the DBNull branch.
			Assert.Equal(0, da.GetFiledMax("T", "Qty"));
			da.ExecuteNonQuery("insert into T values ('a', 7), ('b', 12), ('c', 3)");
			Assert.Equal(12, da.GetFiledMax("T", "Qty"));
		}

		[Fact]
		public void CallerTransactionRollsBackOrCommits()
		{
			da.ExecuteNonQuery("create table T (Code nvarchar(10) primary key)");
			IDBAccess access = da;
			foreach (bool commit in new bool[] { false, true })
			{
				// The connection must be open before a transaction can begin on it.
				da.Open();
				// The first pass uses BeginTran and then RollBack, and the second uses
				// BeginTransaction and then Commit. Both passes check that da's Commit and
				// RollBack act on whichever transaction is open.
				IDbTransaction tran = commit ? access.BeginTransaction() : da.BeginTran();
				IDbCommand cmd = access.DbConnection.CreateCommand();
				// SqlClient refuses to run a command on a connection with a pending local
				// transaction unless that transaction is set on the command.
				cmd.Transaction = tran;
				cmd.CommandText = "insert into T values ('a')";
				Assert.Equal(1, cmd.ExecuteNonQuery());
				if (commit)
				{
					da.Commit();
				}
				else
				{
					da.RollBack();
				}
				Assert.Equal(commit ? "a;" : "", Dump("select * from T"));
			}
		}

		[Fact]
		public void CatalogGivesColumnsAndTables()
		{
			da.ExecuteNonQuery("create table B (Id int identity(1,1) primary key, Name nvarchar(20))");
			da.ExecuteNonQuery("create table A (Code varchar(5) primary key)");
			// Each column is listed with its xtype code: int gives 56 and nvarchar gives 231.
			Assert.Equal("Id,56;Name,231;", string.Join("", Array.ConvertAll(da.GetColumns("B").Select(), r => r[0] + "," + r[1] + ";")));
			// Rows are ordered by table name, so A comes before B even though B was created first.
			Assert.Equal("A,Code,167;B,Id,56;B,Name,231;", string.Join("", Array.ConvertAll(da.GetColumns().Select(), r => string.Join(",", r.ItemArray) + ";")));
			Assert.Equal("A;B;", string.Join("", Array.ConvertAll(da.Tables.Select(), r => r[0] + ";")));
		}
	}
}
