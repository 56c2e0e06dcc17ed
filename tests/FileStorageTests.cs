/*
 * Checks how the package chooses a storage and how the database, file system and transfer paths
 * behave. The tests call FileStorage's public methods, and reach its private steps through
 * Platform.Call and StoreAsUpload where the licence gate would stop the public path. The storage
 * is chosen per section from PtDefaultFileStorage, which SetStorage rewrites. Each stored file has
 * a PtStorageFileState row naming its storage type and remote id. The tests check that delete and
 * transfer keep that row in step with where the content is. The last test records what FileStorage
 * posts to message channels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BPMSoft.Common;
using BPMSoft.Core.DB;
using BPMSoft.Messaging.Common;
using Newtonsoft.Json.Linq;
using Xunit;
using static QUASAREL.Core.Constants.StorageFileType;
using static QUASAREL.Core.Tests.Platform;

namespace QUASAREL.Core.Tests
{
	public class FileStorageTests
	{
		private static readonly byte[] Bytes = Encoding.UTF8.GetBytes("file content");

		[Fact]
		public void Licence_gate_refuses_upload_and_transfer_and_stores_nothing()
		{
			// With a storage set, Upload and TransferFiles must both stop at the licence gate, and
			// neither a file record nor a state row may appear.
			SetStorage(Database);
			var request = Request("refused.txt", Bytes);
			var fileId = Guid.Parse(request.Form["fileId"]);

			var results = new[]
			{
				PackageFileStorage.Upload(request),
				PackageFileStorage.TransferFiles("Account", Origin, new[] { new SectionFile { FileId = fileId, ParentId = AccountId } })
			};

			Assert.All(results, result => Assert.Equal(UploadStatus.NotLicence, result.Status));
			Assert.All(results, result => Assert.Equal(Constants.NotLicenceExceptionMessage, result.Message));
			// COUNT(*) comes back as a long, hence 0L.
			Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM AccountFile WHERE Id = @p0", fileId));
			Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM PtStorageFileState WHERE FileId = @p0", fileId));
		}

		[Fact]
		public void A_role_of_the_user_wins_over_the_section_which_wins_over_the_database()
		{
			var selector = StorageSelectorFactory.GetInstance(UserConnection);
			Guid Selected() => selector.Select("Account", UserConnection).StorageTypeId;

			// With no rows, the selector falls back to Database.
			SetStorage(null);
			Assert.Equal(Database, Selected());
			SetStorage(FileSystem);
			// The role id is new, so the user cannot hold it; this row must lose to the section
			// row.
			Sql("INSERT INTO PtDefaultFileStorage (SectionId, SysAdminUnitId, ProviderId) VALUES (@p0, @p1, @p2)",
				SectionId, Guid.NewGuid(), Ftp);
			Assert.Equal(FileSystem, Selected());
			// A row for the user's role wins over the section row.
			SetStorage(FileSystem, Ftp);
			Assert.Equal(Ftp, Selected());
		}

		[Fact]
		public void The_selector_keeps_the_storage_of_the_empty_type_like_any_other()
		{
			var selector = new StorageSelector(UserConnection);

			// Assert.Same requires that two requests for Guid.Empty return one kept instance
			// rather than a new one each time.
			Assert.Same(selector.Select(Guid.Empty), selector.Select(Guid.Empty));
		}

		[Fact]
		public void A_second_connection_downloads_through_its_own_database()
		{
			// The file is written only into other.db, so a download that read the shared platform
			// database would not find it.
			var otherConnection = Connect("other.db");
			var fileId = Guid.NewGuid();
			using (var executor = otherConnection.EnsureDBConnection())
			{
				executor.CreateCommand("INSERT INTO AccountFile (Id, AccountId, Name, Size, Data) VALUES (@p0, @p1, 'other.txt', @p2, @p3)",
					new object[] { fileId, AccountId, Bytes.Length, Bytes }).ExecuteNonQuery();
			}

			var file = new FileStorage(otherConnection).Download(FileSchemaUId, fileId);

			Assert.Equal(Bytes, file.Stream.ReadAllBytes());
		}

		[Fact]
		public void Database_storage_keeps_the_upload_in_the_file_record()
		{
			SetStorage(Database);
			var fileId = StoreAsUpload("db.txt", Bytes);

			Assert.Equal(Bytes, Download(fileId, "db.txt"));
			// Size must equal the byte count, and the record must still be tied to its account.
			Assert.Equal((long)Bytes.Length, Scalar("SELECT Size FROM AccountFile WHERE Id = @p0 AND AccountId = @p1", fileId, AccountId));
			Assert.True(PackageFileStorage.ExistsAccessForFile(fileId));
			PackageFileStorage.Delete("AccountFile", new[] { fileId });
			// Deleting through the package also removes the state row.
			Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM PtStorageFileState WHERE FileId = @p0", fileId));
		}

		[Fact]
		public void File_system_storage_keeps_the_file_under_ServerFilesFolder()
		{
			SetStorage(FileSystem);
			var fileId = StoreAsUpload("fs.txt", Bytes);
			// The layout is ServerFilesFolder, then the section, 'File', the file id and the name;
			// Platform points ServerFilesFolder at the run's 'files' folder.
			string directory = Path.Combine(Folder, "files", "Account", "File", fileId.ToString());

			Assert.Equal(Bytes, File.ReadAllBytes(Path.Combine(directory, "fs.txt")));
			Assert.Equal(Bytes, Download(fileId, "fs.txt"));
			PackageFileStorage.Delete("AccountFile", new[] { fileId });
			// Delete removes the whole per-file folder, not only the file inside it.
			Assert.False(Directory.Exists(directory));
			Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM PtStorageFileState WHERE FileId = @p0", fileId));
		}

		[Fact]
		public void File_system_storage_refuses_a_name_that_leaves_its_folder()
		{
			var storage = StorageSelectorFactory.GetInstance(UserConnection).Select(FileSystem);

			// A name of '..' would resolve outside the per-file folder, so Store must throw before
			// writing anything.
			Assert.Throws<ArgumentException>(() => storage.Store(new FileUploadInfo
			{
				Name = "..", Id = Guid.NewGuid(), SectionName = "Account", Content = new MemoryStream(Bytes)
			}));
		}

		[Fact]
		public void Transfer_moves_the_sections_files_still_in_the_database_and_clears_their_data()
		{
			// Adds a record with the given size and parent, and adds a state row only when a
			// storage type is given, so each case the search must tell apart can be built.
			Guid File(long size, Guid? parentId, Guid? storageTypeId)
			{
				var fileId = Guid.NewGuid();
				Sql("INSERT INTO AccountFile (Id, AccountId, Name, Size, Data) VALUES (@p0, @p1, 'moved.txt', @p2, @p3)",
					fileId, parentId?.ToString(), size, Bytes);
				if (storageTypeId != null)
				{
					Sql("INSERT INTO PtStorageFileState (FileId, StorageTypeId) VALUES (@p0, @p1)", fileId, storageTypeId);
				}
				return fileId;
			}
			// Only files with content and a parent that have no state row or a Database state row
			// count as still in the database.
			var withoutState = File(Bytes.Length, AccountId, null);
			var inDatabase = File(Bytes.Length, AccountId, Database);
			var empty = File(0, AccountId, null);
			var withoutParent = File(Bytes.Length, null, null);
			var elsewhere = File(Bytes.Length, AccountId, FileSystem);
			List<Guid> Found() => ((SectionFile[])Call(PackageFileStorage, "GetAllSectionFilesInDbStorage", "Account"))
				.Select(file => file.FileId).ToList();

			Assert.Contains(withoutState, Found());
			Assert.Contains(inDatabase, Found());
			Assert.DoesNotContain(empty, Found());
			Assert.DoesNotContain(withoutParent, Found());
			Assert.DoesNotContain(elsewhere, Found());

			// The steps below transfer one file by hand: load it from Database, store it in
			// FileSystem, replace its state row, then clear its Data column.
			var selector = StorageSelectorFactory.GetInstance(UserConnection);
			var file = selector.Select(Database).Load("AccountFile", inDatabase.ToString());
			string remoteFileId = selector.Select(FileSystem).Store(new FileUploadInfo
			{
				Name = file.Name, Content = file.Stream, Id = inDatabase, SectionName = "Account", ParentEntityId = AccountId
			});
			// The old state row goes before the new one is inserted, so the file's state names
			// FileSystem.
			Call(PackageFileStorage, "RemoveStoringState", inDatabase);
			Call(PackageFileStorage, "InsertStoringState", inDatabase, remoteFileId, FileSystem);
			Call(PackageFileStorage, "ClearData", "AccountFile", new[] { inDatabase });

			Assert.Equal(DBNull.Value, Scalar("SELECT Data FROM AccountFile WHERE Id = @p0", inDatabase));
			// With Data cleared, the download can only come through the FileSystem state row, and
			// the file no longer counts as in the database.
			Assert.Equal(Bytes, Download(inDatabase, "moved.txt"));
			Assert.DoesNotContain(inDatabase, Found());
		}

		[Fact]
		public void IsUploadingFiles_posts_to_every_channel_only_while_a_transfer_runs()
		{
			var channels = new[] { new RecordingChannel("first"), new RecordingChannel("second") };
			// IsRunning and the channel table are global; the channels are cleared in finally so
			// later tests start with none.
			MsgChannelManager.IsRunning = true;
			foreach (var channel in channels)
			{
				MsgChannelManager.Instance.Channels[channel.Name] = channel;
			}

			// While isUploading is false, nothing is posted to any channel.
			PackageFileStorage.IsUploadingFiles("Account");
			Assert.All(channels, channel => Assert.Empty(channel.Messages));
			FileStorage.isUploading = true;
			try
			{
				PackageFileStorage.IsUploadingFiles("Account");
			}
			finally
			{
				FileStorage.isUploading = false;
				MsgChannelManager.Instance.Channels.Clear();
			}

			// While a transfer is flagged, each channel must get exactly one message. It comes
			// from the notification sender, and its JSON body says uploading is on for the Account
			// section.
			Assert.All(channels, channel =>
			{
				var message = Assert.Single(channel.Messages);
				Assert.Equal(Constants.NotificationSenderName, message.Header.Sender);
				Assert.True((bool)JObject.Parse(message.Body)["IsUploading"]);
				Assert.Equal("Account", (string)JObject.Parse(message.Body)["CurrentSection"]);
			});
		}

		/// <summary>
		/// Keeps every posted message in order so the test can see what each channel received.
		/// </summary>
		private class RecordingChannel : IMsgChannel
		{
			public RecordingChannel(string name)
			{
				Name = name;
			}

			public string Name { get; }

			public List<SimpleMessage> Messages { get; } = new List<SimpleMessage>();

			public void PostMessage(SimpleMessage message)
			{
				Messages.Add(message);
			}
		}
	}
}
