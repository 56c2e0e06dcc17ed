// Stand-in of the platform's query builder: each fluent call adds to SQL text for SQLite, and every
// value is bound as a parameter.
namespace BPMSoft.Core.DB
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Data;
	using System.Linq;
	using System.Text;
	using Microsoft.Data.Sqlite;

	public class DBExecutor : IDisposable
	{
		private readonly SqliteConnection _connection;

		public DBExecutor(string connectionString)
		{
			_connection = new SqliteConnection(connectionString);
			_connection.Open();
		}

		/// <summary>
		/// Guids are bound as lower-case text, as the scripts write them.
		/// </summary>
		public SqliteCommand CreateCommand(string sql, IList<object> values = null)
		{
			var command = _connection.CreateCommand();
			command.CommandText = sql;
			for (int i = 0; i < (values?.Count ?? 0); i++)
			{
				command.Parameters.AddWithValue("@p" + i, values[i] is Guid ? values[i].ToString() : values[i] ?? DBNull.Value);
			}
			return command;
		}

		public static T ConvertValue<T>(object value)
		{
			if (value == null || value == DBNull.Value)
			{
				return default(T);
			}
			if (typeof(T) == typeof(Guid))
			{
				return (T)(object)Guid.Parse(value.ToString());
			}
			return typeof(T) == typeof(object) ? (T)value : (T)Convert.ChangeType(value, typeof(T));
		}

		public void Dispose()
		{
			_connection.Dispose();
		}
	}

	public class Column
	{
		internal object[] Values { get; private set; }

		public static Column Parameter(object value)
		{
			return new Column { Values = new[] { value } };
		}

		/// <summary>
		/// The value is bound as a parameter, just as Parameter binds it; the platform's Const
		/// instead writes the value into the SQL text as a constant.
		/// </summary>
		public static Column Const(object value)
		{
			return Parameter(value);
		}

		public static Column Parameters(IEnumerable values)
		{
			return new Column { Values = values.Cast<object>().ToArray() };
		}
	}

	public abstract class Query<T> where T : Query<T>
	{
		private readonly UserConnection _userConnection;
		private readonly List<object> _values = new List<object>();
		protected readonly StringBuilder Text = new StringBuilder();

		protected Query(UserConnection userConnection)
		{
			_userConnection = userConnection;
		}

		protected abstract string Sql { get; }

		protected static string Name(params string[] parts)
		{
			return string.Join(".", parts.Select(part => "\"" + part + "\""));
		}

		protected string Bind(Column column)
		{
			return string.Join(", ", column.Values.Select(value =>
			{
				_values.Add(value);
				return "@p" + (_values.Count - 1);
			}));
		}

		private T Add(string text)
		{
			Text.Append(text);
			return (T)this;
		}

		public T From(string table) => Add(" FROM " + Name(table));
		public T As(string alias) => Add(" AS " + Name(alias));
		public T InnerJoin(string table) => Add(" INNER JOIN " + Name(table));
		public T LeftOuterJoin(string table) => Add(" LEFT OUTER JOIN " + Name(table));
		public T On(params string[] column) => Add(" ON " + Name(column));
		public T Where(params string[] column) => Add(" WHERE " + Name(column));
		public T And(params string[] column) => Add(" AND " + Name(column));
		public T Or(params string[] column) => Add(" OR " + Name(column));
		public T OpenBlock(params string[] column) => Add("(" + Name(column));
		public T CloseBlock() => Add(")");
		public T IsNull() => Add(" IS NULL");
		public T IsEqual(params string[] column) => Add(" = " + Name(column));
		public T IsEqual(Column value) => Add(" = " + Bind(value));
		public T IsGreater(Column value) => Add(" > " + Bind(value));
		public T In(Column values) => Add(" IN (" + Bind(values) + ")");

		public int Execute()
		{
			using (var executor = _userConnection.EnsureDBConnection())
			{
				return executor.CreateCommand(Sql, _values).ExecuteNonQuery();
			}
		}

		public TResult ExecuteScalar<TResult>()
		{
			using (var executor = _userConnection.EnsureDBConnection())
			{
				return DBExecutor.ConvertValue<TResult>(executor.CreateCommand(Sql, _values).ExecuteScalar());
			}
		}

		public IDataReader ExecuteReader(DBExecutor executor, CommandBehavior behavior = CommandBehavior.Default)
		{
			return executor.CreateCommand(Sql, _values).ExecuteReader(behavior);
		}
	}

	public class Select : Query<Select>
	{
		private readonly List<string> _columns = new List<string>();
		private int _top;

		public Select(UserConnection userConnection) : base(userConnection)
		{
		}

		protected override string Sql => "SELECT " + (_columns.Count == 0 ? "*" : string.Join(", ", _columns))
			+ Text + (_top > 0 ? " LIMIT " + _top : "");

		public Select Top(int count)
		{
			_top = count;
			return this;
		}

		public Select Column(params string[] column)
		{
			_columns.Add(Name(column));
			return this;
		}

		/// <summary>
		/// SQLite takes no lock hints.
		/// </summary>
		public void SpecifyNoLockHints()
		{
		}
	}

	public static class HintsHelper
	{
		public static void SpecifyNoLockHints(Select select, bool withNoLock)
		{
			select.SpecifyNoLockHints();
		}
	}

	public class Insert : Query<Insert>
	{
		private readonly List<string> _columns = new List<string>();
		private readonly List<string> _values = new List<string>();
		private string _table;

		public Insert(UserConnection userConnection) : base(userConnection)
		{
		}

		protected override string Sql => "INSERT INTO " + Name(_table) + " (" + string.Join(", ", _columns)
			+ ") VALUES (" + string.Join(", ", _values) + ")";

		public Insert Into(string table)
		{
			_table = table;
			return this;
		}

		public Insert Set(string column, Column value)
		{
			_columns.Add(Name(column));
			_values.Add(Bind(value));
			return this;
		}
	}

	public class Update : Query<Update>
	{
		private readonly List<string> _sets = new List<string>();
		private readonly string _table;

		public Update(UserConnection userConnection, string table) : base(userConnection)
		{
			_table = table;
		}

		protected override string Sql => "UPDATE " + Name(_table) + " SET " + string.Join(", ", _sets) + Text;

		public Update Set(string column, Column value)
		{
			_sets.Add(Name(column) + " = " + Bind(value));
			return this;
		}
	}

	public class Delete : Query<Delete>
	{
		public Delete(UserConnection userConnection) : base(userConnection)
		{
		}

		protected override string Sql => "DELETE" + Text;
	}
}
