/*
 * Outcome codes for an upload, with separate values for a missing licence and missing
 * authorization.
 */
namespace QUASAREL.Core
{
    public enum UploadStatus
    {
        Success = 0,
        NotLicence = 1,
        NeedAuth = 2,
        Error = 3
    }
}
