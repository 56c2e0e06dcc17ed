namespace QUASAREL.Core.CloudProviders
{
	using System.Runtime.Serialization;

	/// <summary>
	/// The web URL is nested: the response holds a link object, and that object holds webUrl.
	/// </summary>
	[DataContract]
	public class FileLinkResponse
	{
		/// <summary>
		/// Ссылка на файл
		/// </summary>
		[DataMember(Name = "link")]
		public FileLink Link { get; set; }
	}

	[DataContract]
	public class FileLink
	{
		/// <summary>
		/// Ссылка для предоставления доступа к файлу
		/// </summary>
		[DataMember(Name = "webUrl")]
		public string WebUrl { get; set; }
	}
}
