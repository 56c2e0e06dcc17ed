/*
 * Maps a client id to its Tokens through store, load and remove calls.
 */
namespace QUASAREL.Core.CloudProviders
{
	public interface ITokenStorage
	{
		void Store(string clientId, Tokens tokens);
		Tokens Load(string clientId);
		void Remove(string clientId);
	}
}
