using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using BPMSoft.Common;
using BPMSoft.Core;
using BPMSoft.Core.Entities;
using BPMSoft.Web.Http.Abstractions;
using QUASAREL.Core.Storage;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QUASAREL.Core.Tests
{
	/// <summary>
	/// One platform database, FTP server and cloud stand-in for the whole run; the package is joined
	/// as the platform joins it.
	/// </summary>
	public static class Platform
	{
		public const string Origin = "http://localhost:5000";
		public const string SourceUrl = Origin + "/0/Nui/ViewModule.aspx#CardModuleV2/AccountPageV2/edit/efb9fd73-e7c5-4726-879c-f929f89426c8";
		public static readonly Guid AccountId = Guid.Parse("efb9fd73-e7c5-4726-879c-f929f89426c8");
		public static readonly Guid FileSchemaUId = Guid.Parse("09515f9a-e866-4372-892e-237c2526b488");
		public static readonly Guid SectionId = Guid.Parse("62731044-fe62-4c19-8838-af6abcbf17dc");
		public static readonly Guid RoleId = Guid.Parse("5e81c071-72ac-462c-8149-ef2835383045");
		public static readonly string Folder = Directory.CreateTempSubdirectory("quasarel").FullName;
		public static readonly UserConnection UserConnection = Connect("platform.db");
		public static readonly CloudServer Cloud = new CloudServer(FreePort());
		public static readonly FileStorage PackageFileStorage = Start();

		private static FileStorage Start()
		{
			int ftpPort = FreePort();
			var ftpServerId = Guid.NewGuid();
			FtpServer.Start(Path.Combine(Folder, "ftp"), ftpPort);
			Sql("UPDATE SysSettings SET Value = @p0 WHERE Code = 'ServerFilesFolder'", Path.Combine(Folder, "files"));
			Sql("INSERT INTO PtFtpServer (Id, URL, \"User\", Password, UploadPath, Port) VALUES (@p0, '127.0.0.1', " +
				"'anonymous', 'guest@example.com', 'files', @p1)", ftpServerId, ftpPort);
			Sql("UPDATE SysSettings SET Value = @p0 WHERE Code = 'PtCurrentFtpServer'", ftpServerId);
			Sql("UPDATE PtStorageFileType SET ClientId = 'client-' || rowid, ClientSecret = 'secret'");
			return new FileStorage(UserConnection);
		}

		/// <summary>
		/// A connection to a new platform database in the run's folder.
		/// </summary>
		public static UserConnection Connect(string databaseFile)
		{
			return new UserConnection(Path.Combine(Folder, databaseFile), Path.Combine(AppContext.BaseDirectory, "Platform.sql"),
				Path.Combine(AppContext.BaseDirectory, "QUASAREL.Core.sql"));
		}

		public static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public static void Sql(string sql, params object[] values)
		{
			Scalar(sql, values);
		}

		public static object Scalar(string sql, params object[] values)
		{
			using (var executor = UserConnection.EnsureDBConnection())
			{
				return executor.CreateCommand(sql, values).ExecuteScalar();
			}
		}

		public static object Call(object target, string method, params object[] args)
		{
			return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
		}

		/// <summary>
		/// The Account section's storage: a row with no role, and one for the user's role.
		/// </summary>
		public static void SetStorage(Guid? sectionStorage, Guid? roleStorage = null)
		{
			Sql("DELETE FROM PtDefaultFileStorage");
			Sql("INSERT INTO PtDefaultFileStorage (SectionId, SysAdminUnitId, ProviderId) SELECT @p0, NULL, @p1 WHERE @p1 IS NOT NULL " +
				"UNION ALL SELECT @p0, @p2, @p3 WHERE @p3 IS NOT NULL", SectionId, sectionStorage, RoleId, roleStorage);
		}

		/// <summary>
		/// The request that the platform's upload form sends.
		/// </summary>
		public static HttpRequest Request(string name, byte[] bytes)
		{
			var request = new HttpRequest();
			request.Files["files"] = new HttpPostedFile { InputStream = new MemoryStream(bytes) };
			request.Form["parentColumnValue"] = AccountId.ToString();
			request.Form["parentColumnName"] = "Account";
			request.Form["totalFileLength"] = bytes.Length.ToString();
			request.Form["fileId"] = Guid.NewGuid().ToString();
			request.Form["fileName"] = name;
			request.Form["columnName"] = "Data";
			request.Form["entitySchemaName"] = "AccountFile";
			request.Headers["Origin"] = Origin;
			return request;
		}

		/// <summary>
		/// What Upload does behind the licence gate, its private steps reached by reflection.
		/// </summary>
		public static Guid StoreAsUpload(string name, byte[] bytes)
		{
			var fileUploadInfo = new FileUploadInfo(Request(name, bytes));
			var entity = (Entity)Call(PackageFileStorage, "CreateFileInSection", fileUploadInfo);
			fileUploadInfo.FileEntity = entity;
			var storage = StorageSelectorFactory.GetInstance(UserConnection).Select(fileUploadInfo.SectionName, UserConnection);
			string remoteFileId = storage.Store(fileUploadInfo);
			entity.Save(false, false);
			Call(PackageFileStorage, "InsertStoringState", fileUploadInfo.Id, remoteFileId, storage.StorageTypeId);
			return fileUploadInfo.Id;
		}

		public static byte[] Download(Guid fileId, string expectedName)
		{
			var file = PackageFileStorage.Download(FileSchemaUId, fileId);
			Assert.Equal(expectedName, file.Name);
			using (file.Stream)
			{
				return file.Stream.ReadAllBytes();
			}
		}

		public static Guid StateRow(Guid storageTypeId, string remoteFileId)
		{
			var fileId = Guid.NewGuid();
			Sql("INSERT INTO PtStorageFileState (FileId, StorageTypeId, RemoteFileId) VALUES (@p0, @p1, @p2)",
				fileId, storageTypeId, remoteFileId);
			return fileId;
		}

		/// <summary>
		/// Signs out, asks for a share to get the sign-in URL, and follows it to the callback.
		/// </summary>
		public static string SignIn(Guid storageTypeId)
		{
			PackageFileStorage.LogoutCloudAccount(storageTypeId);
			return FollowSignIn(storageTypeId, PackageFileStorage.Share(FileSchemaUId, StateRow(storageTypeId, ""), Origin, SourceUrl).Link);
		}

		/// <summary>
		/// Follows the sign-in URL as the browser does, and hands the code to PtOauthService as the
		/// platform does; returns where the browser is then redirected.
		/// </summary>
		public static string FollowSignIn(Guid storageTypeId, string signInUrl)
		{
			string code = SignInCode(signInUrl);
			var context = new HttpContext();
			var service = new PtOauthService { UserConnection = UserConnection, HttpContextAccessor = new ContextAccessor(context) };
			if (storageTypeId == Constants.StorageFileType.GoogleDrive)
			{
				service.GoogleAuthCode(code);
			}
			else
			{
				service.OneDriveAuthCode(code);
			}
			return context.Response.RedirectLocation;
		}

		/// <summary>
		/// The code that the provider's redirect after sign-in carries.
		/// </summary>
		public static string SignInCode(string signInUrl)
		{
			var request = (HttpWebRequest)WebRequest.Create(signInUrl);
			request.AllowAutoRedirect = false;
			using (var response = request.GetResponse())
			{
				return Regex.Match(response.Headers["Location"], "code=(\\w+)").Groups[1].Value;
			}
		}

		private class ContextAccessor : IHttpContextAccessor
		{
			private readonly HttpContext _context;

			public ContextAccessor(HttpContext context)
			{
				_context = context;
			}

			public HttpContext GetInstance() => _context;
		}
	}
}
