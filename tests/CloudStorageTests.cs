/*
 * Exercises the package's cloud storage with both providers. Each theory runs once per row of
 * Providers and signs in by following the link that Share returns through to the OAuth callback.
 * It then stores, downloads, shares and deletes files through the shared Platform helpers. All
 * tests share one database and the Cloud server, so each test first signs in or logs out to reset
 * the token row. Any change to Cloud.TokenLifetime is put back in finally before the next call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using QUASAREL.Core.CloudProviders;
using Xunit;
using static QUASAREL.Core.Constants.StorageFileType;
using static QUASAREL.Core.Tests.Platform;

namespace QUASAREL.Core.Tests
{
	public class CloudStorageTests
	{
		private static readonly byte[] Bytes = Encoding.UTF8.GetBytes("cloud content");

		/// <summary>
		/// Each row pairs a storage type with the PtOauthService method name that its sign-in
		/// redirect_uri must end with.
		/// </summary>
		public static TheoryData<Guid, string> Providers => new TheoryData<Guid, string>
		{
			{ GoogleDrive, "GoogleAuthCode" },
			{ MicrosoftOneDrive, "OneDriveAuthCode" }
		};

		/// <summary>
		/// Reads the access token kept for the client id of the storage type; gives null when no
		/// token row joins, which is how the tests see a logged-out or dropped account.
		/// </summary>
		private static string AccessToken(Guid storageTypeId)
		{
			return (string)Scalar("SELECT t.AccessToken FROM PtCloudProviderToken t JOIN PtStorageFileType f " +
				"ON f.ClientId = t.ClientId WHERE f.Id = @p0", storageTypeId);
		}

		[Theory, MemberData(nameof(Providers))]
		public void Share_without_tokens_asks_for_sign_in_and_the_callback_stores_the_tokens(Guid storageTypeId, string callback)
		{
			// Logging out first clears any token left by an earlier test, so the file has no
			// access and Share has to ask for sign-in.
			PackageFileStorage.LogoutCloudAccount(storageTypeId);
			var fileId = StateRow(storageTypeId, "");
			Assert.False(PackageFileStorage.ExistsAccessForFile(fileId));

			var result = PackageFileStorage.Share(FileSchemaUId, fileId, Origin, SourceUrl);

			Assert.Equal(ShareStatus.NotLoggedIn, result.Status);
			// The redirect goes back to the caller's origin and names the provider's callback;
			// after the callback stores the tokens, the browser must land on the page Share was
			// called from.
			Assert.Contains("redirect_uri=" + Origin + "/ServiceModel/PtOauthService.svc/" + callback, result.Link);
			Assert.Equal(SourceUrl, FollowSignIn(storageTypeId, result.Link));
			Assert.NotNull(AccessToken(storageTypeId));
			Assert.True(PackageFileStorage.ExistsAccessForFile(fileId));
		}

		[Theory, MemberData(nameof(Providers))]
		public void Cloud_storage_keeps_the_file_in_the_sections_folder_and_shares_it(Guid storageTypeId, string callback)
		{
			SignIn(storageTypeId);
			SetStorage(storageTypeId);
			Sql("DELETE FROM PtStorageStructure");
			// A single structure row with Level2 'Name' is what puts the file under the section
			// folder and then 'Our company', as the path below expects.
			Sql("INSERT INTO PtStorageStructure (SectionId, Level2) VALUES (@p0, 'Name')", SectionId);
			var fileId = StoreAsUpload("note.txt", Bytes);
			string remoteFileId = (string)Scalar("SELECT RemoteFileId FROM PtStorageFileState WHERE FileId = @p0", fileId);

			Assert.Equal("Account/Our company/note.txt", Cloud.Describe(remoteFileId).Path);
			Assert.Equal(Bytes, Download(fileId, "note.txt"));
			// Sharing twice must succeed both times and give the same link, which carries the
			// remote file id.
			var first = PackageFileStorage.Share(FileSchemaUId, fileId, Origin, SourceUrl);
			var second = PackageFileStorage.Share(FileSchemaUId, fileId, Origin, SourceUrl);
			Assert.Equal(ShareStatus.Success, second.Status);
			Assert.Contains(remoteFileId, second.Link);
			Assert.Equal(first.Link, second.Link);
			// Over both calls Google Drive must end with exactly one permission, and OneDrive with
			// none.
			Assert.Equal(storageTypeId == GoogleDrive ? 1 : 0, Cloud.Describe(remoteFileId).Permissions);
			PackageFileStorage.Delete("AccountFile", new[] { fileId });
			// Deleting the record also removes the remote file, so Describe can no longer find it.
			Assert.Throws<KeyNotFoundException>(() => Cloud.Describe(remoteFileId));
		}

		[Theory, MemberData(nameof(Providers))]
		public void An_expired_token_is_refreshed_before_the_next_call(Guid storageTypeId, string callback)
		{
			// The one-second lifetime applies only while signing in; finally restores 3600 even if
			// SignIn throws, so later sign-ins get normal tokens.
			Cloud.TokenLifetime = 1;
			try
			{
				SignIn(storageTypeId);
			}
			finally
			{
				Cloud.TokenLifetime = 3600;
			}
			// Waiting 1.5 s, past the one-second lifetime, means the store and download below only
			// pass if the token is refreshed first.
			Thread.Sleep(1500);
			SetStorage(storageTypeId);

			var fileId = StoreAsUpload("late.txt", Bytes);

			Assert.Equal(Bytes, Download(fileId, "late.txt"));
		}

		[Fact]
		public void A_refused_refresh_drops_the_tokens_so_the_next_call_asks_for_sign_in()
		{
			Cloud.TokenLifetime = 1;
			try
			{
				SignIn(GoogleDrive);
			}
			finally
			{
				Cloud.TokenLifetime = 3600;
			}
			// The refresh token is found through the current access token and revoked at Google,
			// so the package's next refresh is refused.
			string refreshToken = (string)Scalar("SELECT RefreshToken FROM PtCloudProviderToken WHERE AccessToken = @p0",
				AccessToken(GoogleDrive));
			using (WebRequest.Create("https://accounts.google.com/o/oauth2/revoke?token=" + refreshToken).GetResponse())
			{
			}
			Thread.Sleep(1500);
			var fileId = StateRow(GoogleDrive, "");

			// The first Share meets the refused refresh and throws, but it must already have
			// deleted the tokens, so the second Share reports NotLoggedIn instead of failing
			// again.
			Assert.ThrowsAny<Exception>(() => PackageFileStorage.Share(FileSchemaUId, fileId, Origin, SourceUrl));
			Assert.Null(AccessToken(GoogleDrive));
			Assert.Equal(ShareStatus.NotLoggedIn, PackageFileStorage.Share(FileSchemaUId, fileId, Origin, SourceUrl).Status);
		}

		[Theory, MemberData(nameof(Providers))]
		public void LogoutCloudAccount_revokes_the_token_and_removes_it(Guid storageTypeId, string callback)
		{
			SignIn(storageTypeId);
			string accessToken = AccessToken(storageTypeId);

			PackageFileStorage.LogoutCloudAccount(storageTypeId);

			Assert.Null(AccessToken(storageTypeId));
			// The old token is tried directly against the files endpoint; the 401 shows that
			// logout revoked it at the provider, not only in the database.
			var request = WebRequest.Create("https://www.googleapis.com/drive/v3/files?q=trashed=false");
			request.Headers.Add("Authorization", "Bearer " + accessToken);
			var error = Assert.Throws<WebException>(() => request.GetResponse());
			Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)error.Response).StatusCode);
		}

		[Theory, InlineData(true), InlineData(false)]
		public void A_client_secret_with_form_characters_signs_in_and_refreshes(bool google)
		{
			// The secret holds '+', '/', '=' and '&', which carry meaning in form encoding. The
			// Cloud server is given the same secret, so sign-in and refresh only pass if the
			// secret reaches it intact.
			var secret = new ClientSecret { ClientId = "form-client-" + google, Secret = "a+b/c=d&e" };
			Cloud.Clients[secret.ClientId] = secret.Secret;
			ICloudProvider provider = google ? new GoogleCloudProvider(secret) : new OneDriveCloudProvider(secret);
			string callbackUrl = Origin + "/ServiceModel/PtOauthService.svc/Callback";

			provider.Auth(SignInCode(provider.GetAuthUrl(callbackUrl)), callbackUrl);
			provider.RefreshTokens();

			Assert.NotNull(provider.Tokens.AccessToken);
		}

		[Fact]
		public void Google_Drive_puts_a_file_under_the_root_folder_of_its_path_and_an_empty_path_at_the_root()
		{
			SignIn(GoogleDrive);
			// The provider has an empty secret and only the access token of the signed-in account.
			var provider = new GoogleCloudProvider(new ClientSecret()) { Tokens = new Tokens { AccessToken = AccessToken(GoogleDrive) } };
			string Store(string folder, string name) => provider.StoreFile(new FileInfo
			{
				Name = name, Folder = folder, Size = Bytes.Length, Stream = new MemoryStream(Bytes)
			});
			// A new folder name per run avoids matches left by earlier runs. 'Deeper/<top>'
			// creates a folder named top that is not at the root, and Store("", top) creates a
			// root file named top. Neither of them may be taken for the root folder top.
			string top = Guid.NewGuid().ToString("N");
			Store("Deeper/" + top, "deeper.txt");
			Store("", top);

			// A path of top must resolve to the root-level folder, and an empty path must store
			// the file at the root itself.
			Assert.Equal(top + "/note.txt", Cloud.Describe(Store(top, "note.txt")).Path);
			Assert.Equal("note.txt", Cloud.Describe(Store("", "note.txt")).Path);
		}

		[Fact]
		public void A_OneDrive_file_over_4_MiB_goes_through_an_upload_session_and_comes_back_whole()
		{
			SignIn(MicrosoftOneDrive);
			SetStorage(MicrosoftOneDrive);
			// 5,000,000 bytes is more than 4 MiB (4,194,304 bytes), so an upload session is
			// needed; seeding Random with 1 gives the same content on every run.
			var bytes = new byte[5000000];
			new Random(1).NextBytes(bytes);

			var fileId = StoreAsUpload("big.bin", bytes);

			Assert.Equal(bytes, Download(fileId, "big.bin"));
		}
	}
}
