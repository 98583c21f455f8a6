/*
 * Implements SQL Server data access over one SqlConnection. Each query or statement runs inside
 * its own transaction, which is begun before the call and then committed or rolled back. Update
 * takes a changed DataTable and replays its deleted rows, then its modified rows, then its added
 * rows as generated DELETE, UPDATE and INSERT statements, one statement per row. Before building
 * statements it reads the table's column names, type codes, primary-key columns and identity
 * status from the catalog views. Values are written inline as literals: through NumericLiteral for
 * columns whose type code is in NumericTypeList, and otherwise through Quote inside single quotes.
 * The Stransaction field is shared by every method: BeginTransaction sets it and Commit or
 * RollBack clears it, so calls on one instance must not overlap.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Globalization;

namespace DBAcess
{
	/// <summary>
	/// SQL访问类
	/// </summary>
	public sealed class MSSqlDataAccess : DBAccess
	{
		/// <summary>
		/// The single connection used by every command in this class; the constructor also hands it
		/// to the base class through m_oConn.
		/// </summary>
		private SqlConnection Con;		// SQL链接
		/// <summary>
		/// The transaction in progress, or null when none is pending. BeginTransaction sets it;
		/// Commit and RollBack reset it to null.
		/// </summary>
		private SqlTransaction Stransaction; // SQL事务
		/// <summary>
		/// Type codes, held as strings, whose columns get unquoted literals. Lookups compare them
		/// against the string form of the catalog's xtype cell.
		/// </summary>
		private ArrayList NumericTypeList;
		
		/// <summary>
		/// 构造函数
		/// </summary>
		public MSSqlDataAccess(string ConnectionString)
		{
			// The connection is only configured here. BeginTransaction calls Open before each
			// command.
			Con = new SqlConnection();
			Con.ConnectionString = ConnectionString;
			m_oConn = Con;
			NumericTypeList = InitNumericTypeList();
		}

		/// <summary>
		/// 获取所有列集合
		/// </summary>
		/// <returns></returns>
		public override DataTable GetColumns()
		{
			// One row per column of every user table (type 'U'), ordered by table name and then by
			// column position. It goes through ExecuteDataset, so it runs in its own committed
			// transaction.
			return ExecuteDataset("select o.name as tablename,c.name,c.xtype from sys.syscolumns c,sys.objects o where c.id = o.object_id and o.type = 'U' order by o.name,c.colid").Tables[0];
		}
		/// <summary>
		/// 获取指定表中的所有列集合
		/// </summary>
		/// <param name="strTable">表名</param>
		/// <returns></returns>
		public override DataTable GetColumns(string strTable)
		{
			// Returns the name and xtype of each column of strTable, taken from the catalog rather
			// than from any loaded DataTable.
			return GetTableColList(strTable);
		}
		/// <summary>
		/// 获取指定数据库所有表集合
		/// </summary>
		public override DataTable Tables
		{
			get
			{
				// Tables[0] is the single result set of this query, one name per user table.
				return ExecuteDataset("select name from sys.objects where type = 'U' order by name").Tables[0];
			}
		}

		/// <summary>
		/// 构造链接，留哪里备用
		/// </summary>
		/// <param name="strServer"></param>
		/// <param name="strDataBase"></param>
		/// <param name="strUser"></param>
		/// <param name="strPwd"></param>
		protected override void InitConn(string strServer, string strDataBase, string strUser, string strPwd)
		{
		}

		/// <summary>
		/// 获取为执行操作的命令 留给备用
		/// </summary>
		/// <param name="strCmd"></param>
		/// <returns></returns>
		protected override System.Data.Common.DbCommand GetCmd(string strCmd)
		{
			// Always returns null; no caller in this class uses it.
			return null;
		}
		/// <summary>
		/// 获取只读数据集 留哪里备用
		/// </summary>
		protected override System.Data.Common.DbDataAdapter DbAdp
		{
			// Any read of this property throws.
			get{throw new Exception("The method or operation is not implemented.");}
			
		}

		/// <summary>
		/// 获取数据库的具体类型
		/// </summary>
		public override DBType DatabaseType
		{
			get{return DBType.SQL;}
		}

		public override IDbConnection DbConnection
		{
			get{return Con;}
		}

		/// <summary>
		/// Calls Open and starts a new transaction, which is stored in Stransaction so the command
		/// built next can attach to it. Every execute helper below calls this, so each statement
		/// gets its own transaction.
		/// </summary>
		public override IDbTransaction BeginTransaction()
		{
			Open();
			Stransaction = Con.BeginTransaction();
			return Stransaction;
		}

		/// <summary>
		/// Unlike BeginTransaction, this does not call Open, so it needs a connection that is
		/// already open.
		/// </summary>
		public IDbTransaction BeginTran()
		{
			
			Stransaction = Con.BeginTransaction();
			
			return Stransaction;
		}

		/// <summary>
		/// 提交事务
		/// </summary>
		public void Commit()
		{
			// Commits only when a transaction is pending and still bound to a connection. The
			// finally block closes the connection and clears the field in every case, so a second
			// Commit with nothing pending only calls Close.
			try
			{
				if(Stransaction!=null && Stransaction.Connection!=null)
				{
					Stransaction.Commit();
					Close();
					Stransaction = null;
				}
			}
			catch(SqlException e)
			{
				// A SqlException raised while committing is written to the console and rethrown, so the
				// caller does not see the commit as successful.
				Console.WriteLine(e.Message);				
				// A bare throw keeps the original SqlException and its stack trace.
				throw;
			}
			finally
			{
				Close();
				if(Stransaction!=null) Stransaction = null;
			}
		}

		/// <summary>
		/// 事务回滚
		/// </summary>
		public void RollBack()
		{
			// A SqlException during rollback is only written to the console and swallowed. Other
			// exception types propagate once the finally block has run.
			try
			{
				if(Stransaction!=null && Stransaction.Connection!=null)
				{
					Stransaction.Rollback();
				}
			}
			catch(SqlException e)
			{
				Console.WriteLine(e.Message);
			}
			finally
			{
				// Close and clearing the field run even if the rollback fails, so the next
				// BeginTransaction starts clean.
				Close();
				if(Stransaction!=null)
				{
					Stransaction = null;
				}
			}
		}

		/// <summary>
		/// SQL增删改执行
		/// </summary>
		/// <param name="commandText">执行语句</param>
		/// <returns></returns>
		public override int ExecuteNonQuery(string commandText)
		{
			int nRow = 0;
			// An empty command returns 0 before any connection or transaction is opened.
			if(commandText==string.Empty || commandText.Length<1) return 0;
			try
			{
				BeginTransaction();
				SqlCommand command = new SqlCommand(); 
				command.Connection = Con; 
				command.CommandType = CommandType.Text; 
				command.CommandText = commandText;
				command.Transaction = Stransaction;
				// nRow is the affected-row count reported by the server for the statement.
				nRow = command.ExecuteNonQuery();
				Commit();
			}
			catch(Exception e)
			{
				// Rolls back, then throws a new Exception that carries only the message, so
				// callers lose the original exception type.
				RollBack();
				throw new Exception(e.Message);
			}
			finally
			{
				// After the Commit or RollBack above, Stransaction is already null, so this call
				// only closes the connection.
				Commit();
			}
			return nRow;
		}

		/// <summary>
		/// SQL查询
		/// </summary>
		/// <param name="commandText">sql执行语句</param>
		/// <returns>返回结果集</returns>
		public override DataSet ExecuteDataset(string commandText)
		{
			// Runs a query inside its own transaction. adapter.Fill adds one DataTable to ds for
			// each result set the batch returns.
			DataSet ds = new DataSet();

			try
			{
				BeginTransaction();
				SqlCommand command = new SqlCommand(); 
				command.Connection = Con; 
				command.CommandType = CommandType.Text; 
				command.CommandText = commandText;
				command.Transaction = Stransaction;
				SqlDataAdapter adapter = new SqlDataAdapter(command);
				// Fill runs under the command's transaction because the command's Transaction
				// property is set on the line before the adapter is created.
				adapter.Fill(ds);
				Commit();
				
			}
			catch(Exception e)
			{
				RollBack();
				throw new Exception(e.Message);
			}
			return ds;
		}

		
		/// <summary>
		/// SQL查询
		/// </summary>
		/// <param name="commandText">sql执行语句</param>
		/// <returns>返回结果集</returns>
		public DataTable ExecuteDataTable(string commandText)
		{
			// Same flow as ExecuteDataset, but it returns only the first result table.
			DataSet ds = new DataSet();

			try
			{
				BeginTransaction();
				SqlCommand command = new SqlCommand(); 
				command.Connection = Con; 
				command.CommandType = CommandType.Text; 
				command.CommandText = commandText;
				command.Transaction = Stransaction;
				SqlDataAdapter adapter = new SqlDataAdapter(command);
				adapter.Fill(ds);
				Commit();
				
			}
			catch(Exception e)
			{
				RollBack();
				throw new Exception(e.Message);
			}
			return ds.Tables[0];
		}
		
		/// <summary>
		/// 更新操作
		/// </summary>
		/// <param name="Table"></param>
		/// <returns></returns>
		public bool Update(DataTable Table)
		{
			// Each row is written and committed as its own statement. If a row fails, the rows
			// already sent stay in the database and Table keeps its pending changes, because
			// AcceptChanges is not reached.
			try
			{
				ExecuteDataView(ObjectToDataView(Table));
			}
			catch(Exception ex)
			{
				// throw ex rethrows the same object, but the stack trace restarts at this line.
				throw ex;
			}
			// Marks every row Unchanged and drops the deleted ones, so a repeated Update with no
			// new edits sends no statements.
			Table.AcceptChanges();
			return true;
		}

		/// <summary>
		/// 将Datatable转化为dataview
		/// </summary>
		/// <param name="Table"></param>
		/// <returns></returns>
		private DataView ObjectToDataView(DataTable Table)
		{
			// Empty filter and sort strings select every row. ExecuteDataView then replaces the row
			// state filter once for each kind of change.
			return new DataView(Table,"","",DataViewRowState.CurrentRows);
		}

		/// <summary>
		/// 执行更新
		/// </summary>
		/// <param name="View"></param>
		private void ExecuteDataView(DataView View)
		{
			// 取出删除行
			View.RowStateFilter = DataViewRowState.Deleted;
			// Deletes go first, then updates, then inserts. If a row was deleted and a new row
			// added with the same key value, the DELETE runs before the INSERT.
			if(View.Count>0)
			{
				DelSqlList(View);
			}

			// 取出修改行
			View.RowStateFilter = DataViewRowState.ModifiedCurrent;
			// ModifiedCurrent exposes the edited values. The pre-edit key values are still read
			// later through DataRowVersion.Original.
			if(View.Count>0)
			{
				ModifySqlList(View);
			}
			
			// 取出新增行
			View.RowStateFilter = DataViewRowState.Added;
			if(View.Count>0)
			{
				AddSqlList(View);
			}
		}

		/// <summary>
		/// 删除处理
		/// </summary>
		/// <param name="dv"></param>
		private void DelSqlList(DataView dv)
		{
			// count tracks how many key terms have been appended to the WHERE clause of the
			// current row, so only the last term is written without " and ". The table name comes
			// from a copy of the view, which keeps the source DataTable's name, and that name must
			// match a table in the database.
			int count = 0;

			// 获取表名
			string strTableName = dv.ToTable().TableName;

			// 获取主键列
			ArrayList PKKeyList = GetPKColName(strTableName);

			//获取表列集合
			DataTable ColList = GetTableColList(strTableName);

			// In a view filtered to Deleted rows, indexing a DataRowView reads the Original
			// version, which is the only version a deleted row still has.
			foreach (DataRowView Row in dv)
			{
				try
				{
					string strWhere = string.Empty;

					for(int i=0;i<ColList.Rows.Count;i++)
					{					
						// With no primary key, the first column checked throws "未找到主键", so a table
						// without a primary key cannot have rows deleted through Update.
						if(PKKeyList.Count==0)
						{
							throw new Exception("未找到主键");
						}
						if(PKKeyList.Count>0)
						{
							for(int j =0;j<PKKeyList.Count;j++)
							{
								// The quoted text form is the default. It is replaced below for
								// key columns whose type code is numeric.
								string strValue = Quote(Row[PKKeyList[j].ToString()]);

								// Matches the catalog column to the key name after trimming and
								// upper-casing both, so the WHERE terms follow catalog column
								// order, not key order.
								if(ColList.Rows[i][0].ToString().ToUpper().Trim()==PKKeyList[j].ToString().ToUpper().Trim())
								{
									// Column 1 of ColList is xtype; ToString lets it match the
									// string codes in NumericTypeList.
									if(NumericTypeList.Contains(ColList.Rows[i][1].ToString()))
									{
										strValue = NumericLiteral(Row[PKKeyList[j].ToString()]);
										count ++;
										if(PKKeyList.Count==1)
										{
											// With a single numeric key Id = 42, the clause
											// becomes "Id=42".
											strWhere = strWhere +  PKKeyList[j].ToString() + "=" + strValue;
										}
										else
										{
											if(PKKeyList.Count>1 && count!=PKKeyList.Count)
											{
												// With two numeric keys A = 5 and B = 7, the first
												// match appends "A=5 and " (count 1 of 2) and the
												// second appends "B=7" (count 2 of 2).
												strWhere = strWhere +  PKKeyList[j].ToString() + "=" + strValue + " and ";
											}
											else
											{
												if(PKKeyList.Count>1 && count==PKKeyList.Count)
												{
													strWhere = strWhere +  PKKeyList[j].ToString() + "=" + strValue;
												}
											}
										}
									}
									else
									{
										count ++;
										if(PKKeyList.Count==1)
										{
											// Text keys are wrapped in quotes after Quote doubles
											// any embedded quote, so O'Brien becomes "Name=
											// 'O''Brien'".
											strWhere = strWhere +  PKKeyList[j].ToString() + "= '" + strValue + "'";
										}
										else
										{
											if(PKKeyList.Count>1 && count!=PKKeyList.Count)
											{
												strWhere = strWhere +  PKKeyList[j].ToString() + "= '" + strValue + "' and ";
											}
											else
											{
												if(PKKeyList.Count>1 && count==PKKeyList.Count)
												{
													strWhere = strWhere +  PKKeyList[j].ToString() + "= '" + strValue + "'";
												}
											}
										}
									}
								}
							}
						}
					}
					// 删除
					string sqlDel = string.Format("Delete {0} where {1}",strTableName,strWhere);
					// Each deleted row runs as its own ExecuteNonQuery, and so in its own
					// transaction.
					ExecuteNonQuery(sqlDel);
					strWhere = string.Empty;
					// Resets the counter so the next row's WHERE clause starts from an empty
					// state.
					count = 0;
				}
				catch(Exception ex)
				{
					// Rewraps any failure, keeping only the message.
					throw new Exception(ex.Message);
				}
			}
		}

		/// <summary>
		/// 修改处理
		/// </summary>
		/// <param name="dv"></param>
		private void ModifySqlList(DataView dv)
		{
			// 获取表名
			string strTableName = dv.ToTable().TableName;

			//获取表类集合
			DataTable ColList = GetTableColList(strTableName);

			//获取主键列
			ArrayList PKKeyList = GetPKColName(strTableName);

			// 判断是是否修改列字段数量
			int dvColCount = dv.ToTable().Columns.Count;

			// sql set 集合
			string uSetSql = string.Empty;
			// sql where 集合
			string uWhereSql = string.Empty;

			// uSetSql and uWhereSql are built for one row at a time and reset after each UPDATE
			// runs.
			foreach (DataRowView Row in dv)
			{
				try
				{
					//所有列字段修改
					if(dvColCount == ColList.Rows.Count)
					{
						// This branch runs when the view has as many columns as the catalog lists
						// for the table. It walks columns in catalog order and reads each value by
						// catalog name. A primary-key column whose type code is "56" and that the
						// catalog reports as identity is left out of the SET list; IsIdentityCol
						// runs a query for each such check.
						for(int i=0;i<ColList.Rows.Count;i++)
						{
							// 如果主键是自动增加不处理
							if(PKKeyList.Contains(ColList.Rows[i][0].ToString()) && ColList.Rows[i][1].ToString() == "56" && IsIdentityCol(strTableName,ColList.Rows[i][0].ToString().Trim()))
								continue;
							// DBNull turns into an empty string, so an empty string form is
							// written as NULL. Otherwise NumericLiteral supplies the literal, e.g.
							// Price 12.5 gives "Price = 12.5, ".
							if(NumericTypeList.Contains(ColList.Rows[i][1].ToString()))
							{
								if (i != ColList.Rows.Count - 1)
								{
									// The first assignment carries the "set " keyword; each later
									// one checks whether it has already been written.
									if(uSetSql.Contains("set"))
									{
										if(Row[ColList.Rows[i][0].ToString()].ToString()==string.Empty)
											uSetSql = uSetSql + ColList.Rows[i][0].ToString() + " = NULL, ";
										else
											uSetSql = uSetSql + ColList.Rows[i][0].ToString() + " = " + NumericLiteral(Row[ColList.Rows[i][0].ToString()]) + ", ";
									}
									else
									{
										if(Row[ColList.Rows[i][0].ToString()].ToString()==string.Empty)
											uSetSql = uSetSql + "set " + ColList.Rows[i][0].ToString() + " = NULL, ";
										else
											uSetSql = uSetSql + "set " + ColList.Rows[i][0].ToString() + " = " + NumericLiteral(Row[ColList.Rows[i][0].ToString()]) + ", ";
									}

								}
								else
								{
									if(uSetSql.Contains("set"))
									{
										if(Row[ColList.Rows[i][0].ToString()].ToString()==string.Empty)
											uSetSql = uSetSql + ColList.Rows[i][0].ToString() + " = NULL";
										else
											uSetSql = uSetSql + ColList.Rows[i][0].ToString() + " = " + NumericLiteral(Row[ColList.Rows[i][0].ToString()]);

									}
									else
									{
										if(Row[ColList.Rows[i][0].ToString()].ToString()==string.Empty)
											uSetSql = uSetSql + "set " + ColList.Rows[i][0].ToString() + " = NULL";
										else
											uSetSql = uSetSql + "set " + ColList.Rows[i][0].ToString() + " = " + NumericLiteral(Row[ColList.Rows[i][0].ToString()]);

									}
								}
							}
							else
							{
								// Non-numeric values are quoted after Quote doubles embedded
								// quotes. An empty string in a text column is written as NULL, the
								// same way DBNull is.
								if (i != ColList.Rows.Count - 1)
								{
									if(uSetSql.Contains("set"))
									{
										if(Row[ColList.Rows[i][0].ToString()].ToString()==string.Empty)
											uSetSql = uSetSql + ColList.Rows[i][0].ToString() + " = NULL, ";
										else
											uSetSql = uSetSql + ColList.Rows[i][0].ToString() + " = '" + Quote(Row[ColList.Rows[i][0].ToString()]) + "', ";

									}
									else
									{
										if(Row[ColList.Rows[i][0].ToString()].ToString()==string.Empty)
											uSetSql = uSetSql + "set " + ColList.Rows[i][0].ToString() + " = NULL, ";
										else
											uSetSql = uSetSql + "set " + ColList.Rows[i][0].ToString() + " = '" + Quote(Row[ColList.Rows[i][0].ToString()]) + "', ";
									}

								}
								else
								{
									if(uSetSql.Contains("set"))
									{
										if(Row[ColList.Rows[i][0].ToString()].ToString()==string.Empty)
											uSetSql = uSetSql + ColList.Rows[i][0].ToString() + " = NULL ";
										else
											uSetSql = uSetSql + ColList.Rows[i][0].ToString() + " = '" + Quote(Row[ColList.Rows[i][0].ToString()]) + "' ";

									}
									else
									{
										if(Row[ColList.Rows[i][0].ToString()].ToString()==string.Empty)
											uSetSql = uSetSql + "set " + ColList.Rows[i][0].ToString() + " = NULL ";
										else
											uSetSql = uSetSql + "set " + ColList.Rows[i][0].ToString() + " = '" + Quote(Row[ColList.Rows[i][0].ToString()]) + "' ";

									}
								}
							}
						}
	
						// The SET clause is complete at this point; the key check decides whether
						// a WHERE clause can be built.
						if(PKKeyList.Count==0)
						{
							throw new Exception("未找到主键");
						}
						if(PKKeyList.Count>0)
						{
							for(int i =0;i<PKKeyList.Count;i++)
							{
								// The key's original value finds the row even when the key itself was changed.
								string strValue = Quote(Row.Row[PKKeyList[i].ToString(), DataRowVersion.Original]);

								// ColList.DefaultView is shared, and its RowFilter stays set from
								// one lookup to the next, so each lookup sets it again before
								// reading ColView[0].
								DataView ColView = ColList.DefaultView;
								ColView.RowFilter = "name = '" + PKKeyList[i].ToString() + "'";
								if(ColView.Count==0)
									throw new Exception("未找到主键");

								// Here the xtype cell is compared through ToString. With keys
								// OrderId 7 and LineNo 2, both numeric, the clause becomes
								// "OrderId = 7 and LineNo = 2".
								if(NumericTypeList.Contains(ColView[0][1].ToString()))
								{
									strValue = NumericLiteral(Row.Row[PKKeyList[i].ToString(), DataRowVersion.Original]);
									if(i != PKKeyList.Count -1 )
									{
										uWhereSql = uWhereSql + PKKeyList[i].ToString() + " = " + strValue + " and ";
									}
									else
									{
										uWhereSql = uWhereSql +  PKKeyList[i].ToString() + " = " + strValue;
									}
								}
								else
								{
									if(i != PKKeyList.Count -1 )
									{
										uWhereSql = uWhereSql + PKKeyList[i].ToString() + " = '" + strValue + "' and ";
									}
									else
									{
										uWhereSql = uWhereSql +  PKKeyList[i].ToString() + " = '" + strValue + "'";
									}
								}
							}
						}
								
						// 修改
						string sqlUpdate = string.Format("Update {0} {1} where {2} ",strTableName,uSetSql.TrimEnd(',', ' '),uWhereSql);
						// TrimEnd(',', ' ') removes a trailing ", " left when the last column was
						// skipped, so "set Name = 'a', " becomes "set Name = 'a'".
						ExecuteNonQuery(sqlUpdate);
						// Both clauses are cleared so the next row starts from empty strings.
						uSetSql = string.Empty;
						uWhereSql = string.Empty;
					}
					else
					{
						// This branch runs when the view's column count differs from the
						// catalog's. The loop walks the DataTable's own columns, and any name
						// missing from the catalog throws "未找到列字段".
						DataTable dtColumns = dv.ToTable();
						for(int i=0;i<dtColumns.Columns.Count;i++)
						{
							string ColumnName = dtColumns.Columns[i].ColumnName;
							DataView ColTypeView = ColList.DefaultView;
							// Filters the shared catalog view to the one row for this column, to
							// read its type code.
							ColTypeView.RowFilter = "name = '" + ColumnName + "'";
							if(ColTypeView.Count==0)
								throw new Exception("未找到列字段");

							string xType = ColTypeView[0][1].ToString();

							// 如果主键是自动增加不处理
							if(PKKeyList.Contains(ColumnName) && xType == "56" && IsIdentityCol(strTableName, ColumnName))
								continue;

							if(NumericTypeList.Contains(xType))
							{
								if (i != dtColumns.Columns.Count - 1)
								{
									if(uSetSql.Contains("set"))
									{
										if(Row[ColumnName].ToString()==string.Empty)
											uSetSql = uSetSql + ColumnName + " = NULL, ";
										else
											uSetSql = uSetSql + ColumnName + " = " + NumericLiteral(Row[ColumnName]) + ", ";
									}
									else
									{
										if(Row[ColumnName].ToString()==string.Empty)
											uSetSql = uSetSql + "set " + ColumnName + " = NULL, ";
										else
											uSetSql = uSetSql + "set " + ColumnName + " = " + NumericLiteral(Row[ColumnName]) + ", ";
									}

								}
								else
								{
									if(uSetSql.Contains("set"))
									{
										if(Row[ColumnName].ToString()==string.Empty)
											uSetSql = uSetSql + ColumnName + " = NULL";
										else
											uSetSql = uSetSql + ColumnName + " = " + NumericLiteral(Row[ColumnName]);

									}
									else
									{
										if(Row[ColumnName].ToString()==string.Empty)
											uSetSql = uSetSql + "set " + ColumnName + " = NULL";
										else
											uSetSql = uSetSql + "set " + ColumnName + " = " + NumericLiteral(Row[ColumnName]);

									}
								}
							}
							else
							{
								if (i != dtColumns.Columns.Count - 1)
								{
									if(uSetSql.Contains("set"))
									{
										if(Row[ColumnName].ToString()==string.Empty)
											uSetSql = uSetSql + ColumnName + " = NULL, ";
										else
											uSetSql = uSetSql + ColumnName + " = '" + Quote(Row[ColumnName]) + "', ";
									}
									else
									{
										if(Row[ColumnName].ToString()==string.Empty)
											uSetSql = uSetSql + "set " + ColumnName + " = NULL, ";
										else
											uSetSql = uSetSql + "set " + ColumnName + " = '" + Quote(Row[ColumnName]) + "', ";
									}

								}
								else
								{
									if(uSetSql.Contains("set"))
									{
										if(Row[ColumnName].ToString()==string.Empty)
											uSetSql = uSetSql + ColumnName + " = NULL ";
										else
											uSetSql = uSetSql + ColumnName + " = '" + Quote(Row[ColumnName]) + "' ";

									}
									else
									{
										if(Row[ColumnName].ToString()==string.Empty)
											uSetSql = uSetSql + "set " + ColumnName + " = NULL ";
										else
											uSetSql = uSetSql + "set " + ColumnName + " = '" + Quote(Row[ColumnName]) + "' ";

									}
								}
							}

							// The WHERE clause is cleared and rebuilt inside the column loop, so
							// the UPDATE uses the copy built on the last pass.
							uWhereSql = string.Empty;
							if(PKKeyList.Count==0)
							{
								throw new Exception("未找到主键");
							}
							if(PKKeyList.Count>0)
							{
								for(int j =0;j<PKKeyList.Count;j++)
								{
									// Uses the key's original value, so the row is found even if
									// the key was edited.
									string strValue = Quote(Row.Row[PKKeyList[j].ToString(), DataRowVersion.Original]);

									DataView ColView = ColList.DefaultView;
									ColView.RowFilter = "name = '" + PKKeyList[j].ToString() + "'";
									if(ColView.Count==0)
										throw new Exception("未找到主键");

									// This compares the raw cell, not its string form, so a
									// numeric xtype value does not match the string codes in
									// NumericTypeList. The key value then stays quoted.
									if(NumericTypeList.Contains(ColView[0][1]))
									{
										if(j != PKKeyList.Count -1 )
										{
											uWhereSql = uWhereSql + PKKeyList[j].ToString() + " = " + strValue + " and ";
										}
										else
										{
											uWhereSql = uWhereSql +  PKKeyList[j].ToString() + " = " + strValue;
										}
									}
									else
									{
										if(j != PKKeyList.Count -1 )
										{
											uWhereSql = uWhereSql + PKKeyList[j].ToString() + " = '" + strValue + "' and ";
										}
										else
										{
											uWhereSql = uWhereSql +  PKKeyList[j].ToString() + " = '" + strValue + "'";
										}
									}
								}
							}
						}
						// 修改
						string sqlUpdate = string.Format("Update {0} {1} where {2} ",strTableName,uSetSql.TrimEnd(',', ' '),uWhereSql);
						// One UPDATE per modified row, each in its own transaction.
						ExecuteNonQuery(sqlUpdate);
						uSetSql = string.Empty;
						uWhereSql = string.Empty;
					}
				}
				catch(Exception ex)
				{
					// Rethrows the same exception object, with the stack trace restarting here.
					throw ex;
				}
			}
		}

		/// <summary>
		/// 新增处理
		/// </summary>
		/// <param name="dv"></param>
		private void AddSqlList(DataView dv)
		{
			// 获取表名
			string strTableName = dv.ToTable().TableName;

			//获取表类集合
			DataTable ColList = GetTableColList(strTableName);

			// 获取表主键列集合
			Hashtable PkList = GetPKColNames(strTableName);

			// 判断是是否修改列字段数量
			int dvColCount = dv.ToTable().Columns.Count;

			// sql into 集合
			string addIntoSql = string.Empty;
			// sql values 集合
			string addValueSql = string.Empty;


			// The column list is built once, because every added row shares the same columns. It
			// uses the same identity-key skip as the value loop below, so the column count and the
			// value count match.
			if(dvColCount == ColList.Rows.Count)
			{
				for (int i = 0; i < ColList.Rows.Count; i++)
				{
					// 如果主键是自动增加不处理
					if (PkList.Contains(ColList.Rows[i][0].ToString().Trim()))
					{
						// An identity key is left out of the column list; the empty branch is
						// deliberate.
						if (PkList[ColList.Rows[i][0].ToString().Trim()].ToString() == "56" && IsIdentityCol(strTableName,ColList.Rows[i][0].ToString().Trim()))
						{
						}
						else
						{
							// A comma follows every column except the last. If the last column is
							// skipped, the trailing comma is removed later by TrimEnd(',').
							if (i != ColList.Rows.Count - 1)
								addIntoSql = addIntoSql + ColList.Rows[i][0].ToString() + ",";
							else
								addIntoSql = addIntoSql + ColList.Rows[i][0].ToString();
						}
					}
					else
					{
						if (i != ColList.Rows.Count - 1)
							addIntoSql = addIntoSql + ColList.Rows[i][0].ToString() + ",";
						else
							addIntoSql = addIntoSql + ColList.Rows[i][0].ToString();
					}
				}
			}
			else
			{
				DataTable dtColumns = dv.ToTable();
				for(int i=0;i<dtColumns.Columns.Count;i++)
				{
					// 如果主键是自动增加不处理
					if (PkList.Contains(dtColumns.Columns[i].ColumnName))
					{
						if (PkList[dtColumns.Columns[i].ColumnName].ToString() == "56" && IsIdentityCol(strTableName,dtColumns.Columns[i].ColumnName))
						{
						}
						else
						{
							if (i != dtColumns.Columns.Count - 1)
								addIntoSql = addIntoSql + dtColumns.Columns[i].ColumnName + ",";
							else
								addIntoSql = addIntoSql + dtColumns.Columns[i].ColumnName;
						}
					}
					else
					{
						if (i != dtColumns.Columns.Count - 1)
							addIntoSql = addIntoSql + dtColumns.Columns[i].ColumnName + ",";
						else
							addIntoSql = addIntoSql + dtColumns.Columns[i].ColumnName;
					}
				}
			}

			// The VALUES list is built separately for each added row.
			foreach (DataRowView Row in dv)
			{
				try
				{
					if(dvColCount == ColList.Rows.Count)
					{
						for (int i = 0; i < ColList.Rows.Count; i++)
						{
							// 如果主键是自动增加不处理
							if (PkList.Contains(ColList.Rows[i][0].ToString().Trim()))
							{
								if (PkList[ColList.Rows[i][0].ToString().Trim()].ToString() == "56" && IsIdentityCol(strTableName,ColList.Rows[i][0].ToString().Trim()))
								{
									continue;
								}
							}

							// Numeric values are unquoted literals, e.g. 12.5 gives "12.5,".
							// DBNull or an empty string gives "NULL,".
							if(NumericTypeList.Contains(ColList.Rows[i][1].ToString()))
							{
								if (i != ColList.Rows.Count - 1)
								{
									if(Row[ColList.Rows[i][0].ToString()].ToString()==string.Empty)
										addValueSql = addValueSql + "NULL,";
									else
										addValueSql = addValueSql + NumericLiteral(Row[ColList.Rows[i][0].ToString()]) + ",";
								}
								else
								{
									if(Row[ColList.Rows[i][0].ToString()].ToString()==string.Empty)
										addValueSql = addValueSql + "NULL";
									else
										addValueSql = addValueSql + NumericLiteral(Row[ColList.Rows[i][0].ToString()]);
								}
							}
							else
							{
								if (i != ColList.Rows.Count - 1)
								{
									if(Row[ColList.Rows[i][0].ToString()].ToString()==string.Empty)
										addValueSql = addValueSql + "NULL,";
									else
										addValueSql = addValueSql + "'" + Quote(Row[ColList.Rows[i][0].ToString()]) + "',";
								}
								else
								{
									if(Row[ColList.Rows[i][0].ToString()].ToString()==string.Empty)
										addValueSql = addValueSql + "NULL";
									else
										addValueSql = addValueSql + "'" + Quote(Row[ColList.Rows[i][0].ToString()]) + "'";
								}
							}
						}
						
						// The INSERT runs only when at least one value was produced; the string is
						// empty only if every column was skipped.
						if(addValueSql!=string.Empty)												
						{
							// For example, columns Name and Price with values a and 12.5 give
							// "insert into T(Name,Price) values('a',12.5)".
							string sqlAdd = string.Format("insert into {0}({1}) values({2})",strTableName,addIntoSql.TrimEnd(','),addValueSql.TrimEnd(','));
							ExecuteNonQuery(sqlAdd);
							addValueSql = string.Empty;
						}
					}
					else
					{
						// The DataTable's own columns are walked in the same order used for
						// addIntoSql, and each type code is looked up in the catalog by name.
						DataTable dtColumns = dv.ToTable();
						for(int i=0;i<dtColumns.Columns.Count;i++)
						{
							string ColumnName = dtColumns.Columns[i].ColumnName;
							DataView ColTypeView = ColList.DefaultView;
							ColTypeView.RowFilter = "name = '" + ColumnName + "'";
							if(ColTypeView.Count==0)
								throw new Exception("未找到列字段");

							string xType = ColTypeView[0][1].ToString();

							if(PkList.Contains(ColumnName))
							{
								// An identity key gets no value, matching its absence from the
								// column list.
								if (PkList[ColumnName].ToString() == "56" && IsIdentityCol(strTableName, ColumnName))
								{
									continue;
								}
							}

							if(NumericTypeList.Contains(xType))
							{
								if (i != dtColumns.Columns.Count - 1)
								{
									if(Row[ColumnName].ToString()==string.Empty)
										addValueSql = addValueSql + "NULL,";
									else
										addValueSql = addValueSql + NumericLiteral(Row[ColumnName]) + ",";
								}
								else
								{
									if(Row[ColumnName].ToString()==string.Empty)
										addValueSql = addValueSql + "NULL";
									else
										addValueSql = addValueSql + NumericLiteral(Row[ColumnName]);
								}
							}
							else
							{
								if (i != dtColumns.Columns.Count - 1)
								{
									if(Row[ColumnName].ToString()==string.Empty)
										addValueSql = addValueSql + "NULL,";
									else
										addValueSql = addValueSql + "'" + Quote(Row[ColumnName]) + "',";
								}
								else
								{
									if(Row[ColumnName].ToString()==string.Empty)
										addValueSql = addValueSql + "NULL";
									else
										addValueSql = addValueSql + "'" + Quote(Row[ColumnName]) + "'";
								}
							}
						}
						// Unlike the branch above, this INSERT runs even if addValueSql is empty.
						string sqlAdd = string.Format("insert into {0}({1}) values({2})",strTableName,addIntoSql.TrimEnd(','),addValueSql.TrimEnd(','));
						ExecuteNonQuery(sqlAdd);
						addValueSql = string.Empty;
					}
				}
				catch(Exception ex)
				{
					// Rewraps any failure, keeping only the message.
					throw new Exception(ex.Message);
				}
			}
		}

		/// <summary>
		/// 获取表列集合
		/// </summary>
		/// <param name="TableName"></param>
		/// <returns></returns>
		private DataTable GetTableColList(string TableName)
		{	
			// The table is found by name alone, with its name escaped by Quote. The result has
			// columns name and xtype, which callers read by position ([0], [1]) and filter by the
			// name "name".
			string sqlString = string.Format("select name,xtype from sys.syscolumns where id = (select object_id from sys.objects where name='{0}') ",Quote(TableName));
			DataSet Output;
			
			try
			{
				Output = ExecuteDataset(sqlString);
			}
			catch
			{
				// Any failure in the query becomes this one generic message.
				throw new Exception("发生并发式错误。");
			}
			// Returns null when the query produced no result table.
			if(Output.Tables.Count==0 || Output==null)
				return null;
			
			return Output.Tables[0];
		}

		/// <summary>
		/// 获取主键列集合
		/// </summary>
		/// <param name="TableName"></param>
		/// <returns></returns>
		private ArrayList GetPKColName(string TableName)
		{
			ArrayList colNames = new ArrayList();
			// Joins each column to its table's PK constraint, the index of the same name, and that
			// index's key columns, giving one row per primary-key column.
			string sqlString = string.Format("SELECT syscolumns.name FROM syscolumns,sysobjects,sysindexes,sysindexkeys WHERE syscolumns.id = object_id('{0}') AND sysobjects.xtype = 'PK' AND sysobjects.parent_obj = syscolumns.id AND sysindexes.id = syscolumns.id AND sysobjects.name = sysindexes.name AND sysindexkeys.id = syscolumns.id AND sysindexkeys.indid = sysindexes.indid AND syscolumns.colid = sysindexkeys.colid",Quote(TableName));
			DataSet Output;
			try
			{
				Output = ExecuteDataset(sqlString);
			}
			catch
			{
				throw new Exception("发生并发式错误。");
			}
			// Returns an empty list when there is no result table, which callers treat as "no
			// primary key".
			if(Output.Tables.Count==0 || Output==null)
				return colNames;
			foreach(DataRow row in Output.Tables[0].Rows)
			{
				colNames.Add(row[0].ToString());
			}
			return colNames;
		}

		/// <summary>
		/// 获取主键列集合
		/// </summary>
		/// <param name="TableName"></param>
		/// <returns></returns>
		private Hashtable GetPKColNames(string TableName)
		{
			// Same catalog join as GetPKColName, but it maps each key column name to its xtype.
			Hashtable PKList = new Hashtable();
			string sqlString = string.Format("SELECT syscolumns.name,syscolumns.xtype FROM syscolumns,sysobjects,sysindexes,sysindexkeys WHERE syscolumns.id = object_id('{0}') AND sysobjects.xtype = 'PK' AND sysobjects.parent_obj = syscolumns.id AND sysindexes.id = syscolumns.id AND sysobjects.name = sysindexes.name AND sysindexkeys.id = syscolumns.id AND sysindexkeys.indid = sysindexes.indid AND syscolumns.colid = sysindexkeys.colid",Quote(TableName));
			DataSet Output;
			try
			{
				Output = ExecuteDataset(sqlString);
			}
			catch
			{
				throw new Exception("发生并发式错误。");
			}
			if(Output.Tables.Count==0 || Output==null)
				return PKList;
			foreach(DataRow row in Output.Tables[0].Rows)
			{
				// Both name and type are trimmed; callers compare the type code to "56" as a
				// string. Hashtable.Add throws if a name appears twice.
				PKList.Add(row[0].ToString().Trim(),row[1].ToString().Trim());
			}
			return PKList;
		}

		/// <summary>
		/// 判断列是否是自动增长列
		/// </summary>
		/// <param name="TableName"></param>
		/// <param name="ColName"></param>
		private bool IsIdentityCol(string TableName, string ColName)
		{
			// The batch returns the text 'True' or 'False', which Convert.ToBoolean parses. If
			// COLUMNPROPERTY returns NULL, for example for an unknown column, the comparison is
			// not true and the result is 'False'.
			string sqlstr = string.Format("declare @ReturnValue varchar(10)  if columnproperty(object_id('{0}'),'{1}','IsIdentity')=1 set @ReturnValue = 'True' else set @ReturnValue = 'False'  select @ReturnValue as retValue", Quote(TableName), Quote(ColName));
			bool returnValue = false;
			try
			{
				// Runs in its own transaction, which Commit closes afterwards. Because the update
				// and insert loops call it, the connection is opened and closed again for each
				// check.
				BeginTransaction();
				SqlCommand command = new SqlCommand();
				command.Connection = Con;
				command.CommandType = CommandType.Text;
				command.CommandText = sqlstr;
				command.Transaction = Stransaction;
				returnValue = Convert.ToBoolean(command.ExecuteScalar());
				Commit();

			}
			catch (Exception e)
			{
				RollBack();
				throw new Exception(e.Message);
			}
			return returnValue;
		}

		/// <summary>
		/// 转义SQL字符串中的单引号
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		private static string Quote(object value)
		{
			// null gives an empty string, and DBNull already gives an empty string through
			// ToString. Each single quote is doubled, so a'b becomes a''b.
			if(value == null) return string.Empty;
			return value.ToString().Replace("'", "''");
		}

		/// <summary>
		/// 获取数值列的SQL字面值
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		private static string NumericLiteral(object value)
		{
			if(value == null) return string.Empty;
			// Formatting with the invariant culture always gives "." as the decimal separator,
			// e.g. 12.5 stays "12.5" even under a culture that writes 12,5.
			IFormattable formattable = value as IFormattable;
			string text = (formattable != null ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString()).Trim();
			double number;
			// The text must parse as a finite double, exponent forms such as 1E3 included;
			// anything else throws FormatException, which the callers wrap.
			if(!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) || double.IsNaN(number) || double.IsInfinity(number))
				throw new FormatException("数值格式不正确：" + text);
			// Returns the formatted text rather than the parsed double, so a decimal keeps all its
			// digits.
			return text;
		}

		/// <summary>
		/// 填充实始数据
		/// </summary>
		/// <returns></returns>
		private ArrayList InitNumericTypeList()
		{
			// The codes are stored as strings so they match the ToString form of catalog xtype
			// values.
			ArrayList list = new ArrayList();
			list.Add("56");
			list.Add("268");
			list.Add("106");
			list.Add("62");
			list.Add("127");
			list.Add("59");
			list.Add("48");
			return list;
		}
	}
}
