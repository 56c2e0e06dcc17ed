/*
 * Connection details for an FTP server: host, credentials, port and upload folder.
 */
namespace QUASAREL.Core
{
	public class FtpSettings
	{
		public string Host { get; set; }
		public string User { get; set; }
		public string Password { get; set; }
		public int Port { get; set; }
		public string Folder { get; set; }
	}
}
