/*
 * Reads the storage state of one file: which storage holds it and under what remote id.
 */
using System;
using System.Data;
using BPMSoft.Core;
using BPMSoft.Core.DB;
using QUASAREL.Core.Storage;

namespace QUASAREL.Core
{
	public class FileStorageState
	{
		public Guid StorageTypeId { get; set; }
		public string RemoteId { get; set; }
	}

	public class FileStorageStateStore
	{
		private readonly UserConnection _userConnection;

		public FileStorageStateStore(UserConnection userConnection)
		{
			_userConnection = userConnection;
		}

		/// <summary>
		/// When there is no state row, or the row says Database, the local file id is returned as
		/// the remote id; RemoteFileId is read only for other storage types. For example, a file
		/// with no row yields StorageTypeId Database and RemoteId equal to the file id's string
		/// form.
		/// </summary>
		public FileStorageState GetState(Guid fileId)
		{
			FileStorageState state;
			Select select = (Select)new Select(_userConnection)
				.Top(1)
				.Column("StorageTypeId")
				.Column("RemoteFileId")
				.From(Constants.StorageFileStateTableName)
				.Where("FileId").IsEqual(Column.Parameter(fileId));
			using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader dataReader = select.ExecuteReader(dbExecutor)) {
					int storageTypeIdOrdinal = dataReader.GetOrdinal("StorageTypeId");
					int remoteFileIdOrdinal = dataReader.GetOrdinal("RemoteFileId");
					if (dataReader.Read()) {

						Guid storageTypeId = dataReader.GetGuid(storageTypeIdOrdinal);
						string remoteFileId;
						if (storageTypeId == Constants.StorageFileType.Database) {
							remoteFileId = fileId.ToString();
						}
						else {
							remoteFileId = dataReader.GetString(remoteFileIdOrdinal);
						}

						state = new FileStorageState
						{
							StorageTypeId = storageTypeId,
							RemoteId = remoteFileId
						};
					}
					else
					{
						state = new FileStorageState
						{
							RemoteId = fileId.ToString(),
							StorageTypeId = Constants.StorageFileType.Database
						};
					}
				}
			}
			return state;
		}
	}
}
