/*
 * Binds an upload reply's id, name and mimeType fields; both providers read only Id.
 */
using System.Runtime.Serialization;

namespace QUASAREL.Core.CloudProviders
{
	[DataContract]
	internal class UploadFileResponse
	{
		[DataMember(Name = "id")]
		public string Id { get; set; }

		[DataMember(Name = "name")]
		public string Name { get; set; }

		[DataMember(Name = "mimeType")]
		public string MimeType { get; set; }
	}
}
