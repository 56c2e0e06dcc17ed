namespace QUASAREL.Core.CloudProviders
{
	using System.Runtime.Serialization;

	/// <summary>
	/// Also used for file entries in folder listings. Only id and name are mapped.
	/// </summary>
	[DataContract]
	public class FolderResponse
	{
		/// <summary>
		/// Id папки
		/// </summary>
		[DataMember(Name = "id")]
		public string Id { get; set; }
		/// <summary>
		/// Имя папки
		/// </summary>
		[DataMember(Name = "name")]
		public string Name { get; set; }
	}
}
