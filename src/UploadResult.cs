namespace QUASAREL.Core
{
	using System.Runtime.Serialization;

	/// <summary>
	/// Класс, возвращающий результат выполнения операции загрузки файла
	/// </summary>
	[DataContract]
	public class UploadResult
	{
		/// <summary>
		/// Статус выполнения операции
		/// </summary>
		[DataMember]
		public UploadStatus Status { get; set; }
		/// <summary>
		/// Сообщение, передаваемое клиенту
		/// </summary>
		[DataMember]
		public string Message { get; set; }
	}
}
