/*
 * Binds a token endpoint's JSON reply. ExpiredOn is not a data member, so it is never read from
 * the reply and the providers set it from expires_in.
 */
using System;
using System.Runtime.Serialization;

namespace QUASAREL.Core.CloudProviders
{
	[DataContract]
	public class Tokens
	{
		[DataMember(Name = "access_token")]
		public string AccessToken { get; set; }

		[DataMember(Name = "expires_in")]
		public int ExpiresInSeconds { get; set; }
		
		[DataMember(Name = "refresh_token")]
		public string RefreshToken { get; set; }

		/// <summary>
		/// UTC, computed as the time of the token reply plus ExpiresInSeconds.
		/// </summary>
		public DateTime ExpiredOn { get; set; }
	}
}
