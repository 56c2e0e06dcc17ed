/*
 * Shared names and identifiers used across the storage code: table names, system setting codes,
 * the licence operation code, the notification sender name, and the file type id written onto new
 * file records.
 */
using System;

namespace QUASAREL.Core
{
	public static class Constants
	{
		public readonly static Guid FileTypeUId = new Guid("529BC2F8-0EE0-DF11-971B-001D60E938C6");
		public const string CanUseQuasarelOperationCode = "PTUploadToCloud.Use";
		public const string NotLicenceExceptionMessage = "Not exists licences for PT External File Storage";
		public const string StorageFileStateTableName = "PtStorageFileState";
		public const string StorageTypeTableName = "PtStorageFileType";
		public const string TokenStorageTableName = "PtCloudProviderToken";
		public const string ServerFilesFolderSettingName = "ServerFilesFolder";
		public const string CurrentFtpServerSettingCode = "PtCurrentFtpServer";
		public const string FtpServerTableName = "PtFtpServer";
		public const string NotificationSenderName = "QUASAREL.Core.FileStorage";

		/// <summary>
		/// Identifiers of the storage kinds stored as StorageTypeId in the storage state table;
		/// Database is also the fallback when a file has no state row.
		/// </summary>
		public static class StorageFileType
		{
			public readonly static Guid FileSystem = new Guid("CA232610-D7D4-4824-A7F5-8B17CD72F643");
			public readonly static Guid Database = new Guid("163B006C-608D-4D08-9B79-F29EA03055B4");
			public readonly static Guid GoogleDrive = new Guid("21D5C8ED-20AD-4D87-893F-E0D850562239");
			public readonly static Guid MicrosoftOneDrive = new Guid("721E00C5-E2C4-4D9F-844F-38B427AFBDBA");
			public readonly static Guid Ftp = new Guid("4AEA9031-61E4-4CCF-B79C-D4A9BF146B4C");
		}
	}
}
