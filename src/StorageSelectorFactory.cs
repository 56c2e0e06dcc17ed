namespace QUASAREL.Core
{
	/// <summary>
	/// Фабрика для работы с классом создания хранилища
	/// </summary>
	public static class StorageSelectorFactory
	{
		/// <summary>
		/// Ссылка на объект storageSelector созданный на основе UserConnection
		/// </summary>
		private static StorageSelector _storageSelector;

		/// <summary>
		/// Возвращает ссылку на объект storageSelector, 
		/// полученный фабрикой на основе UserConnection
		/// </summary>
		public static StorageSelector GetInstance(BPMSoft.Core.UserConnection userConnection)
		{
			if (_storageSelector == null)
				_storageSelector = new StorageSelector(userConnection);

			return _storageSelector;
		}
	}
}
