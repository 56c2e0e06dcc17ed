/*
 * Persists one access and refresh token pair per client id in the token table, giving cloud
 * providers a place to save, read back and drop credentials. Store replaces any earlier row for
 * the client, Load returns the first matching row or null, and Remove deletes by client id.
 */
using System.Data;
using BPMSoft.Core;
using BPMSoft.Core.DB;
using QUASAREL.Core.CloudProviders;

namespace QUASAREL.Core
{
	public class BpmTokenStorage : ITokenStorage
	{
		private readonly UserConnection _userConnection;

		public BpmTokenStorage(UserConnection userConnection)
		{
			_userConnection = userConnection;
		}

		/// <summary>
		/// Deleting before inserting leaves at most one row for the client from this method; a null
		/// refresh token is written as an empty string.
		/// </summary>
		public void Store(string clientId, Tokens tokens)
		{
			new Delete(_userConnection)
				.From(Constants.TokenStorageTableName)
				.Where("ClientId").IsEqual(Column.Parameter(clientId))
				.Execute();
			new Insert(_userConnection)
				.Into(Constants.TokenStorageTableName)
				.Set("AccessToken", Column.Parameter(tokens.AccessToken))
				.Set("RefreshToken", Column.Parameter(tokens.RefreshToken ?? ""))
				.Set("ExpiresOn", Column.Parameter(tokens.ExpiredOn))
				.Set("ClientId", Column.Parameter(clientId))
				.Execute();
		}

		public Tokens Load(string clientId)
		{
			Select select = (Select)new Select(_userConnection)
				.Top(1)
				.From(Constants.TokenStorageTableName)
				.Column("AccessToken")
				.Column("RefreshToken")
				.Column("ExpiresOn")
				.Where("ClientId").IsEqual(Column.Parameter(clientId));
			// Ordinals are looked up before Read, so they are resolved even when no row matches;
			// with no row the method falls through to return null, and callers must handle a
			// missing token.
			using (DBExecutor dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (IDataReader dataReader = select.ExecuteReader(dbExecutor))
				{
					int accessTokenOrdinal = dataReader.GetOrdinal("AccessToken");
					int refreshTokenOrdinal = dataReader.GetOrdinal("RefreshToken");
					int expiresOrdinal = dataReader.GetOrdinal("ExpiresOn");
					if (dataReader.Read())
					{
						return new Tokens
						{
							AccessToken = dataReader.GetString(accessTokenOrdinal),
							RefreshToken = dataReader.GetString(refreshTokenOrdinal),
							ExpiredOn = dataReader.GetDateTime(expiresOrdinal)
						};
					}
				}
			}
			return null;
		}

		public void Remove(string clientId)
		{
			new Delete(_userConnection)
				.From(Constants.TokenStorageTableName)
				.Where("ClientId").IsEqual(Column.Parameter(clientId))
				.Execute();
		}
	}
}
