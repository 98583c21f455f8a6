// Stand-in for SQL Server, not SQL Server: the SQLite side of one client connection.
// It rewrites the few T-SQL forms that the library sends and SQLite lacks, offers SQL Server's
// catalog as temp views over SQLite's own tables, and runs the SQL on one SqliteConnection.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
	/// <summary>One result set: column names, kinds ('i' bigint, 'f' float, 's' nvarchar) and rows.</summary>
	public class ResultSet
	{
		public string[] Names;
		public char[] Kinds;
		public List<object[]> Rows = new List<object[]>();
	}

	public class SqliteEngine : IDisposable
	{
		private readonly SqliteConnection conn;

		private const string Catalog = @"
CREATE TEMP VIEW sys_objects AS SELECT rowid AS object_id, name COLLATE NOCASE AS name, 'U' AS type
	FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%';
CREATE TEMP VIEW syscolumns AS SELECT o.object_id AS id, c.name COLLATE NOCASE AS name, xtype(c.type) AS xtype, c.cid + 1 AS colid
	FROM sys_objects o, pragma_table_info(o.name, 'main') c ORDER BY o.object_id, c.cid;
CREATE TEMP VIEW sysindexkeys AS SELECT o.object_id AS id, 1 AS indid, c.cid + 1 AS colid, c.pk AS keyno
	FROM sys_objects o, pragma_table_info(o.name, 'main') c WHERE c.pk > 0 ORDER BY o.object_id, c.pk;
CREATE TEMP VIEW sysindexes AS SELECT DISTINCT o.object_id AS id, ('PK_' || o.name) COLLATE NOCASE AS name, 1 AS indid
	FROM sys_objects o, sysindexkeys k WHERE k.id = o.object_id;
CREATE TEMP VIEW sysobjects AS SELECT object_id AS id, name, 'U' AS xtype, 0 AS parent_obj FROM sys_objects
	UNION ALL SELECT -id, name, 'PK', id FROM sysindexes;";

		// SQL Server's xtype codes by the first word of a column's declared type.
		private static readonly Dictionary<string, long> XTypes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase)
		{
			{ "int", 56 }, { "integer", 56 }, { "bigint", 127 }, { "smallint", 52 }, { "tinyint", 48 }, { "bit", 104 },
			{ "decimal", 106 }, { "numeric", 108 }, { "float", 62 }, { "real", 59 }, { "money", 60 }, { "datetime", 61 },
			{ "nvarchar", 231 }, { "varchar", 167 }, { "nchar", 239 }, { "char", 175 }, { "ntext", 99 }, { "text", 35 }
		};

		public SqliteEngine(string databaseFile)
		{
			conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databaseFile, Pooling = false, DefaultTimeout = 30, ForeignKeys = true }.ToString());
			conn.Open();
			conn.CreateFunction("xtype", (string type) =>
			{
				long code;
				string word = Regex.Match(type ?? "", @"^\s*(\w*)").Groups[1].Value;
				return XTypes.TryGetValue(word, out code) ? code : 231L;
			});
			conn.CreateFunction("object_id", (string name) => Scalar(
				"SELECT object_id FROM sys_objects WHERE name = $a", name, null));
			// A column is an identity column when it is its table's single key column declared INTEGER (SQLite's rowid alias).
			conn.CreateFunction("columnproperty", (long? id, string column, string property) => Scalar(
				"SELECT count(*) = 1 AND max(name = $b COLLATE NOCASE AND upper(type) = 'INTEGER') FROM pragma_table_info((SELECT name FROM sys_objects WHERE object_id = $a), 'main') WHERE pk > 0",
				id, column));
			Run(Catalog);
		}

		private object Scalar(string sql, object a, object b)
		{
			using (SqliteCommand cmd = conn.CreateCommand())
			{
				cmd.CommandText = sql;
				cmd.Parameters.AddWithValue("$a", a ?? DBNull.Value);
				cmd.Parameters.AddWithValue("$b", b ?? DBNull.Value);
				object value = cmd.ExecuteScalar();
				return value == DBNull.Value ? null : value;
			}
		}

		/// <summary>Runs SQL without a result: the catalog, and BEGIN, COMMIT or ROLLBACK.</summary>
		public void Run(string sql)
		{
			using (SqliteCommand cmd = conn.CreateCommand())
			{
				cmd.CommandText = sql;
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>The T-SQL that SQLite lacks, rewritten outside string literals.</summary>
		public static string Rewrite(string sql)
		{
			// SQL Server refuses to set an identity column: a trigger on the new table does the same.
			Match identity = Regex.Match(sql, @"\bcreate\s+table\s+(\w+)\s*\([^']*?\b(\w+)\s+int\s+identity\b", RegexOptions.IgnoreCase);
			if (identity.Success)
			{
				sql += string.Format(";\nCREATE TRIGGER identity_{0} BEFORE UPDATE OF {1} ON {0} BEGIN SELECT RAISE(ABORT, 'Cannot update identity column ''{1}''.'); END", identity.Groups[1].Value, identity.Groups[2].Value);
			}
			// declare @v ... if C set @v = A else set @v = B select @v as n
			sql = Regex.Replace(sql, @"^\s*declare\s+@(\w+)\s+\S+\s+if\s+(.+?)\s+set\s+@\1\s*=\s*(.+?)\s+else\s+set\s+@\1\s*=\s*(.+?)\s+select\s+@\1\s+as\s+(\w+)\s*$",
				"SELECT CASE WHEN $2 THEN $3 ELSE $4 END AS $5", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			string[] parts = Regex.Split(sql, @"('(?:[^']|'')*')");
			for (int i = 0; i < parts.Length; i += 2)
			{
				string part = Regex.Replace(parts[i], @"\bsys\.(objects\b)?", m => m.Groups[1].Success ? "sys_objects" : "", RegexOptions.IgnoreCase);
				part = Regex.Replace(part, @"\bdelete\s+(?!from\b)", "DELETE FROM ", RegexOptions.IgnoreCase);
				parts[i] = Regex.Replace(part, @"\bint\s+identity\s*\(\s*1\s*,\s*1\s*\)\s+primary\s+key\b", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
			}
			return string.Concat(parts);
		}

		/// <summary>Runs a batch; gives its result sets and the rows that its statements changed.</summary>
		public List<ResultSet> Execute(string sql, out long changes)
		{
			List<ResultSet> results = new List<ResultSet>();
			long before = TotalChanges();
			using (SqliteCommand cmd = conn.CreateCommand())
			{
				cmd.CommandText = Rewrite(sql);
				using (SqliteDataReader reader = cmd.ExecuteReader())
				{
					do
					{
						if (reader.FieldCount > 0)
						{
							results.Add(Read(reader));
						}
					}
					while (reader.NextResult());
				}
			}
			changes = TotalChanges() - before;
			return results;
		}

		private static ResultSet Read(SqliteDataReader reader)
		{
			int n = reader.FieldCount;
			ResultSet rs = new ResultSet { Names = new string[n], Kinds = new char[n] };
			while (reader.Read())
			{
				object[] row = new object[n];
				for (int i = 0; i < n; i++)
				{
					row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
					char kind = row[i] is long ? 'i' : row[i] is double ? 'f' : row[i] == null ? '\0' : 's';
					// all integers bigint, integers and reals float, else nvarchar
					if (kind != '\0' && rs.Kinds[i] != 's' && kind != rs.Kinds[i])
					{
						rs.Kinds[i] = rs.Kinds[i] == '\0' ? kind : kind == 's' ? 's' : 'f';
					}
				}
				rs.Rows.Add(row);
			}
			for (int i = 0; i < n; i++)
			{
				rs.Names[i] = reader.GetName(i);
				if (rs.Kinds[i] == '\0')
				{
					string type = reader.GetDataTypeName(i).ToUpperInvariant();
					rs.Kinds[i] = type.Contains("INT") ? 'i' : Regex.IsMatch(type, "REAL|FLOA|DOUB|DEC|NUM|MONEY") ? 'f' : 's';
				}
			}
			return rs;
		}

		private long TotalChanges()
		{
			return SQLitePCL.raw.sqlite3_total_changes(conn.Handle);
		}

		public bool InTransaction
		{
			get { return SQLitePCL.raw.sqlite3_get_autocommit(conn.Handle) == 0; }
		}

		public void Dispose()
		{
			conn.Dispose();
		}
	}
}
