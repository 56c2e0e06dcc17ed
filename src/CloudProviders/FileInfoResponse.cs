using System.Runtime.Serialization;

namespace QUASAREL.Core.CloudProviders
{
	/// <summary>
	/// Member names map to the JSON field names in the provider's file metadata response, so they
	/// must match exactly.
	/// </summary>
	[DataContract]
	public class FileInfoResponse
	{
		/// <summary>
		/// Id файла для запроса ссылки на контент
		/// </summary>
		[DataMember(Name = "id")]
		public string Id { get; set; }
		/// <summary>
		/// Имя файла
		/// </summary>
		[DataMember(Name = "name")]
		public string Name { get; set; }
		/// <summary>
		/// Ссылка на контент файла
		/// </summary>
		[DataMember(Name = "webContentLink")]
		public string WebContentLink { get; set; }
		/// <summary>
		/// Признак доступности публичной ссылки для доступа
		/// </summary>
		[DataMember(Name = "shared")]
		public bool IsShared { get; set; }
	}
}
