/*
 * Data contract returned from a share call: a status, plus either the share link or an auth URL.
 */
using System.Runtime.Serialization;

namespace QUASAREL.Core
{
	[DataContract]
	public class ShareResult
	{
		[DataMember]
		public ShareStatus Status { get; set; }

		[DataMember]
		public string Link { get; set; }
	}
}
