// Stand-in of Google Drive, Microsoft Graph (OneDrive) and their sign-in, for the example and the tests:
// one HttpListener on 127.0.0.1 doing the work of the endpoints that the providers call, with files and
// folders kept in memory. It registers itself for the providers' https addresses, so the providers'
// requests come here unchanged but for the address.
namespace Stubs
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Text;
	using System.Text.Json;
	using System.Text.RegularExpressions;
	using System.Threading;
	using System.Web;

	public class CloudServer : IWebRequestCreate, IDisposable
	{
		private class Item
		{
			public string Id = Guid.NewGuid().ToString("N");
			public string Name;
			public string Parent;
			public bool IsFolder;
			public int Permissions;
			public byte[] Content = new byte[0];
		}

		private readonly HttpListener _listener = new HttpListener();
		private readonly HashSet<string> _codes = new HashSet<string>();
		private readonly HashSet<string> _refreshTokens = new HashSet<string>();
		private readonly Dictionary<string, DateTime> _accessTokens = new Dictionary<string, DateTime>();
		private readonly Dictionary<string, Item> _items = new Dictionary<string, Item>();
		private readonly Dictionary<string, Item> _sessions = new Dictionary<string, Item>();

		public CloudServer(int port)
		{
			BaseUrl = "http://127.0.0.1:" + port;
			_listener.Prefixes.Add(BaseUrl + "/");
			_listener.Start();
			foreach (var prefix in new[] { "https://www.googleapis.com/", "https://accounts.google.com/",
				"https://login.microsoftonline.com/", "https://graph.microsoft.com/" })
			{
				WebRequest.RegisterPrefix(prefix, this);
			}
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public string BaseUrl { get; }

		/// <summary>
		/// Secrets of the registered clients by client id; a registered client's token requests must
		/// carry its secret.
		/// </summary>
		public Dictionary<string, string> Clients { get; } = new Dictionary<string, string>();

		/// <summary>
		/// Seconds that a new access token lives.
		/// </summary>
		public int TokenLifetime { get; set; } = 3600;

		/// <summary>
		/// The kept file's folders and name, e.g. "Account/Our company/note.txt", and how many
		/// permissions it has been given.
		/// </summary>
		public (string Path, int Permissions) Describe(string id)
		{
			var item = _items[id];
			string path = item.Name;
			for (var parent = item; _items.TryGetValue(parent.Parent, out parent);)
			{
				path = parent.Name + "/" + path;
			}
			return (path, item.Permissions);
		}

		public WebRequest Create(Uri uri)
		{
			return WebRequest.CreateHttp(BaseUrl + uri.PathAndQuery);
		}

		public void Dispose()
		{
			_listener.Close();
		}

		private void Serve()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = _listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				try
				{
					Handle(context.Request, context.Response);
				}
				catch (Exception)
				{
					// Any failure, such as an unknown item id, gives 400, where both real services
					// answer a missing item with 404.
					context.Response.StatusCode = 400;
				}
				context.Response.Close();
			}
		}

		private void Handle(HttpListenerRequest request, HttpListenerResponse response)
		{
			string path = request.Url.AbsolutePath;
			var query = request.QueryString;
			var body = new MemoryStream();
			request.InputStream.CopyTo(body);
			string bearer = (request.Headers["Authorization"] ?? "").Replace("Bearer ", "");
			Match match;
			if (path == "/o/oauth2/v2/auth" || path == "/common/oauth2/v2.0/authorize")
			{
				// A code is issued and the browser redirected at once, where the real providers
				// first show their sign-in and consent pages.
				string code = Issue(_codes);
				response.Redirect(query["redirect_uri"] + "?code=" + code + (query["state"] == null ? "" : "&state=" + query["state"]));
			}
			else if (path == "/oauth2/v4/token" || path == "/common/oauth2/v2.0/token")
			{
				var form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body.ToArray()));
				bool isCode = form["grant_type"] == "authorization_code";
				if ((isCode ? !_codes.Remove(form["code"]) : !_refreshTokens.Contains(form["refresh_token"] ?? ""))
					|| Clients.TryGetValue(form["client_id"] ?? "", out string secret) && secret != form["client_secret"])
				{
					// A refused grant gets a bare 400 here; the real token endpoints answer with a
					// JSON error body such as invalid_grant.
					response.StatusCode = 400;
					return;
				}
				string accessToken = Issue(null);
				_accessTokens[accessToken] = DateTime.UtcNow.AddSeconds(TokenLifetime);
				// Microsoft gives a new refresh token with each refresh, Google only with the code.
				bool withRefreshToken = isCode || path.StartsWith("/common");
				Json(response, new Dictionary<string, object> { ["access_token"] = accessToken,
					["expires_in"] = TokenLifetime, ["refresh_token"] = withRefreshToken ? Issue(_refreshTokens) : null });
			}
			else if (path == "/o/oauth2/revoke" || path == "/common/oauth2/v2.0/logout")
			{
				string token = query["token"] ?? bearer;
				_accessTokens.Remove(token);
				_refreshTokens.Remove(token);
			}
			else if ((match = Regex.Match(path, "^/upload-session/(\\w+)$")).Success)
			{
				Upload(_sessions[match.Groups[1].Value], match.Groups[1].Value, body.ToArray(),
					request.Headers["Content-Range"], response);
			}
			else if (!_accessTokens.TryGetValue(bearer, out DateTime expiresOn) || expiresOn < DateTime.UtcNow)
			{
				response.StatusCode = 401;
			}
			else if (path.EndsWith(":/createUploadSession") && !(request.ContentType ?? "").StartsWith("application/json"))
			{
				response.StatusCode = 415;
			}
			else
			{
				HandleDrive(request.HttpMethod, path, query["q"] ?? "", query["alt"], body.ToArray(), response);
			}
		}

		private void HandleDrive(string method, string path, string filter, string alt, byte[] body,
			HttpListenerResponse response)
		{
			Match match;
			if (path == "/drive/v3/files" && method == "POST" || path == "/upload/drive/v3/files")
			{
				var metadata = JsonDocument.Parse(body).RootElement;
				var parents = metadata.GetProperty("parents");
				var item = new Item
				{
					Name = metadata.GetProperty("name").GetString(),
					Parent = parents.GetArrayLength() == 0 ? "" : parents[0].GetString(),
					IsFolder = path == "/drive/v3/files"
				};
				// A parent that is given must be a folder that is kept here.
				if (parents.GetArrayLength() > 0 && !_items[item.Parent].IsFolder)
				{
					response.StatusCode = 400;
				}
				else if (item.IsFolder)
				{
					_items[item.Id] = item;
					Json(response, new { id = item.Id, name = item.Name });
				}
				else
				{
					response.Headers["Location"] = StartSession(item);
				}
			}
			else if (path == "/drive/v3/files")
			{
				// 'root' in parents stands for the root, whose items have no parent here.
				match = Regex.Match(filter, "'(\\w*)' in parents");
				string parent = match.Groups[1].Value == "root" ? "" : match.Groups[1].Value;
				// Only the parent and the folder type are read from q; other terms of a Drive
				// query, such as a name or trashed, are ignored, where Drive applies them.
				bool foldersOnly = filter.Contains("mimeType='application/vnd.google-apps.folder'");
				var children = _items.Values.Where(item => (!match.Success || item.Parent == parent) && (item.IsFolder || !foldersOnly));
				Json(response, new { files = children.Select(item => new { id = item.Id, name = item.Name }) });
			}
			else if ((match = Regex.Match(path, "^/v1.0/me/drive/root:/(.+)/([^/]+):/(content|createUploadSession)$")).Success)
			{
				var item = new Item { Name = Uri.UnescapeDataString(match.Groups[2].Value), Parent = "" };
				foreach (string folder in match.Groups[1].Value.Split('/').Select(Uri.UnescapeDataString))
				{
					item.Parent = (_items.Values.FirstOrDefault(i => i.IsFolder && i.Parent == item.Parent && i.Name == folder)
						?? Add(new Item { Name = folder, Parent = item.Parent, IsFolder = true })).Id;
				}
				if (match.Groups[3].Value == "content")
				{
					item.Content = body;
					Add(item);
					Json(response, new { id = item.Id, name = item.Name });
				}
				else
				{
					Json(response, new { uploadUrl = StartSession(item) });
				}
			}
			else if ((match = Regex.Match(path, "^/(?:drive/v3/files|v1.0/me/drive/items)/(\\w+)(/permissions|/content|/createLink)?$")).Success)
			{
				var item = _items[match.Groups[1].Value];
				string action = match.Groups[2].Value;
				if (method == "DELETE")
				{
					_items.Remove(item.Id);
					response.StatusCode = 204;
				}
				else if (action == "/content" || alt == "media")
				{
					// Graph's /content answers with a 302 redirect to a download address on the
					// real service; here the bytes come back directly.
					response.ContentLength64 = item.Content.Length;
					response.OutputStream.Write(item.Content, 0, item.Content.Length);
				}
				else if (action == "/permissions")
				{
					item.Permissions++;
					// The request body is echoed back, where Drive returns the created permission
					// with its id.
					response.OutputStream.Write(body, 0, body.Length);
				}
				else if (action == "/createLink")
				{
					Json(response, new { link = new { webUrl = BaseUrl + "/links/" + item.Id } });
				}
				else
				{
					Json(response, new { id = item.Id, name = item.Name, shared = item.Permissions > 0 });
				}
			}
			else
			{
				response.StatusCode = 404;
			}
		}

		/// <summary>
		/// Takes the whole file, or with Content-Range ("bytes 0-9/20") one piece of it; the file is
		/// kept when its last byte has come.
		/// </summary>
		private void Upload(Item item, string sessionId, byte[] body, string contentRange, HttpListenerResponse response)
		{
			var range = Regex.Match(contentRange ?? "", "bytes (\\d+)-(\\d+)/(\\d+)");
			long start = range.Success ? long.Parse(range.Groups[1].Value) : 0;
			long total = range.Success ? long.Parse(range.Groups[3].Value) : body.Length;
			var content = item.Content;
			Array.Resize(ref content, (int)total);
			Array.Copy(body, 0, content, start, body.Length);
			item.Content = content;
			if (start + body.Length < total)
			{
				// A piece short of the end gets 200 with nextExpectedRanges for both providers;
				// Microsoft Graph answers such a piece with 202 and Google Drive with 308 and a
				// Range header.
				Json(response, new { nextExpectedRanges = new[] { (start + body.Length) + "-" } });
				return;
			}
			_sessions.Remove(sessionId);
			Add(item);
			Json(response, new { id = item.Id, name = item.Name, mimeType = "application/octet-stream" });
		}

		private string StartSession(Item item)
		{
			string sessionId = Issue(null);
			_sessions[sessionId] = item;
			return BaseUrl + "/upload-session/" + sessionId;
		}

		private Item Add(Item item)
		{
			_items[item.Id] = item;
			return item;
		}

		private static string Issue(HashSet<string> issued)
		{
			string value = Guid.NewGuid().ToString("N");
			issued?.Add(value);
			return value;
		}

		private static void Json(HttpListenerResponse response, object value)
		{
			byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(value);
			response.ContentType = "application/json";
			response.OutputStream.Write(bytes, 0, bytes.Length);
		}
	}
}
