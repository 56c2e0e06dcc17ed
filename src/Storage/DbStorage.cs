/*
 * Keeps file content in the platform database. Store only puts the upload stream into the data
 * column of the file entity it is given and returns an empty id, and Delete does nothing. Load
 * reads name, size and content back from the given table by record id.
 */
namespace QUASAREL.Core.Storage
{
	using System;
	using System.Data;
	using System.IO;
	using FileInfo = QUASAREL.Core.FileInfo;
	using BPMSoft.Core;
	using BPMSoft.Core.DB;
	using BPMSoft.Common;

	public class DbStorage : IStorage
	{

	    private readonly UserConnection _userConnection;

		public DbStorage(UserConnection userConnection)
		{
		    _userConnection = userConnection;
		}

		public Guid StorageTypeId => Constants.StorageFileType.Database;

		public void Delete(string sectionName, string fileId)
		{
			// ничего не делаем, т.к. <см. применение DbStorage.Delete>
			// запись в таблице файла удалит сам BPMSoft
			// также BPMSoft запишет поток в базу при сохранении
		}

		public FileInfo Load(string entitySchemaName, string remoteFileId)
		{
			FileInfo file = new FileInfo();
			// remoteFileId must be a Guid string, since Guid.Parse throws otherwise; the first
			// parameter names the table.
			Select select = (Select)new Select(_userConnection)
				.Column("Name")
				.Column("Size")
				.Column("Data")
				.From(entitySchemaName)
				.Where("Id").IsEqual(Column.Parameter(Guid.Parse(remoteFileId)));
			using (var dbExecutor = _userConnection.EnsureDBConnection()) {
				// SequentialAccess requires reading columns in select order, so Name and Size are
				// taken before the Data blob is streamed.
				using (var reader = select.ExecuteReader(dbExecutor, CommandBehavior.SequentialAccess)) {
					if (!reader.Read()) {
						return null;
					}
					file.Name = reader["Name"].ToString();
					file.Size = Convert.ToInt32(reader["Size"]);
					var memoryStream = new MemoryStream();
					const int bufferSize = 1024 * 1024;
					var buffer = new byte[bufferSize];
					if (!reader.IsDBNull(2)) {
						int index = reader.GetOrdinal("Data");
						int bytesRead, pos = 0;
						// Copies the blob in 1 MiB chunks. GetBytes returns 0 at the end of the
						// field, which ends the loop, and pos tracks the offset within the field.
						while ((bytesRead = (int)reader.GetBytes(index, pos, buffer, 0, bufferSize)) > 0) {
							memoryStream.Write(buffer, 0, bytesRead);
							pos += bytesRead;
						}
						memoryStream.Position = 0;
						file.Stream = memoryStream;
						return file;
					}
					// A row whose Data is null yields null, the same as a missing row.
					return null;
				}
			}
		}

		public string Store(FileUploadInfo fileInfo)
		{
			fileInfo.FileEntity.SetStreamValue(fileInfo.DataColumnName, fileInfo.Content);
			return "";
		}
	}
}
