/*
 * Reads the name and the OAuth client id and secret for one storage type from the storage type
 * table and packs them into StorageSettings. It returns null when no row has that id, so callers
 * get no settings object for an unknown type.
 */
namespace QUASAREL.Core
{
	using System;
	using BPMSoft.Core;
	using BPMSoft.Core.DB;
	using QUASAREL.Core.CloudProviders;

	/// <summary>
	/// Класс загрузчика настроек
	/// </summary>
	public class StorageSettingsLoader
	{
		private readonly UserConnection _userConnection;

		#region Constructors: Public

		public StorageSettingsLoader(UserConnection userConnection)
		{
			_userConnection = userConnection;
		}

		#endregion

		#region Methods: Public
		/// <summary>
		/// Загружает настройки storage.
		/// </summary>
		/// <param name="storageTypeId">Тип хранилища.</param>
		/// <returns>Настройки для указанного типа хранилища.</returns>
		public StorageSettings Load(Guid storageTypeId)
		{
			// The row is matched on the storage type id itself, which also becomes the Id of the
			// result.
			Select select = new Select(_userConnection)
				.From(Constants.StorageTypeTableName)
				.Column("Name").Column("ClientId").Column("ClientSecret")
				.Where("Id").IsEqual(Column.Parameter(storageTypeId));
			
			using (var dbExecutor = _userConnection.EnsureDBConnection()) {
				using (var reader = select.ExecuteReader(dbExecutor)) {
					// Ordinals are resolved once from the result schema before any row is read.
					int nameIndex = reader.GetOrdinal("Name");
					int clientIdIndex = reader.GetOrdinal("ClientId");
					int clientSecretIndex = reader.GetOrdinal("ClientSecret");
					
					// Only the first matching row is used; ClientId and ClientSecret become the
					// ClientSecret pair.
					if (reader.Read()) {
						return new StorageSettings {
							Id = storageTypeId, 
							Name = reader.GetString(nameIndex),
							ClientSecret = new ClientSecret {
								ClientId = reader.GetString(clientIdIndex),
								Secret = reader.GetString(clientSecretIndex)
							}
						};
					}
				}
			}
			return null;
		}
		#endregion

	}
}
