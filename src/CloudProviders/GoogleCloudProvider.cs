/*
 * Implements the Google Drive provider with raw HTTP calls to the Drive v3 and OAuth 2.0
 * endpoints, each sending the access token held in the shared Tokens property. Auth trades an
 * authorization code for tokens and records when they expire. RefreshTokens later replaces the
 * access token inside that same object, and every other call needs Tokens set first. StoreFile
 * walks the file's folder path, finding or creating each folder by name, then opens a resumable
 * upload session and PUTs the whole stream to it. DownloadFile and ShareFile first fetch file
 * metadata to learn the name or the shared flag, and JSON replies are read through serializers
 * built once in the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;

namespace QUASAREL.Core.CloudProviders
{
	public class GoogleCloudProvider : ICloudProvider
	{
		/// <summary>
		/// These serializers are created once per instance and reused for every reply of the
		/// matching shape; ToJsonString builds its own serializer on each call.
		/// </summary>
		private readonly DataContractJsonSerializer _tokenSerializer;
		private readonly DataContractJsonSerializer _uploadFileSerializer;
		private readonly DataContractJsonSerializer _fileInfoSerializer;
		private readonly DataContractJsonSerializer _folderSerializer;
		private readonly DataContractJsonSerializer _folderContentSerializer;

		/// <summary>
		/// Null until Auth runs or a caller assigns it. IsAuthenticated and StoreFile test it, but
		/// the other calls read AccessToken from it directly, so they need it set beforehand.
		/// </summary>
		public Tokens Tokens { get; set; }
		public ClientSecret Secret { get; }

		public GoogleCloudProvider(ClientSecret secret)
		{
			Secret = secret;
			_tokenSerializer = new DataContractJsonSerializer(typeof(Tokens));
			_uploadFileSerializer = new DataContractJsonSerializer(typeof(UploadFileResponse));
			_fileInfoSerializer = new DataContractJsonSerializer(typeof(FileInfoResponse));
			_folderSerializer = new DataContractJsonSerializer(typeof(FolderResponse));
			_folderContentSerializer = new DataContractJsonSerializer(typeof(GoogleDriveFolderContentResponse));
		}

		/// <summary>
		/// Posts a new permission that gives writer access to anyone. The reply body is ignored,
		/// and an error status surfaces as the WebException thrown by GetResponse.
		/// </summary>
		private void AddPermissions(string fileId)
		{
			var httpWebRequest = (HttpWebRequest)WebRequest.Create("https://www.googleapis.com/drive/v3/files/" + fileId + "/permissions?supportsTeamDrives=true");
			httpWebRequest.Method = "POST";
			httpWebRequest.Headers.Add("Authorization", "Bearer " + Tokens.AccessToken);
			httpWebRequest.ContentType = "application/json; charset=UTF-8";

			var data = "{\"role\":\"writer\",\"type\":\"anyone\"}";
			var byteArray = Encoding.UTF8.GetBytes(data);
			httpWebRequest.ContentLength = byteArray.Length;

			using (var stream = httpWebRequest.GetRequestStream())
			{
				stream.Write(byteArray, 0, byteArray.Length);
				stream.Close();
			}

			// Disposing the response at once releases the connection; only a successful status
			// matters here.
			using (httpWebRequest.GetResponse()) { }
		}

		/// <summary>
		/// Reads the file's shared flag first, so a permission is added only when the file is not
		/// yet shared. In both cases the returned link is built from the id alone and is not read
		/// from the service.
		/// </summary>
		public string ShareFile(string fileId)
		{
			var fileInfo = GetFileInfo(fileId);

			if (!fileInfo.IsShared)
				AddPermissions(fileId);

			return "https://drive.google.com/open?id=" + fileId;
		}

		/// <summary>
		/// Sends the stored refresh token as a refresh_token grant. Only the new access token and
		/// lifetime are copied into the existing Tokens object, so the refresh token and any
		/// references held elsewhere to that object stay in use. ExpiredOn is recomputed from the
		/// local clock, so an expires_in of 3600 gives now plus 3600 seconds.
		/// </summary>
		public void RefreshTokens()
		{
			var httpWebRequest = (HttpWebRequest)WebRequest.Create("https://www.googleapis.com/oauth2/v4/token");
			string postParams = "client_id=" + WebUtility.UrlEncode(Secret.ClientId) + "&client_secret=" + WebUtility.UrlEncode(Secret.Secret) + "&refresh_token=" + WebUtility.UrlEncode(Tokens.RefreshToken) + "&grant_type=refresh_token";

			// ASCII is enough because UrlEncode leaves only ASCII characters in the body,
			// percent-encoding everything else.
			var byteArray = Encoding.ASCII.GetBytes(postParams);
			httpWebRequest.Method = "POST";
			httpWebRequest.ContentType = "application/x-www-form-urlencoded";
			httpWebRequest.ContentLength = byteArray.Length;

			using (var stream = httpWebRequest.GetRequestStream())
			{
				stream.Write(byteArray, 0, byteArray.Length);
			}

			using (var response = httpWebRequest.GetResponse())
			{
				using (var stream = response.GetResponseStream())
				{
					// If the reply has no body stream, the current tokens stay unchanged.
					if (stream != null)
					{
						var tokens = (Tokens)_tokenSerializer.ReadObject(stream);
						Tokens.AccessToken = tokens.AccessToken;
						Tokens.ExpiresInSeconds = tokens.ExpiresInSeconds;
						Tokens.ExpiredOn = DateTime.UtcNow.AddSeconds(Tokens.ExpiresInSeconds);
					}
				}
			}
		}

		/// <summary>
		/// Exchanges an authorization code for a new Tokens object. The OAuth standard requires the
		/// redirect URI to match the one used in the consent URL. The reply is returned as it was
		/// read, and Auth sets ExpiredOn.
		/// </summary>
		private Tokens GetAuthTokens(string code, string redirectUri)
		{
			var httpWebRequest = (HttpWebRequest)WebRequest.Create("https://www.googleapis.com/oauth2/v4/token");
			// Each value is form-encoded, so a secret or URI with +, /, & or = reaches the service as it is.
			string postParams = "code=" + WebUtility.UrlEncode(code) + "&client_id=" + WebUtility.UrlEncode(Secret.ClientId) + "&client_secret=" + WebUtility.UrlEncode(Secret.Secret) + "&redirect_uri=" + WebUtility.UrlEncode(redirectUri) + "&grant_type=authorization_code";

			var byteArray = Encoding.ASCII.GetBytes(postParams);
			httpWebRequest.Method = "POST";
			httpWebRequest.ContentType = "application/x-www-form-urlencoded";
			httpWebRequest.ContentLength = byteArray.Length;

			using (var stream = httpWebRequest.GetRequestStream())
			{
				stream.Write(byteArray, 0, byteArray.Length);
			}

			using (var response = httpWebRequest.GetResponse())
			{
				using (var stream = response.GetResponseStream())
				{
					return (Tokens)_tokenSerializer.ReadObject(stream);
				}
			}
		}

		/// <summary>
		/// Replaces any previous Tokens object outright, unlike RefreshTokens, then turns the
		/// relative lifetime into an absolute UTC expiry time.
		/// </summary>
		public void Auth(string code, string callbackUrl)
		{
			Tokens = GetAuthTokens(code, callbackUrl);
			Tokens.ExpiredOn = DateTime.UtcNow.AddSeconds(Tokens.ExpiresInSeconds);
		}

		public string Name => "Google Drive";

		/// <summary>
		/// Requests full Drive scope with offline access, which is what makes the token reply carry
		/// a refresh token for RefreshTokens. The callbackUrl is appended as given, and the state
		/// value is a fixed string.
		/// </summary>
		public string GetAuthUrl(string callbackUrl)
		{
			return "https://accounts.google.com/o/oauth2/v2/auth?scope=https://www.googleapis.com/auth/drive&access_type=offline&include_granted_scopes=true&state=state_parameter_passthrough_value&redirect_uri=" + callbackUrl + "&response_type=code&client_id=" + Secret.ClientId;
		}

		/// <summary>
		/// True once any Tokens object is set; it does not look at ExpiredOn.
		/// </summary>
		public bool IsAuthenticated => Tokens != null;

		/// <summary>
		/// Deletes by id; a missing file or a failed call surfaces as the WebException thrown by
		/// GetResponse.
		/// </summary>
		public void DeleteFile(string fileId)
		{
			var url = "https://www.googleapis.com/drive/v3/files/" + fileId;
			var httpWebRequest = (HttpWebRequest) WebRequest.Create(url);
			httpWebRequest.Method = "DELETE";
			httpWebRequest.Headers.Add("Authorization", "Bearer " + Tokens.AccessToken);
			using (httpWebRequest.GetResponse()) { }
		}

		/// <summary>
		/// Returns the metadata parsed from the reply, or null when the reply has no body stream.
		/// </summary>
		private FileInfoResponse GetFileInfo(string fileId)
		{
			var url = "https://www.googleapis.com/drive/v3/files/" + fileId;
			var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
			httpWebRequest.Method = "GET";
			httpWebRequest.Headers.Add("Authorization", "Bearer " + Tokens.AccessToken);
			FileInfoResponse googleResponse = null;
			using (var response = httpWebRequest.GetResponse())
			{
				using (var stream = response.GetResponseStream())
				{
					if (stream != null)
					{
						googleResponse = (FileInfoResponse)_fileInfoSerializer.ReadObject(stream);
					}
				}
			}

			return googleResponse;
		}

		/// <summary>
		/// Downloads the content with alt=media, buffers all of it in memory and rewinds it, so the
		/// caller gets a stream positioned at the start that it now holds.
		/// </summary>
		private FileInfo DownloadFile(string fileId, string fileName)
		{
			var url = "https://www.googleapis.com/drive/v3/files/" + fileId + "?alt=media";
			var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
			httpWebRequest.Method = "GET";
			httpWebRequest.Headers.Add("Authorization", "Bearer " + Tokens.AccessToken);
			
			Stream memoryStream = new MemoryStream();

			using (var response = httpWebRequest.GetResponse())
			{
				using (var responseStream = response.GetResponseStream())
				{
					if (responseStream != null)
					{
						responseStream.CopyTo(memoryStream);
						memoryStream.Seek(0, SeekOrigin.Begin);
					}
				}
			}

			// The size is that of the buffered body, so a reply with no content length still gives it.
			return new FileInfo
			{
				Size = (int) memoryStream.Length, Stream = memoryStream, Name = fileName
			};
		}

		/// <summary>
		/// Two requests: one for the metadata, to get the name, and one for the content.
		/// </summary>
		public FileInfo DownloadFile(string fileId)
		{
			var fileInfo = GetFileInfo(fileId);
			return DownloadFile(fileId, fileInfo.Name);
		}

		/// <summary>
		/// The folder chain is resolved first because the session request needs the innermost
		/// folder id as its parent. For Folder "a/b", "a" is found or made under the root, "b"
		/// under "a", and parents becomes the id of "b". The Location header of the reply is the
		/// session URL that UploadFile PUTs the content to.
		/// </summary>
		private string GetUploadSessionUrl(FileInfo file)
		{
			var parent = CreateFolders(file.Folder);

			var url = "https://www.googleapis.com/upload/drive/v3/files?uploadType=resumable";
			var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
			httpWebRequest.Method = "POST";
			httpWebRequest.Headers.Add("Authorization", "Bearer " + Tokens.AccessToken);
			httpWebRequest.ContentType = "application/json; charset=UTF-8";

			// ToJsonString quotes and escapes the values, so names with quotes or backslashes stay
			// valid JSON; with no parent the parents array is empty, so the file goes to the root.
			var parentField = string.IsNullOrEmpty(parent) ? "" : ToJsonString(parent);
			var data = "{\"name\":" + ToJsonString(file.Name) + ", \"parents\": [" + parentField + "]}";
			var byteArray = Encoding.UTF8.GetBytes(data);

			// HttpWebRequest needs ContentLength set before GetRequestStream is called.
			httpWebRequest.ContentLength = byteArray.Length;

			using (var stream = httpWebRequest.GetRequestStream())
			{
				stream.Write(byteArray, 0, byteArray.Length);
				stream.Close();
			}

			using (var response = httpWebRequest.GetResponse())
				return response.Headers["Location"];
		}

		/// <summary>
		/// Returns one page of subfolders of the given folder. An empty pageToken asks for the
		/// first page; otherwise the token from the previous page is appended.
		/// </summary>
		private GoogleDriveFolderContentResponse GetChildren(string folder, string pageToken)
		{
			// An empty folder id stands for the drive's root; only folders are listed, as only
			// folders are looked up.
			var filter = $"q='{(folder == "" ? "root" : folder)}' in parents and mimeType='application/vnd.google-apps.folder' and trashed=false";
			var pageTokenPart = pageToken == "" ? "" : "&pageToken=" + pageToken;
			var url = "https://www.googleapis.com/drive/v3/files?" + filter + pageTokenPart;
			var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
			httpWebRequest.Method = "GET";
			httpWebRequest.Headers.Add("Authorization", "Bearer " + Tokens.AccessToken);

			using (var response = httpWebRequest.GetResponse())
				using (var stream = response.GetResponseStream())
				{
					if (stream != null)
					{
						return (GoogleDriveFolderContentResponse)_folderContentSerializer.ReadObject(stream);
					}
					return new GoogleDriveFolderContentResponse();
				}
		}

		/// <summary>
		/// Pages through the subfolders of parent until a name matches or PageToken comes back
		/// null, which marks the last page. The initial "" token guarantees at least one request.
		/// Names are compared with ordinal, case-sensitive ==, and when several folders share a
		/// name the first one listed wins.
		/// </summary>
		private FolderResponse FindFolder(string name, string parent)
		{
			var pageToken = "";
			FolderResponse folder = null;
			while (folder == null && pageToken != null)
			{
				var folders = GetChildren(parent, pageToken);
				// Read before matching, so the loop stops after the last page even when nothing
				// matched.
				pageToken = folders.PageToken;
				folder = folders.Children.FirstOrDefault(f => f.Name == name);
			}

			return folder;
		}
		/// <summary>
		/// Find-or-create: returns the id of a same-named folder under parent if one exists,
		/// otherwise creates the folder there and returns the new id. It returns "" if the create
		/// reply has no body.
		/// </summary>
		private string CreateFolder(string name, string parent)
		{
			var folder = FindFolder(name, parent);
			if (folder == null)
			{
				var url = "https://www.googleapis.com/drive/v3/files";
				var httpWebRequest = (HttpWebRequest) WebRequest.Create(url);
				httpWebRequest.Method = "POST";
				httpWebRequest.Headers.Add("Authorization", "Bearer " + Tokens.AccessToken);
				httpWebRequest.ContentType = "application/json; charset=UTF-8";

				var parentField = string.IsNullOrEmpty(parent) ? "" : ToJsonString(parent);

				var data = "{\"name\":" + ToJsonString(name) + ", \"mimeType\": \"application/vnd.google-apps.folder\", \"parents\": [" + parentField + "]}";
				var byteArray = Encoding.UTF8.GetBytes(data);

				httpWebRequest.ContentLength = byteArray.Length;

				using (var stream = httpWebRequest.GetRequestStream())
				{
					stream.Write(byteArray, 0, byteArray.Length);
					stream.Close();
				}

				var id = "";
				using (var response = httpWebRequest.GetResponse())
				{
					using (var stream = response.GetResponseStream())
					{
						if (stream != null)
						{
							var folderResponse = (FolderResponse) _folderSerializer.ReadObject(stream);
							id = folderResponse.Id;
						}
					}
				}
				return id;
			}
			return folder.Id;
		}

		/// <summary>
		/// Produces a quoted JSON string literal for embedding in hand-built request bodies. For
		/// example, a"b becomes "a\"b", and a/b becomes "a\/b", which JSON reads back as a/b. Null
		/// is written as the empty literal "".
		/// </summary>
		private static string ToJsonString(string value)
		{
			var serializer = new DataContractJsonSerializer(typeof(string));
			using (var ms = new MemoryStream())
			{
				serializer.WriteObject(ms, value ?? "");
				return Encoding.UTF8.GetString(ms.ToArray());
			}
		}

		/// <summary>
		/// Resolves each segment under the id returned for the one before it, so "docs/reports"
		/// finds or creates "docs" in the root and then "reports" inside it. It returns the id of
		/// the innermost folder.
		/// </summary>
		private string CreateFolders(string path)
		{
			var folders = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			var parent = "";
			// Empty segments from "" or "//" are skipped, so an empty path gives the root ("").
			foreach (var folder in folders)
			{
				parent = CreateFolder(folder, parent);
			}
			return parent;
		}

		/// <summary>
		/// PUTs the whole stream to the session URL in one request, with ContentLength taken from
		/// file.Size. Size must therefore equal the number of bytes the stream yields. Returns the
		/// new file's id, or null if the reply has no body.
		/// </summary>
		private string UploadFile(FileInfo file, string sessionUrl)
		{
			var httpWebRequest = (HttpWebRequest)WebRequest.Create(sessionUrl);
			httpWebRequest.Method = "PUT";
			httpWebRequest.Headers.Add("Authorization", "Bearer " + Tokens.AccessToken);
			httpWebRequest.ContentLength = file.Size;

			using (var stream = httpWebRequest.GetRequestStream())
			{
				file.Stream.CopyTo(stream);
				// Closing here ends the caller's stream once its bytes are sent, so the same
				// FileInfo can't be stored a second time.
				file.Stream.Close();
			}

			string id = null;
			using (var response = httpWebRequest.GetResponse())
			{
				using (var stream = response.GetResponseStream())
				{
					if (stream != null)
					{
						var data = (UploadFileResponse)_uploadFileSerializer.ReadObject(stream);
						id = data.Id;
					}
				}
			}
			return id;
		}

		/// <summary>
		/// Checks only that tokens exist, not that they are still valid. The returned id is what
		/// DownloadFile, DeleteFile and ShareFile take.
		/// </summary>
		public string StoreFile(FileInfo file)
		{
			if (Tokens == null)
			{
				throw new AuthException("Need auth in google drive", "");
			}
			var uploadUrl = GetUploadSessionUrl(file);
			return UploadFile(file, uploadUrl);
		}

		/// <summary>
		/// Sends the current access token to the revoke endpoint. Tokens is not cleared here, so
		/// IsAuthenticated stays true until the caller resets it.
		/// </summary>
		public void RevokeToken()
		{
			var url = "https://accounts.google.com/o/oauth2/revoke?token=" + Tokens.AccessToken;
			var httpWebRequest = (HttpWebRequest) WebRequest.Create(url);
			httpWebRequest.Method = "GET";
			httpWebRequest.Headers.Add("Authorization", "Bearer " + Tokens.AccessToken);
			httpWebRequest.ContentType = "application/x-www-form-urlencoded";
			using (httpWebRequest.GetResponse()) { }
		}
	}
}
