/*
 * Loads the FTP connection settings for one FTP server record by id, returning null when no record
 * matches.
 */
using System;
using System.Data;
using BPMSoft.Core;
using BPMSoft.Core.DB;

namespace QUASAREL.Core
{
	public class FtpSettingsLoader
	{
		private readonly UserConnection _userConnection;

		public FtpSettingsLoader(UserConnection userConnection)
		{
			_userConnection = userConnection;
		}

		/// <summary>
		/// Ordinals are resolved before Read, and only the first row is used. URL maps to Host and
		/// UploadPath maps to Folder. Each value is read with a typed getter, so the columns must
		/// hold strings and an integer port.
		/// </summary>
		public FtpSettings Load(Guid ftpServerId)
		{
			Select select = (Select)new Select(_userConnection)
				.From(Constants.FtpServerTableName)
				.Column("URL")
				.Column("User")
				.Column("Password")
				.Column("UploadPath")
				.Column("Port")
				.Where("Id").IsEqual(Column.Parameter(ftpServerId));
			using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader dataReader = select.ExecuteReader(dbExecutor))
				{
					int urlOrdinal = dataReader.GetOrdinal("URL");
					int userOrdinal = dataReader.GetOrdinal("User");
					int passwordOrdinal = dataReader.GetOrdinal("Password");
					int uploadPathOrdinal = dataReader.GetOrdinal("UploadPath");
					int portOrdinal = dataReader.GetOrdinal("Port");
					if (dataReader.Read())
					{
						return new FtpSettings
						{
							Folder = dataReader.GetString(uploadPathOrdinal),
							Host = dataReader.GetString(urlOrdinal),
							User = dataReader.GetString(userOrdinal),
							Password = dataReader.GetString(passwordOrdinal),
							Port = dataReader.GetInt32(portOrdinal)
						};
					}
				}
			}
			return null;
		}
	}
}
