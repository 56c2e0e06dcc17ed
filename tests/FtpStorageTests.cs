/*
 * Checks FTP storage against the run's local FTP server. A stored file sits under the upload path,
 * the file schema and the file id, named by its id plus the original extension, and Delete removes
 * that folder. A storage aimed at an unused port fails with a fixed message.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using QUASAREL.Core.Storage;
using Xunit;
using static QUASAREL.Core.Constants.StorageFileType;
using static QUASAREL.Core.Tests.Platform;

namespace QUASAREL.Core.Tests
{
	public class FtpStorageTests
	{
		private static readonly byte[] Bytes = Encoding.UTF8.GetBytes("ftp content");

		[Fact]
		public void Ftp_storage_keeps_the_file_at_its_upload_path()
		{
			SetStorage(Ftp);
			var fileId = StoreAsUpload("report.txt", Bytes);
			string directory = Path.Combine(Folder, "ftp", "files", "AccountFile", fileId.ToString());

			Assert.Equal(Bytes, File.ReadAllBytes(Path.Combine(directory, fileId + ".txt")));
			Assert.Equal(Bytes, Download(fileId, fileId + ".txt"));
			PackageFileStorage.Delete("AccountFile", new[] { fileId });
			Assert.False(Directory.Exists(directory));
		}

		[Fact]
		public void Ftp_storage_that_cannot_reach_its_server_gives_its_message()
		{
			// FreePort hands back a port whose listener has already stopped, so the connection is
			// refused.
			var storage = new FtpStorage("127.0.0.1", new NetworkCredential("anonymous", "guest@example.com"), "files", FreePort());

			var error = Assert.Throws<Exception>(() => storage.Store(new FileUploadInfo(Request("lost.txt", Bytes))));
			Assert.Equal("Не удалось добавить файл. Хранилище не настроено", error.Message);
		}
	}
}
