// Stand-in of the platform's user connection, licence helper and settings: only what src/ calls,
// over a SQLite database file.
namespace BPMSoft.Core
{
	using System;
	using System.IO;
	using BPMSoft.Core.DB;
	using BPMSoft.Core.Entities;
	using BPMSoft.Core.Licensing.Abstractions;
	using Microsoft.Data.Sqlite;

	public class UserConnection
	{
		private readonly string _connectionString;

		/// <summary>
		/// Opens the database, running the scripts on it first when the file is new; the current
		/// user is its user that has a contact.
		/// </summary>
		public UserConnection(string databaseFile, params string[] scriptFiles)
		{
			bool isNew = !File.Exists(databaseFile);
			_connectionString = new SqliteConnectionStringBuilder { DataSource = databaseFile }.ToString();
			using (var executor = EnsureDBConnection())
			{
				foreach (var scriptFile in isNew ? scriptFiles : new string[0])
				{
					executor.CreateCommand(File.ReadAllText(scriptFile)).ExecuteNonQuery();
				}
				using (var reader = executor.CreateCommand(
					"SELECT Id, ContactId FROM SysAdminUnit WHERE ContactId IS NOT NULL LIMIT 1").ExecuteReader())
				{
					reader.Read();
					CurrentUser = new UserInfo { Id = reader.GetGuid(0), ContactId = reader.GetGuid(1) };
				}
			}
			EntitySchemaManager = new EntitySchemaManager(this);
		}

		public UserInfo CurrentUser { get; }

		public ILicHelper LicHelper { get; } = new LicHelper();

		public EntitySchemaManager EntitySchemaManager { get; }

		public DBExecutor EnsureDBConnection()
		{
			return new DBExecutor(_connectionString);
		}
	}

	public class UserInfo
	{
		public Guid Id { get; set; }
		public Guid ContactId { get; set; }

		public DateTime GetCurrentDateTime()
		{
			return DateTime.Now;
		}
	}
}

namespace BPMSoft.Core.Licensing.Abstractions
{
	using System;

	public interface ILicHelper
	{
		bool GetUserHasOperationLicense(Guid userId, string operationCode);
	}

	/// <summary>
	/// The stand-in holds no licence: every operation is refused.
	/// </summary>
	public class LicHelper : ILicHelper
	{
		public bool GetUserHasOperationLicense(Guid userId, string operationCode)
		{
			return false;
		}
	}
}

namespace BPMSoft.Core.Configuration
{
	using BPMSoft.Core.DB;

	public static class SysSettings
	{
		public static T GetValue<T>(UserConnection userConnection, string code, T defaultValue)
		{
			object value = new Select(userConnection).Column("Value").From("SysSettings")
				.Where("Code").IsEqual(Column.Parameter(code)).ExecuteScalar<object>();
			return value == null ? defaultValue : DBExecutor.ConvertValue<T>(value);
		}
	}
}

namespace BPMSoft.Common
{
	using System.IO;

	public static class StreamExtensions
	{
		public static byte[] ReadAllBytes(this Stream stream)
		{
			using (var memoryStream = new MemoryStream())
			{
				stream.CopyTo(memoryStream);
				return memoryStream.ToArray();
			}
		}
	}
}
