// The host's part: opens the platform's database, starts the stand-ins of the services, and runs one
// command a line against the package's FileStorage, printing each result as one JSON line.
using System;
using System.IO;
using System.Linq;
using BPMSoft.Common;
using BPMSoft.Core;
using BPMSoft.Messaging.Common;
using BPMSoft.Web.Http.Abstractions;
using Newtonsoft.Json;
using QUASAREL.Core;
using Stubs;

// Exactly one argument, the database file, is expected; any other count prints the usage and ends
// with exit code 1.
if (args.Length != 1)
{
	Console.Error.WriteLine("usage: dotnet run --project example -- <database file>");
	return 1;
}
// A setting is the environment variable of that name, or the default when it is unset; a port that
// is not a number makes int.Parse throw before either server starts.
string Setting(string name, string defaultValue) => Environment.GetEnvironmentVariable(name) ?? defaultValue;
// The two scripts next to the built program run only when the database file does not exist yet, so
// a second run keeps its data and skips the scripts.
var userConnection = new UserConnection(args[0], Path.Combine(AppContext.BaseDirectory, "Platform.sql"),
	Path.Combine(AppContext.BaseDirectory, "QUASAREL.Core.sql"));
MsgChannelManager.IsRunning = true;
MsgChannelManager.Instance.Channels["console"] = new ConsoleChannel();
string ftpRoot = Setting("FTP_ROOT", "ftp-root");
int ftpPort = int.Parse(Setting("FTP_PORT", "2121"));
FtpServer.Start(ftpRoot, ftpPort);
var cloudServer = new CloudServer(int.Parse(Setting("CLOUD_PORT", "5080")));
Console.WriteLine($"FTP server: 127.0.0.1:{ftpPort} over {Path.GetFullPath(ftpRoot)}; cloud services: {cloudServer.BaseUrl}");

var fileStorage = new FileStorage(userConnection);
string line;
while ((line = Console.ReadLine()) != null)
{
	// Words are split on spaces with empty ones dropped, so a path or name containing a space
	// cannot be passed; a blank line is skipped.
	var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
	if (words.Length == 0)
	{
		continue;
	}
	try
	{
		// Arguments are read by position: a missing word throws IndexOutOfRangeException and a
		// malformed Guid throws FormatException, both caught below, so a bad line prints an error
		// and the loop goes on. TransferFiles takes fileId:parentId pairs, e.g. "TransferFiles A B
		// f:p" gives one SectionFile with FileId f and ParentId p.
		object result = words[0] switch
		{
			"Upload" => fileStorage.Upload(UploadRequest(words[1], words[2], words[3], Guid.Parse(words[4]), words[5])),
			"Download" => Downloaded(fileStorage.Download(Guid.Parse(words[1]), Guid.Parse(words[2]))),
			"Share" => fileStorage.Share(Guid.Parse(words[1]), Guid.Parse(words[2]), words[3], words[4]),
			"Delete" => Done(() => fileStorage.Delete(words[1], words.Skip(2).Select(Guid.Parse).ToArray())),
			"ExistsAccessForFile" => fileStorage.ExistsAccessForFile(Guid.Parse(words[1])),
			"TransferFiles" => fileStorage.TransferFiles(words[1], words[2], words.Skip(3).Select(file => new SectionFile
			{
				FileId = Guid.Parse(file.Split(':')[0]),
				ParentId = Guid.Parse(file.Split(':')[1])
			}).ToArray()),
			"TransferAllFiles" => fileStorage.TransferAllFiles(words[1], words[2]),
			"IsUploadingFiles" => Done(() => fileStorage.IsUploadingFiles(words[1])),
			"LogoutCloudAccount" => Done(() => fileStorage.LogoutCloudAccount(Guid.Parse(words[1]))),
			"GoogleAuthCode" => Callback(service => service.GoogleAuthCode(words[1])),
			"OneDriveAuthCode" => Callback(service => service.OneDriveAuthCode(words[1])),
			_ => throw new ArgumentException("unknown command " + words[0])
		};
		Console.WriteLine(JsonConvert.SerializeObject(result));
	}
	catch (Exception error)
	{
		Console.WriteLine(JsonConvert.SerializeObject(new { Error = error.Message }));
	}
}
return 0;

// Builds the request as the platform's upload form sends it.
HttpRequest UploadRequest(string filePath, string entitySchemaName, string sectionName, Guid parentId, string origin)
{
	var request = new HttpRequest();
	// The file is read whole into memory, and its length is read from disk again for
	// totalFileLength; each call sends a new random fileId.
	request.Files["files"] = new HttpPostedFile { InputStream = new MemoryStream(File.ReadAllBytes(filePath)) };
	request.Form["parentColumnValue"] = parentId.ToString();
	request.Form["parentColumnName"] = sectionName;
	request.Form["totalFileLength"] = new System.IO.FileInfo(filePath).Length.ToString();
	request.Form["fileId"] = Guid.NewGuid().ToString();
	request.Form["fileName"] = Path.GetFileName(filePath);
	request.Form["columnName"] = "Data";
	request.Form["entitySchemaName"] = entitySchemaName;
	request.Headers["Origin"] = origin;
	return request;
}

// A null file gives null; otherwise the stream is read to its end, and Newtonsoft writes the byte
// array as a Base64 string.
object Downloaded(QUASAREL.Core.FileInfo file) => file == null ? null : new { file.Name, file.Size, Bytes = file.Stream.ReadAllBytes() };

object Done(Action action)
{
	action();
	return "done";
}

// Each callback gets a new context, so RedirectedTo is the address that Auth redirected to during
// this call, or null if it did not redirect.
object Callback(Action<PtOauthService> call)
{
	var context = new HttpContext();
	call(new PtOauthService { UserConnection = userConnection, HttpContextAccessor = new ContextAccessor(context) });
	return new { RedirectedTo = context.Response.RedirectLocation };
}

class ConsoleChannel : IMsgChannel
{
	public string Name => "console";

	public void PostMessage(SimpleMessage message)
	{
		Console.WriteLine($"message from {message.Header.Sender}: {message.Body}");
	}
}

class ContextAccessor(HttpContext context) : IHttpContextAccessor
{
	public HttpContext GetInstance() => context;
}
