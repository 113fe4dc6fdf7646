/*
 * Wraps System.Data.SQLite behind IDbConnection helpers: callers build a connection with conn,
 * open it through open or openRunClose, create parameterized commands with command and p, and read
 * rows with readerSelect or readerFirst. Writes go through transaction, which runs a batch of
 * commands in order and commits or rolls back all of them together. Every open helper closes the
 * connection in a finally block through SystemDataSqliteForceCloseFile, so work needing the
 * connection must finish inside its callback.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Collections.Generic;

namespace CALTADEX.CALVORIX.SQL
{
	public static class CFRDB
	{
		public static IDbConnection conn(String connectionString)
		{
			// The connection is returned unopened; the open helpers below call Open.
			return new SQLiteConnection(connectionString);
		}

		public static void touch(String file)
		{
			SQLiteConnection.CreateFile(file);
		}

		public static IDataParameter p(String name, DbType t, Object val)
		{
			// Each typed overload of p forwards here with the DbType matching its argument, e.g.
			// p("@v", 3) gives DbType.Int32.
			return new SQLiteParameter(t) { ParameterName = name, Value = val };
		}

		public static IDataParameter p(String name, String v)
		{
			return p(name, DbType.String, v);
		}

		public static IDataParameter p(String name, int v)
		{
			return p(name, DbType.Int32, v);
		}

		public static IDataParameter p(String name, long v)
		{
			return p(name, DbType.Int64, v);
		}

		public static IDbCommand command(
			IDbConnection c,
			String sql,
			IEnumerable<IDataParameter> parameters = null)
		{
			IDbCommand cmd = c.CreateCommand();

			cmd.CommandText = sql;

			if (parameters != null)
			{
				foreach (IDataParameter p in parameters)
					cmd.Parameters.Add(p);
			}

			return cmd;
		}

		public static IDbCommand command(
			IDbConnection c,
			String sql,
			params IDataParameter[] args)
		{
			IDbCommand cmd = c.CreateCommand();

			cmd.CommandText = sql;

			if (args != null)
			{
				foreach (IDataParameter p in args)
					cmd.Parameters.Add(p);
			}

			return cmd;
		}

		public static IEnumerable<T> readerSelect<T>(
			IDbCommand cmd,
			Func<IDataReader, T> f)
		{
			// Rows are copied into a list before the reader is disposed, so the result stays
			// usable after an open helper has closed the connection.
			List<T> l = new List<T>();
			using (IDataReader reader = cmd.ExecuteReader())
			{
				while (reader.Read())
					l.Add(f.Invoke(reader));
			}
			return l;
		}

		public static T readerFirst<T>(
			IDbCommand cmd,
			Func<IDataReader, T> f)
			where T : class
		{
			using (IDataReader reader = cmd.ExecuteReader())
			{
				// Only the first row is mapped and later rows are ignored; no row yields null.
				return reader.Read() ?
					f.Invoke(reader) :
					null;
			}
		}

		public static T readerFirst<T>(
			T defaultVal,
			IDbCommand cmd,
			Func<IDataReader, T> f)
			where T : struct
		{
			using (IDataReader reader = cmd.ExecuteReader())
			{
				return reader.Read() ?
					f.Invoke(reader) :
					defaultVal;
			}
		}

		public static void SystemDataSqliteForceCloseFile(
			IDbConnection c)
		{
			//These calls MUST be here to release the data.sqlite file!
			c.Close();
			// Forcing a collection and waiting on finalizers lets SQLite objects no longer
			// referenced let go of the file before this method returns.
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}

		public static void transaction(
			IDbConnection c,
			Action<DBCommandQueue> f)
		{
			var q = new DBCommandQueue(c);

			f.Invoke(q);

			// When the callback queued nothing, no transaction is begun.
			if (!q.any)
				return;

			using (IDbTransaction transaction = c.BeginTransaction())
			{
				try
				{
					// Commands run in queue order; the first failure rolls back all earlier ones,
					// and the exception is rethrown to the caller.
					foreach (IDbCommand cmd in q.commands)
						cmd.ExecuteNonQuery();

					transaction.Commit();
				}
				catch
				{
					transaction.Rollback();
					throw;
				}
			}
		}

		public static void transaction(
			IDbConnection c,
			IEnumerable<IDbCommand> commands)
		{
			using (IDbTransaction transaction = c.BeginTransaction())
			{
				try
				{
					foreach (IDbCommand cmd in commands)
						cmd.ExecuteNonQuery();

					transaction.Commit();
				}
				catch
				{
					transaction.Rollback();
					throw;
				}
			}
		}

		public static T open<T>(
			IDbConnection c,
			Func<T> f)
		{
			c.Open();
			try
			{
				return f.Invoke();
			}
			finally
			{
				SystemDataSqliteForceCloseFile(c);
			}
		}

		public static void openRunClose(
			IDbConnection c,
			Action f)
		{
			c.Open();
			try
			{
				f.Invoke();
			}
			finally
			{
				SystemDataSqliteForceCloseFile(c);
			}
		}

		public static void openRunClose(
			IDbConnection c,
			Action<IDbConnection> f)
		{
			c.Open();
			try
			{
				f.Invoke(c);
			}
			finally
			{
				SystemDataSqliteForceCloseFile(c);
			}
		}

		public static T openRunClose<T>(
			IDbConnection c,
			Func<T> f)
		{
			c.Open();
			try
			{
				return f.Invoke();
			}
			finally
			{
				SystemDataSqliteForceCloseFile(c);
			}
		}

		public static T openRunClose<T>(
			IDbConnection c,
			Func<IDbConnection, T> f)
		{
			c.Open();
			try
			{
				return f.Invoke(c);
			}
			finally
			{
				SystemDataSqliteForceCloseFile(c);
			}
		}
	}
}
