namespace QUASAREL.Core
{
	using System.Runtime.CompilerServices;

	/// <summary>
	/// Фабрика для работы с классом создания хранилища
	/// </summary>
	public static class StorageSelectorFactory
	{
		/// <summary>
		/// Объекты storageSelector, созданные для каждого UserConnection
		/// </summary>
		private static readonly ConditionalWeakTable<BPMSoft.Core.UserConnection, StorageSelector> _storageSelectors =
			new ConditionalWeakTable<BPMSoft.Core.UserConnection, StorageSelector>();

		/// <summary>
		/// Возвращает ссылку на объект storageSelector, 
		/// полученный фабрикой для этого UserConnection
		/// </summary>
		public static StorageSelector GetInstance(BPMSoft.Core.UserConnection userConnection)
		{
			// ConditionalWeakTable ties each selector to its connection's lifetime. GetValue
			// creates at most one selector per connection and drops it once the connection is
			// collected.
			return _storageSelectors.GetValue(userConnection, connection => new StorageSelector(connection));
		}
	}
}
