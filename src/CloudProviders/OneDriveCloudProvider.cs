/*
 * Implements the OneDrive provider with raw HTTP calls to Microsoft Graph and to the Microsoft
 * identity platform token endpoint. Auth trades a code for tokens and keeps the redirect URI,
 * which RefreshTokens and RevokeToken reuse, so Auth should run first on the same instance.
 * StoreFile addresses the file by its folder path under the drive root. Small files go up in one
 * PUT, and larger ones through an upload session sent in fixed-size ranges. Downloads fetch
 * metadata for the name, then buffer the content in memory.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace QUASAREL.Core.CloudProviders
{

	public class OneDriveCloudProvider : ICloudProvider
	{
		public Tokens Tokens { get; set; }
		public ClientSecret Secret { get; }

		private readonly DataContractJsonSerializer _tokenSerializer;
		private readonly DataContractJsonSerializer _uploadFileSerializer;
		private readonly DataContractJsonSerializer _fileInfoSerializer;
		private readonly DataContractJsonSerializer _fileLinkResponseSerializer;
		
		/// <summary>
		/// Set by GetAuthTokens only after a token reply arrives. It stays null on an instance
		/// whose Tokens were assigned directly instead of through Auth.
		/// </summary>
		private string _lastAuthRedirectUri;
		public OneDriveCloudProvider(ClientSecret clientSecret)
		{
			Secret = clientSecret;
			_tokenSerializer = new DataContractJsonSerializer(typeof(Tokens));
			_uploadFileSerializer = new DataContractJsonSerializer(typeof(UploadFileResponse));
			_fileInfoSerializer = new DataContractJsonSerializer(typeof(FileInfoResponse));
			_fileLinkResponseSerializer = new DataContractJsonSerializer(typeof(FileLinkResponse));
		}

		/// <summary>
		/// The reply carries a new refresh token, so unlike the Google provider this copies
		/// RefreshToken too, along with the access token and lifetime, into the existing object.
		/// The redirect URI from the last Auth is sent again.
		/// </summary>
		public void RefreshTokens()
		{
			var request = (HttpWebRequest)WebRequest.Create("https://login.microsoftonline.com/common/oauth2/v2.0/token");
			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded";

			WriteToRequest(Encoding.ASCII.GetBytes("client_id=" + WebUtility.UrlEncode(Secret.ClientId) + "&redirect_uri=" + WebUtility.UrlEncode(_lastAuthRedirectUri) + "&client_secret=" + WebUtility.UrlEncode(Secret.Secret) + "&refresh_token=" + WebUtility.UrlEncode(Tokens.RefreshToken) + "&grant_type=refresh_token"), request);

			using (var response = request.GetResponse())
			{
				using (var stream = response.GetResponseStream())
				{
					if (stream != null)
					{
						var tokens = (Tokens)_tokenSerializer.ReadObject(stream);
						Tokens.AccessToken = tokens.AccessToken;
						Tokens.RefreshToken = tokens.RefreshToken;
						Tokens.ExpiresInSeconds = tokens.ExpiresInSeconds;
						Tokens.ExpiredOn = DateTime.UtcNow.AddSeconds(Tokens.ExpiresInSeconds);
					}
				}
			}
		}

		/// <summary>
		/// Asks Graph for an anonymous edit link and returns its web URL. The result is null when
		/// the reply has no body or no link. Each call posts a fresh createLink request.
		/// </summary>
		public string ShareFile(string fileId)
		{
			var url = "https://graph.microsoft.com/v1.0/me/drive/items/" + fileId + "/createLink";
			var request = (HttpWebRequest)WebRequest.Create(url);
			request.ContentType = "application/json";
			request.Method = "POST";
			request.Headers.Add("Authorization", "Bearer " + Tokens.AccessToken);
			// Disposing the writer closes the request stream, which completes the body before
			// GetResponse is called.
			using (var streamWriter = new StreamWriter(request.GetRequestStream()))
			{
				streamWriter.Write("{ \"type\": \"edit\", \"scope\": \"anonymous\" }");
				streamWriter.Flush();
			}

			FileLinkResponse resp = null;
			using (var response = request.GetResponse())
			{
				using (var stream = response.GetResponseStream())
				{
					if (stream != null)
					{
						resp = (FileLinkResponse)_fileLinkResponseSerializer.ReadObject(stream);
					}
				}
			}

			return resp?.Link?.WebUrl;
		}

		public string Name => "Microsoft OneDrive";

		/// <summary>
		/// offline_access is what makes the token reply include the refresh token that
		/// RefreshTokens needs.
		/// </summary>
		public string GetAuthUrl(string callbackUrl)
		{
			return "https://login.microsoftonline.com/common/oauth2/v2.0/authorize?client_id=" + Secret.ClientId + "&scope=files.readwrite offline_access&response_type=code&redirect_uri=" + callbackUrl;
		}

		public bool IsAuthenticated => Tokens != null;

		public void DeleteFile(string fileId)
		{
			var url = "https://graph.microsoft.com/v1.0/me/drive/items/" + fileId;
			var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
			httpWebRequest.Method = "DELETE";
			httpWebRequest.Headers.Add("Authorization", "Bearer " + Tokens.AccessToken);
			using (httpWebRequest.GetResponse()) { }
		}

		/// <summary>
		/// Returns null when the reply has no body stream.
		/// </summary>
		private FileInfoResponse GetFileInfo(string fileId)
		{
			var url = "https://graph.microsoft.com/v1.0/me/drive/items/" + fileId;
			var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
			httpWebRequest.Method = "GET";
			httpWebRequest.Headers.Add("Authorization", "Bearer " + Tokens.AccessToken);
			FileInfoResponse fileInfoResponse = null;
			using (var response = httpWebRequest.GetResponse())
			{
				using (var stream = response.GetResponseStream())
				{
					if (stream != null)
					{
						fileInfoResponse = (FileInfoResponse)_fileInfoSerializer.ReadObject(stream);
					}
				}
			}

			return fileInfoResponse;
		}

		/// <summary>
		/// Reads the content endpoint into an in-memory copy and rewinds it; Size is the length of
		/// that buffer.
		/// </summary>
		private FileInfo DownloadFile(string fileId, string fileName)
		{
			var url = "https://graph.microsoft.com/v1.0/me/drive/items/" + fileId + "/content";
			var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
			httpWebRequest.Method = "GET";
			httpWebRequest.Headers.Add("Authorization", "Bearer " + Tokens.AccessToken);
			
			Stream memoryStream = new MemoryStream();

			using (var response = httpWebRequest.GetResponse())
			{
				using(var stream = response.GetResponseStream())
				{
					if (stream != null)
					{
						stream.CopyTo(memoryStream);
						memoryStream.Seek(0, SeekOrigin.Begin);
					}
				}
			}

			return new FileInfo
			{
				Size = (int) memoryStream.Length, Stream = memoryStream, Name = fileName
			};
		}

		public FileInfo DownloadFile(string fileId)
		{
			var fileInfo = GetFileInfo(fileId);
			return DownloadFile(fileId, fileInfo.Name);
		}

		/// <summary>
		/// Opens an upload session at root:/folder/name: with conflictBehavior rename, so a name
		/// clash yields a renamed new item instead of a replacement. Folder "a b/c" and Name
		/// "x.txt" give root:/a%20b/c/x.txt:. Returns the session URL that UploadLargeFile sends
		/// ranges to.
		/// </summary>
		private string CreateUploadSession(FileInfo file)
		{
			var createUploadSessionReq = (HttpWebRequest)WebRequest.Create("https://graph.microsoft.com/v1.0/me/drive/root:/" + EscapePath(file.Folder) + "/" + EscapePath(file.Name) + ":/createUploadSession");
			createUploadSessionReq.Method = "PUT";
			createUploadSessionReq.ContentType = "application/json";
			createUploadSessionReq.Headers.Add("Authorization", "Bearer " + Tokens.AccessToken);

			OneDriveCreateSessionResponse sessionResponse = null;
			using (var stream = new StreamWriter(createUploadSessionReq.GetRequestStream()))
			{
				stream.Write("{\"item\":{ \"@odata.type\": \"microsoft.graph.driveItemUploadableProperties\",\"@microsoft.graph.conflictBehavior\": \"rename\",\"name\": " + ToJsonString(file.Name) + "}}");
			}
			using (var response = createUploadSessionReq.GetResponse())
			{
				using (var stream = response.GetResponseStream())
				{
					if (stream != null)
					{
						sessionResponse = (OneDriveCreateSessionResponse)new DataContractJsonSerializer(typeof(OneDriveCreateSessionResponse)).ReadObject(stream);
					}
				}
			}

			return sessionResponse.UploadUrl;
		}
		/// <summary>
		/// Loads the whole stream into one array, then PUTs it in slices of fragSize bytes, each
		/// marked with a Content-Range header. For a Size of 3000000, numFragments is 2 and
		/// remainder is 378560, so the slices are 0-1310719, 1310720-2621439 and 2621440-2999999,
		/// the last shortened to 378560 bytes. The first reply that carries an id ends the loop and
		/// is returned; "" is returned if no reply does.
		/// </summary>
		private string UploadLargeFile(FileInfo file, string sessionUrl)
		{
			var fragSize = 1310720;
			var numFragments = file.Size / fragSize;
			var remainder = file.Size % fragSize;

			byte[] allData;
			using (var reader = new BinaryReader(file.Stream))
			{
				allData = reader.ReadBytes((int) file.Stream.Length);
			}

			for (int i = 0; i <= numFragments; i++)
			{
				var request = (HttpWebRequest) HttpWebRequest.Create(sessionUrl ?? "");

				request.Headers.Add("Content-Range", "");
				var startPos = i * fragSize;
				if (i == numFragments && remainder != 0)
				{
					fragSize = file.Size - startPos;
				}

				// Clearing drops the empty Content-Range added above, so the range set below is
				// the only one sent.
				request.Headers.Clear();
				request.Method = "PUT";
				request.ContentLength = fragSize;

				// Byte ranges are inclusive, hence the -1; the first slice of the example reads
				// "bytes 0-1310719/3000000".
				request.Headers.Set("Content-Range", string.Format("bytes {0}-{1}/{2}", startPos, startPos + fragSize - 1, file.Size));
				using (Stream fs = request.GetRequestStream())
					fs.Write(allData, startPos, fragSize);
				
				using (var response = request.GetResponse())
				{
					using (var stream = response.GetResponseStream())
					{
						if (stream != null)
						{
							var data = (OneDriveUploadSessionResponse)new DataContractJsonSerializer(typeof(OneDriveUploadSessionResponse)).ReadObject(stream);
							if (data.Id != null)
							{
								return data.Id;
							}
						}
					}
				}
			}

			return "";
		}

		/// <summary>
		/// Chooses the upload route by size. Above 4194304 bytes, the request built here is not
		/// sent and the upload goes through a session instead. Otherwise the stream is written to
		/// the root:/folder/name:/content endpoint and the new item's id is read back.
		/// </summary>
		private string UploadFile(FileInfo file)
		{
			var httpWebRequest = (HttpWebRequest)WebRequest.Create("https://graph.microsoft.com/v1.0/me/drive/root:/" + EscapePath(file.Folder) + "/" + EscapePath(file.Name) + ":/content");
			httpWebRequest.Method = "PUT";
			httpWebRequest.Headers.Add("Authorization", "Bearer " + Tokens.AccessToken);
			// Must be set before GetRequestStream is called.
			httpWebRequest.ContentLength = file.Size;
			
			if (file.Size > 4194304)
			{
				return UploadLargeFile(file, CreateUploadSession(file));
			}
			else
			{
				using (var stream = httpWebRequest.GetRequestStream())
				{
					file.Stream.CopyTo(stream);
					file.Stream.Close();
				}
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
		/// Checks only that tokens exist, not whether they have expired.
		/// </summary>
		public string StoreFile(FileInfo file)
		{
			if (Tokens == null)
			{
				throw new AuthException("Need auth in microsoft onedrive", "");
			}
			return UploadFile(file);
		}

		/// <summary>
		/// Replaces any previous Tokens and turns the relative lifetime into an absolute UTC expiry
		/// time.
		/// </summary>
		public void Auth(string code, string callbackUrl)
		{
			Tokens = GetAuthTokens(code, callbackUrl);
			Tokens.ExpiredOn = DateTime.UtcNow.AddSeconds(Tokens.ExpiresInSeconds);
		}

		private Tokens GetAuthTokens(string code, string redirectUri)
		{
			var request = (HttpWebRequest)WebRequest.Create("https://login.microsoftonline.com/common/oauth2/v2.0/token");
			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded";

			WriteToRequest(Encoding.ASCII.GetBytes("client_id=" + WebUtility.UrlEncode(Secret.ClientId) + "&redirect_uri=" + WebUtility.UrlEncode(redirectUri) + "&client_secret=" + WebUtility.UrlEncode(Secret.Secret) + "&code=" + WebUtility.UrlEncode(code) + "&grant_type=authorization_code"), request);

			using (var response = request.GetResponse())
			{
				using (var stream = response.GetResponseStream())
				{
					// Recorded only after the token endpoint has answered, so a failed exchange
					// keeps the previous URI for RefreshTokens and RevokeToken.
					_lastAuthRedirectUri = redirectUri;
					return (Tokens) _tokenSerializer.ReadObject(stream);
				}
			}
		}

		/// <summary>
		/// Calls the logout endpoint with the redirect URI from the last Auth. Tokens is left set,
		/// so IsAuthenticated stays true.
		/// </summary>
		public void RevokeToken()
		{
			var url = "https://login.microsoftonline.com/common/oauth2/v2.0/logout?post_logout_redirect_uri=" + _lastAuthRedirectUri;
			var httpWebRequest = (HttpWebRequest) WebRequest.Create(url);
			httpWebRequest.Method = "GET";
			httpWebRequest.Headers.Add("Authorization", "Bearer " + Tokens.AccessToken);
			using (httpWebRequest.GetResponse()) { }
		}
		
		/// <summary>
		/// Escapes each segment separately and joins them again with "/", so slashes still separate
		/// folders while spaces, # or ? inside a name are percent-encoded. For example, "my
		/// docs/a#b" becomes "my%20docs/a%23b", and null becomes "".
		/// </summary>
		private static string EscapePath(string path)
		{
			return string.Join("/", (path ?? "").Split('/').Select(Uri.EscapeDataString));
		}

		/// <summary>
		/// Produces a quoted, escaped JSON string literal for the hand-built session body; null is
		/// written as "".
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
		/// Sets ContentLength before opening the request stream, as HttpWebRequest requires. The
		/// stream is closed so the body is complete before GetResponse.
		/// </summary>
		private static void WriteToRequest(byte[] byteArray, HttpWebRequest request)
		{
			request.ContentLength = byteArray.Length;
			Stream dataStream = request.GetRequestStream();
			dataStream.Write(byteArray, 0, byteArray.Length);
			dataStream.Close();
		}
	}

	/// <summary>
	/// Only uploadUrl is read from the session-creation reply.
	/// </summary>
	[DataContract]
	public class OneDriveCreateSessionResponse
	{
		[DataMember(Name = "uploadUrl")]
		public string UploadUrl { get; set; }
	}

	/// <summary>
	/// Replies without an id field leave Id null, which UploadLargeFile takes as "send the next
	/// range".
	/// </summary>
	[DataContract]
	public class OneDriveUploadSessionResponse
	{
		[DataMember(Name = "id")]
		public string Id { get; set; }
	}
}
