/*
 * Stores each file in its own directory under a configured root, at root/section/File/fileId/name.
 * Store writes the upload there and returns that directory path. Load opens the first file found
 * in the directory, and Delete removes the whole directory recursively.
 */
namespace QUASAREL.Core.Storage
{
	using System;
	using System.IO;
	using FileInfo = QUASAREL.Core.FileInfo;
	using BPMSoft.Core;
	using BPMSoft.Core.DB;

	public class FileSystemStorage : IStorage
	{
		private readonly string _folder;

		public FileSystemStorage(string folder)
		{
			_folder = folder;
		}

		public Guid StorageTypeId => Constants.StorageFileType.FileSystem;

		public void Delete(string sectionName, string fileId)
		{
			var directory = Path.Combine(_folder, sectionName, "File", fileId);
			// A recursive delete removes the file together with its directory; Directory.Delete
			// throws if the directory is missing.
			Directory.Delete(directory, true);
		}

		public FileInfo Load(string sectionName, string fileId)
		{
			var directory = Path.Combine(_folder, sectionName, "File", fileId);
			string[] fileNames = Directory.GetFiles(directory);
			if (fileNames.Length == 0)
			{
				throw new FileNotFoundException();
			}

			// Takes the first entry returned; Directory.GetFiles does not guarantee any order.
			string fileName = fileNames[0];
			var fileInformation = new System.IO.FileInfo(fileName);
			// The stream is returned open, and the caller must dispose it.
			FileStream stream = File.OpenRead(fileName);
			return new FileInfo
			{
				Name = fileInformation.Name,
				Size = (int)fileInformation.Length,
				Stream = stream
			};
		}

		public string Store(FileUploadInfo fileInfo)
		{
			string directory = Path.Combine(_folder, fileInfo.SectionName, "File", fileInfo.Id.ToString());
			// Path.GetFileName drops any directory part of the uploaded name. The full-path prefix
			// check below then rejects any name that still resolves outside this file's directory.
			var filename = Path.Combine(directory, Path.GetFileName(fileInfo.Name));
			string fullDirectory = Path.GetFullPath(directory)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			if (!Path.GetFullPath(filename).StartsWith(fullDirectory, StringComparison.OrdinalIgnoreCase))
			{
				throw new ArgumentException("Invalid file name", nameof(fileInfo));
			}
			Directory.CreateDirectory(directory);

			using (FileStream fileStream = File.Create(filename))
			{
				// Rewinds the content first, since it may already have been read.
				fileInfo.Content.Seek(0, SeekOrigin.Begin);
				fileInfo.Content.CopyTo(fileStream);
			}
			
			return directory;
		}
	}
}
