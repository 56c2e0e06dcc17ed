/*
 * Exception that pairs its message with an authorization URL to hand back to the caller.
 */
namespace QUASAREL.Core.CloudProviders
{
	using System;

	public class AuthException : Exception
	{
		public string AuthUrl { get; }

		public AuthException(string message, string authUrl): base(message)
		{
			AuthUrl = authUrl;
		}
	}
}
