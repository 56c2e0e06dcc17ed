/*
 * Uploads, reads and deletes files on an FTP server through FluentFTP, opening a new connection
 * for each call with automatic TLS negotiation. Store puts each file at
 * folder/{section}File/{id}/{id}{extension} and returns the directory. Load lists the directory
 * named by the remote id and copies its first file into memory. Delete removes the last segment of
 * the remote id as a directory. A port of 0 is replaced with 21 on first use.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace QUASAREL.Core.Storage
{
	using BPMSoft.Common;
	using FluentFTP;

	public class FtpStorage : IStorage
	{
		private readonly string _host;
		private readonly NetworkCredential _credential;
		private readonly string _folder;
		private int _port;

		public FtpStorage(string host, NetworkCredential credential, string folder, int port)
		{
			_host = host;
			_credential = credential;
			_folder = folder;
			_port = port;
		}

		public string Store(FileUploadInfo fileInfo)
		{
			// For example, folder "files", section "Contact", name "a.pdf" and id G give
			// files/ContactFile/G/G.pdf. The server keeps only the extension of the original name.
			var filename = Path.Combine(_folder, fileInfo.SectionName + "File", fileInfo.Id.ToString(),
				fileInfo.Id + Path.GetExtension(fileInfo.Name));
			var path = Path.GetDirectoryName(filename);
			
			fileInfo.Content.Seek(0, SeekOrigin.Begin);
			// The whole file is buffered in memory before connecting.
			byte[] bytes = fileInfo.Content.ReadAllBytes();
			if (_port == 0) _port = 21;
			
			using (FtpClient client = new FtpClient(_host, _credential, _port))
			{
				client.Config.EncryptionMode = FtpEncryptionMode.Auto;
				client.Encoding = Encoding.UTF8;
				try
				{
					client.Connect();
				}
				catch (Exception)
				{
					// Any connection failure surfaces as this single message, and the cause is not
					// attached.
					throw new Exception("Не удалось добавить файл. Хранилище не настроено");
				}
				client.CreateDirectory(path);
				// NoCheck uploads without first asking the server whether the file exists.
				client.UploadBytes(bytes, filename, FtpRemoteExists.NoCheck);
			}

			return path;
		}

		public FileInfo Load(string fileSchemaName, string remoteFileId)
		{
			if (_port == 0) _port = 21;
			string directory = "/" + remoteFileId;
			Stream stream = new MemoryStream();
			using (FtpClient client = new FtpClient(_host, _credential, _port))
			{
				client.Config.EncryptionMode = FtpEncryptionMode.Auto;
				client.Encoding = Encoding.UTF8;
				client.Connect();
				client.SetWorkingDirectory(directory);

				FtpListItem[] items = client
					.GetListing(directory, FtpListOption.AllFiles);
				if (items.Length == 0)
				{
					throw new FileNotFoundException();
				}

				// Only the first listed entry is downloaded, and its name and size are reported.
				FtpListItem fileInformation = items[0];
				using (Stream ftpStream = client.OpenRead(fileInformation.FullName, FtpDataType.Binary))
				{
					if (ftpStream != null)
					{
						ftpStream.CopyTo(stream);
						// Rewinds the buffer so the caller reads from the start.
						stream.Seek(0, SeekOrigin.Begin);
					}
				}
				return new FileInfo
				{
					Name = fileInformation.Name,
					Size = (int)fileInformation.Size,
					Stream = stream
				};
			}
		}

		public Guid StorageTypeId => Constants.StorageFileType.Ftp;

		public void Delete(string fileSchemaName, string remoteFileId)
		{
			if (_port == 0) _port = 21;
			string directory = Path.GetDirectoryName(remoteFileId);
			string folderName = Path.GetFileName(remoteFileId);

			using (FtpClient client = new FtpClient(_host, _credential, _port))
			{
				client.Config.EncryptionMode = FtpEncryptionMode.Auto;
				client.Connect();
				client.SetWorkingDirectory(directory);
				client.DeleteDirectory(folderName);
			}
		}
	}
}
