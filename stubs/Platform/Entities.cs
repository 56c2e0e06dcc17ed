// Stand-in of the platform's entity layer: a schema is a table, and its columns come from the table;
// a column XId is the lookup column X.
namespace BPMSoft.Core.Entities
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using BPMSoft.Common;
	using BPMSoft.Core.DB;

	public class EntitySchemaManager
	{
		private readonly UserConnection _userConnection;

		public EntitySchemaManager(UserConnection userConnection)
		{
			_userConnection = userConnection;
		}

		public EntitySchema GetInstanceByName(string name)
		{
			return new EntitySchema(_userConnection, name);
		}

		public EntitySchema FindInstanceByUId(Guid uId)
		{
			string name = new Select(_userConnection).Column("Name").From("SysSchema")
				.Where("UId").IsEqual(Column.Parameter(uId)).ExecuteScalar<string>();
			return name == null ? null : GetInstanceByName(name);
		}
	}

	public class EntitySchema
	{
		public EntitySchema(UserConnection userConnection, string name)
		{
			Name = name;
			using (var executor = userConnection.EnsureDBConnection())
			using (var reader = executor.CreateCommand("SELECT name FROM pragma_table_info(@p0)", new object[] { name })
				.ExecuteReader())
			{
				while (reader.Read())
				{
					string column = reader.GetString(0);
					bool isLookup = column.Length > 2 && column.EndsWith("Id");
					Columns.Add(new EntitySchemaColumn
					{
						Name = isLookup ? column.Substring(0, column.Length - 2) : column,
						ColumnValueName = column
					});
				}
			}
		}

		public string Name { get; }

		public EntitySchemaColumnCollection Columns { get; } = new EntitySchemaColumnCollection();

		public Entity CreateEntity(UserConnection userConnection)
		{
			return new Entity(userConnection, this);
		}
	}

	public class EntitySchemaColumn
	{
		public string Name { get; set; }
		public string ColumnValueName { get; set; }
	}

	public class EntitySchemaColumnCollection : List<EntitySchemaColumn>
	{
		public EntitySchemaColumn FindByName(string name)
		{
			return Find(column => column.Name == name);
		}

		public EntitySchemaColumn GetByName(string name)
		{
			return FindByName(name) ?? throw new KeyNotFoundException(name);
		}
	}

	public class Entity
	{
		private readonly UserConnection _userConnection;
		private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

		public Entity(UserConnection userConnection, EntitySchema schema)
		{
			_userConnection = userConnection;
			Schema = schema;
		}

		public EntitySchema Schema { get; }

		/// <summary>
		/// The table's own defaults fill the columns that are not set.
		/// </summary>
		public void SetDefColumnValues()
		{
		}

		public void SetColumnValue(string valueName, object value)
		{
			_values[valueName] = value;
		}

		public object GetColumnValue(string valueName)
		{
			return _values[valueName];
		}

		public void SetStreamValue(string valueName, Stream value)
		{
			_values[valueName] = value.ReadAllBytes();
		}

		/// <summary>
		/// Inserts the entity as a new row.
		/// </summary>
		public void Save(bool validateRequired, bool saveMode)
		{
			// validateRequired and saveMode are ignored, and every call inserts; the platform's
			// Save checks required columns when asked and updates a row that was loaded.
			var insert = new Insert(_userConnection).Into(Schema.Name);
			foreach (var value in _values)
			{
				insert.Set(value.Key, Column.Parameter(value.Value));
			}
			insert.Execute();
		}
	}

	public class EntitySchemaQueryColumn
	{
		public string Name { get; set; }
	}

	public class EntitySchemaQuery
	{
		private readonly EntitySchemaManager _entitySchemaManager;
		private readonly string _schemaName;

		public EntitySchemaQuery(EntitySchemaManager entitySchemaManager, string schemaName)
		{
			_entitySchemaManager = entitySchemaManager;
			_schemaName = schemaName;
		}

		public bool UseAdminRights { get; set; }

		public EntitySchemaQueryColumn AddColumn(string columnPath)
		{
			// The column is not registered with the query, unlike the platform, where only added
			// columns are loaded; GetEntity here reads every column of the row.
			return new EntitySchemaQueryColumn { Name = columnPath };
		}

		/// <summary>
		/// Loads every column of the row; null when there is none.
		/// </summary>
		public Entity GetEntity(UserConnection userConnection, object primaryColumnValue)
		{
			var entity = _entitySchemaManager.GetInstanceByName(_schemaName).CreateEntity(userConnection);
			using (var executor = userConnection.EnsureDBConnection())
			using (var reader = new Select(userConnection).From(_schemaName)
				.Where("Id").IsEqual(Column.Parameter(primaryColumnValue)).ExecuteReader(executor))
			{
				if (!reader.Read())
				{
					return null;
				}
				for (int i = 0; i < reader.FieldCount; i++)
				{
					entity.SetColumnValue(reader.GetName(i), reader.GetValue(i));
				}
			}
			return entity;
		}
	}
}
