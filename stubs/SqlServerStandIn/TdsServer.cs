// Stand-in for SQL Server, not SQL Server: listens on 127.0.0.1 and speaks the part of TDS that
// System.Data.SqlClient uses (pre-login without encryption, login, SQL batches, transaction
// requests, its own @@trancount check); each client connection gets its own SqliteEngine on the
// one database file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
	/// <summary>
	/// Accepts clients on the loopback address only, with one background thread for each
	/// connection. After login, each connection opens its own SqliteEngine on the shared database
	/// file. It reads whole TDS messages and answers pre-login, login, SQL batches, transaction
	/// requests and a single kind of RPC, with replies built by Writer.
	/// </summary>
	public class TdsServer : IDisposable
	{
		private readonly TcpListener listener;
		private readonly string user, password, databaseFile;
		private long lastTransactionId;

		public TdsServer(int port, string user, string password, string databaseFile)
		{
			this.user = user;
			this.password = password;
			this.databaseFile = databaseFile;
			listener = new TcpListener(IPAddress.Loopback, port);
		}

		/// <summary>The port it listens on (a free one when it was made with port 0).</summary>
		public int Port
		{
			get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
		}

		public void Start()
		{
			listener.Start();
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						TcpClient client = listener.AcceptTcpClient();
						client.NoDelay = true;
						new Thread(() => Serve(client)) { IsBackground = true }.Start();
					}
				}
				catch (SocketException)
				{
					// stopped
				}
			}) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			listener.Stop();
		}

		private void Serve(TcpClient client)
		{
			SqliteEngine engine = null;
			int packetSize = 4096;
			long transactionId = 0;
			try
			{
				using (client)
				{
					NetworkStream stream = client.GetStream();
					while (Receive(stream, out byte type, out byte status, out byte[] body))
					{
						Writer w = new Writer();
						if (type == 0x12)
						{
							// VERSION, ENCRYPTION = not supported, MARS = off
							w.Bytes(0x00, 0, 16, 0, 6, 0x01, 0, 22, 0, 1, 0x04, 0, 23, 0, 1, 0xFF, 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02, 0x00);
						}
						else if (type == 0x10)
						{
							packetSize = BitConverter.ToInt32(body, 8);
							// Checks the one user name and password given on the command line,
							// where SQL Server checks its own logins.
							if (LoginField(body, 40, false) != user || LoginField(body, 44, true) != password)
							{
								w.Error(18456, 1, 14, "Login failed for user '" + LoginField(body, 40, false) + "'.");
								w.Done(0x0002, 0, 0);
								Send(stream, w, 4096);
								return;
							}
							engine = new SqliteEngine(databaseFile);
							byte[] name = Encoding.Unicode.GetBytes("SqlServerStandIn");
							w.Bytes(0xAD);
							w.U16(1 + 4 + 1 + name.Length + 4);
							w.Bytes(0x01, 0x74, 0x00, 0x00, 0x04, (byte)(name.Length / 2));
							w.Bytes(name);
							w.Bytes(0x0F, 0x00, 0x07, 0xD0);
							// ENVCHANGE 7: the server's collation, which the client needs to send parameters
							w.Bytes(0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0);
							w.Done(0, 0, 0);
						}
						else
						{
							// On a reset-connection request this only rolls back an open
							// transaction, while SQL Server also resets the rest of the session
							// state.
							if ((status & 0x08) != 0 && engine.InTransaction)
							{
								engine.Run("ROLLBACK");
							}
							int start = BitConverter.ToInt32(body, 0);
							if (type == 0x01)
							{
								Batch(engine, w, Encoding.Unicode.GetString(body, start, body.Length - start));
							}
							else if (type == 0x0E)
							{
								Transaction(engine, w, BitConverter.ToUInt16(body, start), ref transactionId);
							}
							else if (type == 0x03)
							{
								Rpc(engine, w, body, start);
							}
						}
						Send(stream, w, type == 0x12 || type == 0x10 ? 4096 : packetSize);
					}
				}
			}
			catch (Exception)
			{
				// the client went away, or sent what this stand-in does not know
			}
			finally
			{
				if (engine != null)
				{
					engine.Dispose();
				}
			}
		}

		private static string LoginField(byte[] login, int at, bool password)
		{
			int offset = BitConverter.ToUInt16(login, at), length = BitConverter.ToUInt16(login, at + 2) * 2;
			byte[] text = new byte[length];
			for (int i = 0; i < length; i++)
			{
				int x = login[offset + i];
				text[i] = password ? (byte)((((x ^ 0xA5) << 4) | ((x ^ 0xA5) >> 4)) & 0xFF) : (byte)x;
			}
			return Encoding.Unicode.GetString(text);
		}

		private static void Batch(SqliteEngine engine, Writer w, string sql)
		{
			List<ResultSet> results;
			long changes;
			try
			{
				results = engine.Execute(sql, out changes);
			}
			catch (Exception e)
			{
				w.Failure(e);
				return;
			}
			foreach (ResultSet rs in results)
			{
				w.Columns(rs);
				foreach (object[] row in rs.Rows)
				{
					w.Row(rs.Kinds, row);
				}
				w.Done(0x0011, 0xC1, rs.Rows.Count);
			}
			w.Done(changes > 0 ? 0x0010 : 0x0000, 0, changes);
		}

		/// <summary>
		/// Only begin, commit and rollback requests do anything here; any other request, such as a
		/// save point, gets a plain DONE, unlike SQL Server.
		/// </summary>
		private void Transaction(SqliteEngine engine, Writer w, int request, ref long transactionId)
		{
			try
			{
				if (request == 5)
				{
					engine.Run("BEGIN");
					transactionId = Interlocked.Increment(ref lastTransactionId);
					w.TransactionChange(8, transactionId, 0);
				}
				else if (request == 7 || request == 8)
				{
					engine.Run(request == 7 ? "COMMIT" : "ROLLBACK");
					w.TransactionChange(request == 7 ? (byte)9 : (byte)10, 0, transactionId);
					transactionId = 0;
				}
				w.Done(0, 0, 0);
			}
			catch (Exception e)
			{
				w.Failure(e);
			}
		}

		/// <summary>
		/// An RPC: only the sp_executesql "set @out = @@trancount" that the client sends itself after a
		/// failed commit. The statement is the first parameter: name, status, NVARCHAR type, maximum
		/// length and collation, then its length in bytes and its text.
		/// </summary>
		private static void Rpc(SqliteEngine engine, Writer w, byte[] body, int at)
		{
			// Runs no stored procedure: only sp_executesql with set @x = @@trancount gives a
			// value, and every other RPC fails, unlike SQL Server.
			at += BitConverter.ToUInt16(body, at) == 0xFFFF ? 6 : 4 + BitConverter.ToUInt16(body, at) * 2;
			at += 1 + body[at] * 2 + 1 + 8;
			Match set = Regex.Match(Encoding.Unicode.GetString(body, at + 2, BitConverter.ToUInt16(body, at)), @"^\s*set\s+(@\w+)\s*=\s*@@trancount\s*$", RegexOptions.IgnoreCase);
			if (!set.Success)
			{
				w.Failure(new NotSupportedException("The stand-in runs no RPC but set @x = @@trancount."));
				return;
			}
			w.ReturnValue(set.Groups[1].Value, engine.InTransaction ? 1 : 0);
			w.Done(0, 0, 0);
		}

		/// <summary>Reads one whole message: the packets up to the one with the end-of-message bit.</summary>
		private static bool Receive(Stream stream, out byte type, out byte status, out byte[] body)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			type = status = 0;
			body = null;
			bool first = true;
			do
			{
				if (!Fill(stream, header, 8))
				{
					return false;
				}
				byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
				if (!Fill(stream, data, data.Length))
				{
					return false;
				}
				message.Write(data, 0, data.Length);
				if (first)
				{
					type = header[0];
					status = header[1];
					first = false;
				}
			}
			while ((header[1] & 0x01) == 0);
			body = message.ToArray();
			return true;
		}

		private static bool Fill(Stream stream, byte[] buffer, int count)
		{
			for (int read = 0, n; read < count; read += n)
			{
				n = stream.Read(buffer, read, count - read);
				if (n == 0)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>Sends a reply of type 0x04, split at the packet size.</summary>
		private static void Send(Stream stream, Writer w, int packetSize)
		{
			byte[] reply = w.ToArray();
			int offset = 0;
			byte id = 1;
			do
			{
				int length = Math.Min(packetSize - 8, reply.Length - offset);
				bool last = offset + length == reply.Length;
				stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 51, id++, 0 }, 0, 8);
				stream.Write(reply, offset, length);
				offset += length;
			}
			while (offset < reply.Length);
			stream.Flush();
		}

		/// <summary>Builds the tokens of a reply.</summary>
		private class Writer
		{
			private readonly MemoryStream buffer = new MemoryStream();

			public byte[] ToArray()
			{
				return buffer.ToArray();
			}

			public void Bytes(params byte[] bytes)
			{
				buffer.Write(bytes, 0, bytes.Length);
			}

			public void U16(int value)
			{
				Bytes(BitConverter.GetBytes((ushort)value));
			}

			private void Text(string text, bool wide)
			{
				byte[] bytes = Encoding.Unicode.GetBytes(text);
				if (wide)
				{
					U16(text.Length);
				}
				else
				{
					Bytes((byte)text.Length);
				}
				Bytes(bytes);
			}

			public void Done(int status, int command, long count)
			{
				Bytes(0xFD);
				U16(status);
				U16(command);
				Bytes(BitConverter.GetBytes(count));
			}

			public void Error(int number, byte state, byte severity, string message)
			{
				string server = "SqlServerStandIn";
				Bytes(0xAA);
				U16(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4);
				Bytes(BitConverter.GetBytes(number));
				Bytes(state, severity);
				Text(message, true);
				Text(server, false);
				Text("", false);
				Bytes(BitConverter.GetBytes(0));
			}

			/// <summary>RETURNVALUE of an int output parameter: ordinal, name, status, user type, flags, INTN(4), value.</summary>
			public void ReturnValue(string name, int value)
			{
				Bytes(0xAC);
				U16(0);
				Text(name, false);
				Bytes(0x01, 0, 0, 0, 0, 0x01, 0x00, 0x26, 4, 4);
				Bytes(BitConverter.GetBytes(value));
			}

			/// <summary>A failed request: its error, SQLite's code and message, then DONE with the error bit.</summary>
			public void Failure(Exception e)
			{
				Error(e is SqliteException ? ((SqliteException)e).SqliteErrorCode : 50000, 1, 16, e.Message);
				Done(0x0002, 0, 0);
			}

			/// <summary>ENVCHANGE 8 (begin), 9 (commit) or 10 (rollback): new and old transaction ids, 0 for none.</summary>
			public void TransactionChange(byte kind, long newId, long oldId)
			{
				Bytes(0xE3);
				U16(1 + (newId != 0 ? 9 : 1) + (oldId != 0 ? 9 : 1));
				Bytes(kind);
				foreach (long id in new long[] { newId, oldId })
				{
					Bytes((byte)(id != 0 ? 8 : 0));
					if (id != 0)
					{
						Bytes(BitConverter.GetBytes(id));
					}
				}
			}

			public void Columns(ResultSet rs)
			{
				Bytes(0x81);
				U16(rs.Names.Length);
				for (int i = 0; i < rs.Names.Length; i++)
				{
					Bytes(0, 0, 0, 0, 0x01, 0x00);
					if (rs.Kinds[i] == 'i')
					{
						Bytes(0x26, 8);
					}
					else if (rs.Kinds[i] == 'f')
					{
						Bytes(0x6D, 8);
					}
					else
					{
						Bytes(0xE7, 0xFF, 0xFF, 0x09, 0x04, 0xD0, 0x00, 0x34);
					}
					Text(rs.Names[i], false);
				}
			}

			public void Row(char[] kinds, object[] row)
			{
				Bytes(0xD1);
				for (int i = 0; i < row.Length; i++)
				{
					if (kinds[i] != 's')
					{
						if (row[i] == null)
						{
							Bytes(0);
							continue;
						}
						Bytes(8);
						Bytes(kinds[i] == 'i' ? BitConverter.GetBytes((long)row[i]) : BitConverter.GetBytes(Convert.ToDouble(row[i])));
					}
					else if (row[i] == null)
					{
						Bytes(0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF);
					}
					else
					{
						byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], System.Globalization.CultureInfo.InvariantCulture));
						Bytes(BitConverter.GetBytes((long)text.Length));
						if (text.Length > 0)
						{
							Bytes(BitConverter.GetBytes(text.Length));
							Bytes(text);
						}
						Bytes(0, 0, 0, 0);
					}
				}
			}
		}
	}
}
