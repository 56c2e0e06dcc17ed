/*
 * Adapts an ICloudProvider to the IStorage contract and keeps its OAuth tokens in an ITokenStorage
 * keyed by the client id. Tokens are loaded at construction, and expired ones are refreshed then
 * and again before each Store, Load, Delete and ShareFile. A refreshed pair is written back to
 * storage; a failed refresh erases it. When the provider is not authenticated, Store and ShareFile
 * save a callback URL and a return URL in instance fields and throw AuthException with the
 * provider's sign-in URL. Auth later exchanges the code using that same callback URL.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace QUASAREL.Core.Storage
{
	using CloudProviders;

	public class CloudStorage : IStorage
	{
		private readonly ICloudProvider _cloudProvider;
		private readonly string _callbackServiceMethod;
		private readonly ITokenStorage _tokenStorage;
		private readonly StoragePathConstructor _storagePathConstructor;
		private readonly StorageStructureLoader _structureLoader;

		private string _callbackUrl;
		private string _redirectUrl;

		public CloudStorage(Guid storageTypeId, ICloudProvider cloudProvider, string callbackServiceMethod, 
			ITokenStorage tokenStorage, StoragePathConstructor storagePathConstructor, StorageStructureLoader structureLoader)
		{
			StorageTypeId = storageTypeId;
			_cloudProvider = cloudProvider;
			_callbackServiceMethod = callbackServiceMethod;
			_tokenStorage = tokenStorage;
			_storagePathConstructor = storagePathConstructor;
			_structureLoader = structureLoader;
			// Runs last because it reads the provider and token storage assigned above.
			LoadTokens();
		}

		public void CleanTokens()
		{
			// With no tokens held there is nothing to revoke, and the stored entry is left as it
			// is.
			if (_cloudProvider.Tokens == null)
			{
				return;
			}
			// Revokes at the provider first, then forgets the tokens both on the provider and in
			// storage.
			_cloudProvider.RevokeToken();
			_cloudProvider.Tokens = null;
			_tokenStorage.Remove(_cloudProvider.Secret.ClientId);
		}
		
		private void StoreTokens()
		{
			// Token storage may be null (LoadTokens checks the same), and without tokens there is
			// nothing to persist.
			if (_tokenStorage == null || _cloudProvider.Tokens == null)
			{
				return;
			}

			_tokenStorage.Store(_cloudProvider.Secret.ClientId, _cloudProvider.Tokens);
		}

		private void LoadTokens()
		{
			// Tokens already set on the provider take precedence over stored ones.
			if (_tokenStorage != null && _cloudProvider.Tokens == null)
			{
				_cloudProvider.Tokens = _tokenStorage.Load(_cloudProvider.Secret.ClientId);
			}
			RefreshTokens();
		}

		public void RefreshTokens()
		{
			if (_cloudProvider.Tokens != null)
			{
				// Refresh happens only after expiry; tokens that are still valid are used
				// unchanged.
				if (_cloudProvider.Tokens.ExpiredOn < DateTime.UtcNow)
				{
					try
					{
						_cloudProvider.RefreshTokens();
						StoreTokens();
					}
					catch (Exception)
					{
						// A failed refresh is not rethrown; the pair is discarded both in token
						// storage and on the provider.
						_tokenStorage.Remove(_cloudProvider.Secret.ClientId);
						_cloudProvider.Tokens = null;
					}
				}
			}
		}

		public void Auth(string code)
		{
			// Uses the callback URL set by SetAuthParameters during an earlier Store or ShareFile
			// call on this same instance. An OAuth code exchange needs the same redirect address
			// that the sign-in URL used, and the field is null if no such call happened.
			_cloudProvider.Auth(code, _callbackUrl);
			StoreTokens();
		}

		public string RedirectUrl => _redirectUrl;

		public string Store(FileUploadInfo fileInfo)
		{
			if (!_cloudProvider.IsAuthenticated)
			{
				string sourceUrl;
				// With a parent record the return page is its card. For example, section Contact
				// gives ...ViewModule.aspx#CardModuleV2/ContactPageV2/edit/{ParentEntityId}.
				// Without one it is the section list, ...#SectionModuleV2/ContactSectionV2/.
				if (fileInfo.ParentEntityId != Guid.Empty) {
					sourceUrl = $"{fileInfo.Origin}/0/Nui/ViewModule.aspx#CardModuleV2/{fileInfo.SectionName}PageV2/edit/{fileInfo.ParentEntityId}";
				} else {
					sourceUrl = fileInfo.Origin + "/0/Nui/ViewModule.aspx#SectionModuleV2/"
						+ fileInfo.SectionName + "SectionV2/";
				}
				
				// Must precede GetAuthUrl, which reads _callbackUrl.
				SetAuthParameters(fileInfo.Origin, sourceUrl);
				string authUrl = _cloudProvider.GetAuthUrl(_callbackUrl);

				throw new AuthException("Need auth in " + _cloudProvider.Name, authUrl);
			}
			
			RefreshTokens();
			// The folder is resolved per upload from the section's structure settings and the
			// parent record.
			var structure = _structureLoader.Load(fileInfo.SectionName);
			var folder = _storagePathConstructor.GetStoragePath(structure, fileInfo.SectionName, fileInfo.ParentEntityId);
			return _cloudProvider.StoreFile(new FileInfo
			{
				Name = fileInfo.Name,
				Origin = fileInfo.Origin,
				Size = (int)fileInfo.TotalFileLength,
				Stream = fileInfo.Content,
				Folder = folder
			});
		}

		public FileInfo Load(string sectionName, string remoteFileId)
		{
			if (!_cloudProvider.IsAuthenticated)
			{
				// No origin is available here, so no sign-in URL can be built and an empty one is
				// passed.
				throw new AuthException("Need auth in " + _cloudProvider.Name, "");
			}
			
			RefreshTokens();
			return _cloudProvider.DownloadFile(remoteFileId);
		}

		public Guid StorageTypeId { get; }

		public void Delete(string sectionName, string remoteFileId)
		{
			// Delete calls the provider without checking authentication first.
			RefreshTokens();
			_cloudProvider.DeleteFile(remoteFileId);
		}

		private void SetAuthParameters(string origin, string sourceUrl)
		{
			// On .NET Framework the service path carries the extra /0 segment; on other runtimes
			// it is omitted.
			if (RuntimeInformation.FrameworkDescription.StartsWith(".NET Framework"))
			{
				_callbackUrl = origin + "/0/ServiceModel/PtOauthService.svc/" + _callbackServiceMethod;
			}
			else _callbackUrl = origin + "/ServiceModel/PtOauthService.svc/" + _callbackServiceMethod;
			_redirectUrl = sourceUrl;
		}

		public string ShareFile(ShareFileParameters parameters)
		{
			if (!_cloudProvider.IsAuthenticated)
			{
				// Here the return page comes from the caller instead of being derived from the
				// section.
				SetAuthParameters(parameters.Origin, parameters.SourceUrl);
				string authUrl = _cloudProvider.GetAuthUrl(_callbackUrl);

				throw new AuthException("Need auth in " + _cloudProvider.Name, authUrl);
			}

			RefreshTokens();
			return _cloudProvider.ShareFile(parameters.FileId);
		}

		public bool IsAuthenticated { get { return _cloudProvider.IsAuthenticated; } }
	}
}
