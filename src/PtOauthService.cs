namespace QUASAREL.Core
{
	using System;
	using BPMSoft.Web.Common;
	using QUASAREL.Core.Storage;

	/// <summary>
	/// Служба, на которую облачное хранилище возвращает код авторизации
	/// (ServiceModel/PtOauthService.svc/GoogleAuthCode и .../OneDriveAuthCode)
	/// </summary>
	public class PtOauthService : BaseService
	{
		public void GoogleAuthCode(string code)
		{
			Auth(Constants.StorageFileType.GoogleDrive, code);
		}

		public void OneDriveAuthCode(string code)
		{
			Auth(Constants.StorageFileType.MicrosoftOneDrive, code);
		}

		/// <summary>
		/// Обменивает код на токены в том же хранилище, что построило адрес авторизации,
		/// и возвращает браузер на страницу, запросившую авторизацию.
		/// </summary>
		private void Auth(Guid storageTypeId, string code)
		{
			var storage = (CloudStorage)StorageSelectorFactory.GetInstance(UserConnection).Select(storageTypeId);
			storage.Auth(code);
			HttpContextAccessor.GetInstance().Response.Redirect(storage.RedirectUrl);
		}
	}
}
