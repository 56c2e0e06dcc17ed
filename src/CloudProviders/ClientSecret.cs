namespace QUASAREL.Core.CloudProviders
{
	/// <summary>
	/// ClientId also serves as the key under which CloudStorage stores and removes tokens.
	/// </summary>
	public class ClientSecret
	{
		/// <summary>
		/// Идентификатор на сторонее хранилище
		/// </summary>
		public string ClientId { get; set; }
		/// <summary>
		/// Секретный ключ на сторонее хранилище
		/// </summary>
		public string Secret { get; set; }
	}
}
