/*
 * Checks whether the current user holds the license for the upload-to-cloud operation code;
 * FileStorage calls it before uploads and transfers.
 */
using BPMSoft.Core;
using BPMSoft.Core.Licensing.Abstractions;

namespace QUASAREL.Core
{
	public class LicenceChecker
	{
		private readonly ILicHelper _licHelper;
		private readonly UserConnection _userConnection;

		public LicenceChecker(UserConnection userConnection)
		{
			_userConnection = userConnection;
			_licHelper = _userConnection.LicHelper;
		}

		public bool LicenceExists()
		{
			return _licHelper.GetUserHasOperationLicense(_userConnection.CurrentUser.Id, Constants.CanUseQuasarelOperationCode);
		}
	}
}
