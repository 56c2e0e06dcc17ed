/*
 * Defines what every cloud provider offers: an OAuth flow (GetAuthUrl, Auth, RefreshTokens,
 * RevokeToken) whose state lives in Tokens, and file calls that take the id string StoreFile
 * returns.
 */
namespace QUASAREL.Core.CloudProviders
{
	public interface ICloudProvider
	{
		void RefreshTokens();
		string Name { get; }
		string GetAuthUrl(string callbackUrl);
		bool IsAuthenticated { get; }
		void DeleteFile(string fileId);
		FileInfo DownloadFile(string fileId);
		string StoreFile(FileInfo file);
		void Auth(string code, string callbackUrl);
		void RevokeToken();
		/// <summary>
		/// Settable, so callers can hand in tokens without going through Auth.
		/// </summary>
		Tokens Tokens { get; set; }
		ClientSecret Secret { get; }
		string ShareFile(string fileId);
	}
}
