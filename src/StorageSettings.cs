namespace QUASAREL.Core
{

	using System;
	using QUASAREL.Core.CloudProviders;

	/// <summary>
	/// Класс настроик
	/// </summary>
	public class StorageSettings
	{

		#region Properties
		/// <summary>
		/// Идентификатор записи.
		/// </summary>
		public Guid Id { get; set; }
		/// <summary>
		/// Имя записи.
		/// </summary>
		public string Name { get; set; }
		/// <summary>
		/// Настройки для валидации запросов.
		/// </summary>
		public ClientSecret ClientSecret { get; set; }
		#endregion
	}
}
