namespace QUASAREL.Core
{
	using System;
	using System.Collections.Generic;
	using System.Net;
	using BPMSoft.Common;
	using BPMSoft.Core;
	using BPMSoft.Core.Configuration;
	using BPMSoft.Core.DB;
	using QUASAREL.Core.CloudProviders;
	using QUASAREL.Core.Storage;

	/// <summary>
	/// Возвращает хранилище в соответствии с настройками
	/// </summary>
	public class StorageSelector
	{
		private readonly UserConnection _userConnection;
		private readonly BpmTokenStorage _bpmTokenStorage;
		private readonly StorageSettingsLoader _storageSettingsLoader;
		private readonly FtpSettingsLoader _ftpSettingsLoader;
		private readonly StorageStructureLoader _storageStructureLoader;
		private readonly StoragePathConstructor _pathConstructor;
		/// <summary>
		/// Created storages are cached per type id, so tokens and settings load once per selector.
		/// </summary>
		private readonly IDictionary<Guid, IStorage> _storages = new Dictionary<Guid, IStorage>(5);
		
		#region Constructors: Public

		/// <summary>
		/// Конструктор, инициализирующий сеанс работы с БД и загрузчики настроек хранилищ.
		/// </summary>
		public StorageSelector(UserConnection userConnection)
		{
			_userConnection = userConnection;
			_bpmTokenStorage = new BpmTokenStorage(_userConnection);
			_storageSettingsLoader = new StorageSettingsLoader(_userConnection);
			_ftpSettingsLoader = new FtpSettingsLoader(_userConnection);
			_storageStructureLoader = new StorageStructureLoader(_userConnection);
			_pathConstructor = new StoragePathConstructor(_userConnection);
		}

		#endregion

		#region Methods: Private

		/// <summary>
		/// Определяет  ID типа хранения файлов для текущего пользователя
		/// </summary>
		/// <returns>Guid типа хранения</returns>
		public Guid GetDefaultStorageType(string sectionName, UserConnection userConnection)
		{
			var currentUserId = userConnection.CurrentUser.Id;
			// Lookup order: a user-specific setting, then the section default, then database
			// storage.
			Guid defaultStorageType = GetStorageForUser(sectionName, currentUserId);
			if (defaultStorageType == Guid.Empty) {
				defaultStorageType = GetDefaultStorage(sectionName);
				if (defaultStorageType == Guid.Empty) {
					defaultStorageType = Constants.StorageFileType.Database;
				}
			}
			return defaultStorageType;
		}

		/// <summary>
		/// Возвращает хранилище, настроенное для указанного пользователя 
		/// </summary>
		/// <param name="userId">Guid пользователя</param>
		/// <param name="sectionName">Наименование схемы секции</param>
		/// <returns>Guid хранилища, Guid.Empty - если хранилище для пользователя не настроено</returns>
		private Guid GetStorageForUser(string sectionName, Guid userId) {
			// Joins through SysAdminUnitInRole, so a setting applies to any admin unit linked to
			// the user there. With several matches, unordered Top(1) picks any one.
			Select select = (Select)new Select(_userConnection)
					.Top(1)
						.Column("dfs", "ProviderId")
					.From("PtDefaultFileStorage")
						.As("dfs")
					.InnerJoin("SysModule")
						.As("sm")
					.On("sm", "Id").IsEqual("dfs", "SectionId")
					.InnerJoin("SysAdminUnitInRole")
						.As("saur")
					.On("saur", "SysAdminUnitRoleId").IsEqual("dfs", "SysAdminUnitId")
					.InnerJoin("SysAdminUnit")
						.As("sau")
					.On("saur","SysAdminUnitId").IsEqual("sau", "Id")
					.Where("sau","Id").IsEqual(Column.Parameter(userId))
					.And("sm", "Code").IsEqual(Column.Parameter(sectionName));
			// No-lock reads may see uncommitted settings.
			HintsHelper.SpecifyNoLockHints(select, true);
			// Guid.Empty when no row matches, which the caller treats as not configured.
			return select.ExecuteScalar<Guid>();
		}

		/// <summary>
		/// Возвращает настроенное по-умолчанию для указанной секции хранилище 
		/// </summary>
		/// <param name="sectionName">Наименование схемы секции</param>
		/// <returns>Guid хранилища</returns>
		private Guid GetDefaultStorage(string sectionName) {
			// The section-wide default is the row with no admin unit.
			Select select = (Select)new Select(_userConnection)
					.Top(1)
						.Column("ds", "ProviderId")
					.From("PtDefaultFileStorage")
						.As("ds")
					.InnerJoin("SysModule")
						.As("sm")
					.On("sm", "Id").IsEqual("ds", "SectionId")
					.Where("sm", "Code").IsEqual(Column.Parameter(sectionName))
					.And("ds", "SysAdminUnitId").IsNull();
			HintsHelper.SpecifyNoLockHints(select, true);
			return select.ExecuteScalar<Guid>();
		}
		
		#endregion

		#region Methods: Public

		/// <summary>
		/// Создаёт и возвращает хранилище указанного типа. 
		/// Для неизвестного типа возвращается хранилище в файловой системе сервера.
		/// </summary>
		/// <param name="storageId">тип хранилища</param>
		/// <returns>указанное хранилище</returns>
		public IStorage Select(Guid storageId)
		{
			IStorage storage;
			if (_storages.TryGetValue(storageId, out storage))
			{
				return storage;
			}

			// An empty id also maps to database storage. Any other unknown id falls through to the
			// file system.
			if (storageId == Guid.Empty || storageId == Constants.StorageFileType.Database)
			{
				storage = new DbStorage(_userConnection);
			}
			else if (storageId == Constants.StorageFileType.GoogleDrive)
			{
				// Client credentials come from the storage type row with this id.
				var storageSettings = _storageSettingsLoader.Load(storageId);
				var provider = new GoogleCloudProvider(storageSettings.ClientSecret);
				// The third argument names the service method used in the OAuth callback URL.
				storage = new CloudStorage(Constants.StorageFileType.GoogleDrive, provider, "GoogleAuthCode", 
					_bpmTokenStorage, _pathConstructor, _storageStructureLoader);
			}
			else if (storageId == Constants.StorageFileType.MicrosoftOneDrive)
			{
				var storageSettings = _storageSettingsLoader.Load(storageId);
				var provider = new OneDriveCloudProvider(storageSettings.ClientSecret);
				storage = new CloudStorage(Constants.StorageFileType.MicrosoftOneDrive, provider, "OneDriveAuthCode", 
					_bpmTokenStorage, _pathConstructor, _storageStructureLoader);
			}
			else if (storageId == Constants.StorageFileType.Ftp)
			{
				// The FTP server is chosen by a system setting, which is Guid.Empty when unset.
				Guid ftpServerId = GetFtpServerId();
				FtpSettings ftpSettings = _ftpSettingsLoader.Load(ftpServerId);
				storage = new FtpStorage(ftpSettings.Host, new NetworkCredential(ftpSettings.User, ftpSettings.Password),
					ftpSettings.Folder, ftpSettings.Port);
			}
			else
			{
				var basePath = GetServerFilesFolder();
				storage = new FileSystemStorage(basePath);
			}

			// Later calls with the same id reuse this instance.
			_storages.Add(storageId, storage);
			return storage;
		}

		/// <summary>
		/// Создаёт и возвращает хранилище, настроенное для указанной секции. 
		/// </summary>
		/// <param name="sectionName">Наименование схемы секции</param>
		/// <param name="userConnection">Пользовательское соединение, возможность учесть хранилище для конкретного пользователя</param>
		/// <returns>указанное хранилище</returns>
		public IStorage Select(string sectionName, UserConnection userConnection) {
			var storageId = GetDefaultStorageType(sectionName, userConnection);
			return Select(storageId);
		}
		
		/// <summary>
		/// Возвращает идентификатор сервера, к которому выполняется подключение по FTP
		/// </summary>
		/// <returns></returns>
		private Guid GetFtpServerId() {
			return SysSettings.GetValue<Guid>(_userConnection, Constants.CurrentFtpServerSettingCode, Guid.Empty);
		}
		
		/// <summary>
		/// Возвращает значение системной настройки "Путь в системе к каталогу для хранения файлов".
		/// </summary>
		/// <returns></returns>
		private string GetServerFilesFolder()
		{
			return SysSettings.GetValue<string>(_userConnection, Constants.ServerFilesFolderSettingName, "");
		}
		
		#endregion

	}
}
