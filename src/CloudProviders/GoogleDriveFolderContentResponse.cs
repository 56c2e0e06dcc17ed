namespace QUASAREL.Core.CloudProviders
{
	using System.Runtime.Serialization;

	/// <summary>
	/// One page of a listing. PageToken from this page is used to request the next page.
	/// </summary>
	[DataContract]
	public class GoogleDriveFolderContentResponse
	{
		/// <summary>
		/// Список папок и файлов
		/// </summary>
		[DataMember(Name = "files")]
		public FolderResponse[] Children { get; set; } = new FolderResponse[] { };
		
		/// <summary>
		/// Token для получения следующей страницы данных
		/// </summary>
		[DataMember(Name = "nextPageToken")]
		public string PageToken { get; set; } = "";
	}
}
