namespace QUASAREL.Core.Storage
{
	/// <summary>
	/// Параметры предоставления доступа к файлу
	/// </summary>
	public class ShareFileParameters
	{
		/// <summary>
		/// Идентификатор файла в хранилище
		/// </summary>
		public string FileId { get; set; }
		/// <summary>
		/// Адрес приложения
		/// </summary>
		public string Origin { get; set; }
		/// <summary>
		/// Адрес страницы, с которой выполнен запрос
		/// </summary>
		public string SourceUrl { get; set; }
	}
}
