/*
 * Tracks and moves section files between storages. An upload creates the file record, hands the
 * content to a storage chosen by section, and records the storage type and remote id in the
 * storage state table. Downloads, shares and deletes first read that state row to pick the storage
 * and the remote id. Transfers move files out of database storage into the section's storage, post
 * progress notifications, and then clear the database Data column. The static isUploading flag is
 * shared by all instances and is what IsUploadingFiles reports.
 */
using System;
using System.Data;
using System.Linq;
using BPMSoft.Core.DB;
using QUASAREL.Core.CloudProviders;
using QUASAREL.Core.Storage;
using BPMSoft.Core.Entities;
using BPMSoft.Core;
using BPMSoft.Web.Http.Abstractions;
using System.Collections.Generic;

namespace QUASAREL.Core
{
	public class FileStorage
	{
		private readonly UserConnection _userConnection;
		private readonly LicenceChecker _licenceChecker;
		private readonly StorageSelector _storageSelector;
		private readonly FileStorageStateStore _storageStateStore;
		/// <summary>
		/// Static, so every FileStorage instance in the process sees the same value; TransferFiles
		/// sets it for the length of a transfer.
		/// </summary>
		public static bool isUploading = false;

		public FileStorage(UserConnection userConnection)
		{
			_userConnection = userConnection;
			_licenceChecker = new LicenceChecker(userConnection);
			_storageStateStore = new FileStorageStateStore(userConnection);
			_storageSelector = StorageSelectorFactory.GetInstance(userConnection);
		}

		/// <summary>
		/// A file in a cloud storage counts as accessible only when that storage reports it is
		/// authenticated; any other storage kind always counts as accessible.
		/// </summary>
		public bool ExistsAccessForFile(Guid fileId)
		{
			var fileStorageState = _storageStateStore.GetState(fileId);
			var storage = _storageSelector.Select(fileStorageState.StorageTypeId);
			return storage is CloudStorage ? (storage as CloudStorage).IsAuthenticated : true;
		}

		/// <summary>
		/// The licence is checked before the request is parsed. The entity is built first but saved
		/// only after the storage accepts the content, so a failed Store leaves no file record and
		/// no state row. An AuthException becomes NeedAuth with the auth URL as the message; any
		/// other exception becomes Error with its message.
		/// </summary>
		public UploadResult Upload(HttpRequest request)
		{
			var result = new UploadResult();

			if(!_licenceChecker.LicenceExists()) {
				result.Status = UploadStatus.NotLicence;
				result.Message =  Constants.NotLicenceExceptionMessage;
				return result;
			}

			var fileUploadInfo = new FileUploadInfo(request);
			var entity = CreateFileInSection(fileUploadInfo);
			fileUploadInfo.FileEntity = entity;
			
			var storage = _storageSelector.Select(fileUploadInfo.SectionName, _userConnection);
			try
			{
				string remoteFileId = storage.Store(fileUploadInfo);

				entity.Save(false, false);
				InsertStoringState(fileUploadInfo.Id, remoteFileId, storage.StorageTypeId);
			}
			catch (AuthException e)
			{
				result.Status = UploadStatus.NeedAuth;
				result.Message = e.AuthUrl;
				return result;
			}
			catch (Exception error)
			{
				result.Message = error.Message;
				result.Status = UploadStatus.Error;
				return result;
			}

			result.Status = UploadStatus.Success;
			result.Message = "OK";
			return result;
		}

		/// <summary>
		/// Links the local file id to the storage type and to the id that storage returned.
		/// </summary>
		private void InsertStoringState(Guid localFileId, string remoteFileId, Guid storageTypeId)
		{
			new Insert(_userConnection)
				.Into(Constants.StorageFileStateTableName)
				.Set("FileId", Column.Parameter(localFileId))
				.Set("StorageTypeId", Column.Parameter(storageTypeId))
				.Set("RemoteFileId", Column.Parameter(remoteFileId))
				.Execute();
		}

		private void RemoveStoringState(Guid localFileId)
		{
			new Delete(_userConnection)
				.From(Constants.StorageFileStateTableName)
				.Where("FileId").IsEqual(Column.Parameter(localFileId))
				.Execute();
		}

		/// <summary>
		/// The storage is chosen from the file's state row; a file without a row is treated as
		/// database-stored, with its own id as the remote id.
		/// </summary>
		public FileInfo Download(Guid entitySchemaUId, Guid fileId)
		{
			var entitySchema = _userConnection.EntitySchemaManager.FindInstanceByUId(entitySchemaUId);
			var fileStorageState = _storageStateStore.GetState(fileId);
			var storage = _storageSelector.Select(fileStorageState.StorageTypeId);
			return storage.Load(entitySchema.Name, fileStorageState.RemoteId);
		}

		/// <summary>
		/// The cast assumes the file's storage is a cloud storage. An AuthException yields
		/// NotLoggedIn with the auth URL in Link; other exceptions propagate to the caller.
		/// </summary>
		public ShareResult Share(Guid entitySchemaUId, Guid fileId, string origin, string sourceUrl)
		{
			var fileStorageState = _storageStateStore.GetState(fileId);
			var storage = (CloudStorage)_storageSelector.Select(fileStorageState.StorageTypeId);
			try
			{
				string link = storage.ShareFile(new ShareFileParameters {FileId = fileStorageState.RemoteId, Origin = origin, SourceUrl = sourceUrl});
				return new ShareResult {Link = link, Status = ShareStatus.Success};
			}
			catch (AuthException e)
			{
				return new ShareResult {Link = e.AuthUrl, Status = ShareStatus.NotLoggedIn};
			}
		}

		/// <summary>
		/// Each remote copy is deleted through its own storage before all state rows are removed in
		/// one statement, so if a storage throws partway, no state rows are removed.
		/// </summary>
		public void Delete(string schemaName, Guid[] files)
		{
			foreach (var fileId in files)
			{
				var fileStorageState = _storageStateStore.GetState(fileId);
				var storage = _storageSelector.Select(fileStorageState.StorageTypeId);
				storage.Delete(schemaName, fileStorageState.RemoteId);
			}
			DeleteStoringState(files);
		}

		private void DeleteStoringState(Guid[] files)
		{
			new Delete(_userConnection)
				.From(Constants.StorageFileStateTableName)
				.Where("FileId").In(Column.Parameters(files))
				.Execute();
		}

		/// <summary>
		/// Posts a notification only while a transfer is flagged as running; otherwise does
		/// nothing.
		/// </summary>
		public void IsUploadingFiles(string sectionName)
		{
			if(isUploading) {
				var message = new TransferFileMessage() {
					Count = 0,
					Current = 0,
					IsFinal = false,
					IsSuccess = true,
					CurrentSection  = sectionName,
					IsUploading = true,
				};
				NotificationChannel.PostMessage(_userConnection, Constants.NotificationSenderName, message);
			}
		}

		/// <summary>
		/// An empty array only clears the flag and reports success. Otherwise each file is read
		/// from database storage and written to the section's storage, its state row is replaced,
		/// and progress is posted with Current = i + 1 (for example 2 of 5). Data is cleared only
		/// after every file has moved, so a failure leaves all database copies in place while files
		/// already moved keep their new state rows.
		/// </summary>
		public UploadResult TransferFiles(string sectionName, string origin, SectionFile[] files)
		{
			var result = new UploadResult();

			if(!_licenceChecker.LicenceExists()) {
				result.Status = UploadStatus.NotLicence;
				result.Message =  Constants.NotLicenceExceptionMessage;
				return result;
			}

			if (files.Length == 0)
			{
				isUploading = false;
			}
			else {
				var sourceStorage = _storageSelector.Select(Constants.StorageFileType.Database);
				var targetStorage = _storageSelector.Select(sectionName, _userConnection);
				isUploading = true;

				try
				{
					var message = new TransferFileMessage() {
						Count = files.Length,
						Current = 0,
						IsFinal = false,
						IsSuccess = true,
						CurrentSection  = sectionName
					};
					NotificationChannel.PostMessage(_userConnection, Constants.NotificationSenderName, message);
					for (int i = 0; i < files.Length; i++)
					{
						var fileId = files[i].FileId;
						var parentId = files[i].ParentId;
						// Database storage is addressed by the section name plus "File", the same
						// schema that ClearData later updates.
						var fileInfo = sourceStorage.Load(sectionName + "File", fileId.ToString());
						var storeResult = targetStorage.Store(new FileUploadInfo() {
							Name = fileInfo.Name, 
							Content = fileInfo.Stream, 
							Id = fileId, 
							TotalFileLength = fileInfo.Size, 
							Origin = origin, 
							SectionName = sectionName, 
							ParentEntityId = parentId
						});
						// Removing the row first keeps one state row per file even when a row
						// marked Database already existed.
						RemoveStoringState(fileId);
						InsertStoringState(fileId, storeResult, targetStorage.StorageTypeId);
						var progressMessage = new TransferFileMessage() {
							Count = files.Length,
							Current = i + 1,
							IsFinal = false,
							IsSuccess = true,
							CurrentSection  = sectionName
						};
						NotificationChannel.PostMessage(_userConnection, Constants.NotificationSenderName, progressMessage);
					}
					ClearData(sectionName + "File", files.Select(f => f.FileId).ToArray());
					var finalMessage = new TransferFileMessage() {IsFinal = true, IsSuccess = true, CurrentSection = sectionName};
					NotificationChannel.PostMessage(_userConnection, Constants.NotificationSenderName, finalMessage);
				}
				catch (AuthException e)
				{
					isUploading = false;
					result.Status = UploadStatus.NeedAuth;
					result.Message = e.AuthUrl;
					return result;
				}
				catch (Exception)
				{
					isUploading = false;
					var failureMessage = new TransferFileMessage() {IsFinal = true, IsSuccess = false, CurrentSection = sectionName};
					NotificationChannel.PostMessage(_userConnection, Constants.NotificationSenderName, failureMessage);
					throw;
				}
			}
			
			isUploading = false;
			result.Status = UploadStatus.Success;
			result.Message = "OK";

			return result;
		}

		public UploadResult TransferAllFiles(string sectionName, string origin)
		{
			var sectionFiles = GetAllSectionFilesInDbStorage(sectionName);
			
			return this.TransferFiles(sectionName, origin, sectionFiles);
		}
		
		/// <summary>
		/// Only the two cloud storage kinds hold tokens; any other storage type id is ignored.
		/// </summary>
		public void LogoutCloudAccount(Guid storageTypeId)
		{
			if (storageTypeId == Constants.StorageFileType.GoogleDrive || storageTypeId == Constants.StorageFileType.MicrosoftOneDrive) {
				var storage = (CloudStorage) _storageSelector.Select(storageTypeId);
				storage.CleanTokens();
			}
		}

		/// <summary>
		/// Rows with a null or empty parent id are skipped, because each transfer passes the parent
		/// id on to the target storage.
		/// </summary>
		private SectionFile[] GetAllSectionFilesInDbStorage(string sectionName)
		{
			var list = new List<SectionFile>();
			Select selectFiles = GetSectionFilesQuery(sectionName);
			using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection()) {
				using (IDataReader dataReader = selectFiles.ExecuteReader(dbExecutor)) {
					while (dataReader.Read()) {
						var fileId = dataReader.GetGuid(0);
						var parentId = dataReader[1] == DBNull.Value ? Guid.Empty : dataReader.GetGuid(1);
						if (parentId != Guid.Empty)
						{
							list.Add(new SectionFile() {FileId = fileId, ParentId = parentId});
						}
					}
				}
			}
			return list.ToArray();
		}

		/// <summary>
		/// Selects the id and parent column of every section file with positive size that either
		/// has no state row or is marked as database storage. These are the files still held in the
		/// database. The parent column is taken to be the section name plus "Id".
		/// </summary>
		private Select GetSectionFilesQuery(string sectionName)
		{
			Select selectQuery = (Select)new Select(_userConnection)
				.Column("sf", "Id").Column("sf", sectionName + "Id")
				.From(sectionName + "File").As("sf")
				.LeftOuterJoin(Constants.StorageFileStateTableName).As("st")
					.On("st", "FileId").IsEqual("sf", "Id")
				.Where().OpenBlock("st", "Id").IsNull()
					.Or("st", "StorageTypeId").IsEqual(Column.Const(Constants.StorageFileType.Database))
				.CloseBlock().And("sf", "Size").IsGreater(Column.Const(0));
			selectQuery.SpecifyNoLockHints();
			return selectQuery;
		}
		private void ClearData(string fileSchema, Guid[] fileIds)
		{
			new Update(_userConnection, fileSchema)
				.Set("Data", Column.Const(null))
				.Where("Id").In(Column.Parameters(fileIds))
				.Execute();
		}

		/// <summary>
		/// Builds the file entity but does not save it. The parent lookup column is found by
		/// section name, and the id, name, size, version 1, file type and audit columns are filled
		/// from the upload info and the current user.
		/// </summary>
		private Entity CreateFileInSection(FileUploadInfo fileUploadInfo)
		{
			var entitySchema = _userConnection.EntitySchemaManager.GetInstanceByName(fileUploadInfo.EntitySchemaName);
			
			var entity = entitySchema.CreateEntity(_userConnection);
			var contactId = _userConnection.CurrentUser.ContactId;
			var currentDateTime = _userConnection.CurrentUser.GetCurrentDateTime();
			
			var columnName = entitySchema.Columns.FindByName(fileUploadInfo.SectionName);

			entity.SetDefColumnValues();
			entity.SetColumnValue(columnName.ColumnValueName, fileUploadInfo.ParentEntityId);
			entity.SetColumnValue("Id", fileUploadInfo.Id);
			entity.SetColumnValue("CreatedOn", currentDateTime);
			entity.SetColumnValue("CreatedById", contactId);
			entity.SetColumnValue("ModifiedOn", currentDateTime);
			entity.SetColumnValue("ModifiedById", contactId);
			entity.SetColumnValue("Name", fileUploadInfo.Name);
			entity.SetColumnValue("TypeId", Constants.FileTypeUId);
			entity.SetColumnValue("Version", 1);
			entity.SetColumnValue("Size", fileUploadInfo.TotalFileLength);
			
			return entity;
		}
	}
}
