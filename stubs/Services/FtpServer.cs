// Starts a real FTP server, FubarDev.FtpServer from NuGet, on 127.0.0.1 over a root folder, with
// anonymous sign-in (an e-mail as the password): the FTP storage's server for the example and the tests.
namespace Stubs
{
	using System.IO;
	using System.Threading;
	using FubarDev.FtpServer;
	using FubarDev.FtpServer.FileSystem.DotNet;
	using Microsoft.Extensions.DependencyInjection;

	public static class FtpServer
	{
		public static IFtpServerHost Start(string rootFolder, int port)
		{
			Directory.CreateDirectory(rootFolder);
			var services = new ServiceCollection();
			services.Configure<DotNetFileSystemOptions>(options => options.RootPath = Path.GetFullPath(rootFolder));
			services.Configure<FtpServerOptions>(options =>
			{
				options.ServerAddress = "127.0.0.1";
				options.Port = port;
			});
			services.AddFtpServer(builder => builder.UseDotNetFileSystem().EnableAnonymousAuthentication());
			var host = services.BuildServiceProvider().GetRequiredService<IFtpServerHost>();
			host.StartAsync(CancellationToken.None).Wait();
			return host;
		}
	}
}
